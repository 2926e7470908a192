namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
	/// <summary>
	/// Description du plage de donn√©es des adresses IP utilis√©es par le TLS pour la communication.
	/// </summary>
	public class IPAddresses
	{
		#region properties
		/// <summary>
		/// IPAddress list
		/// </summary>
		public string[] IPAddress { get; set; }
		#endregion
	}
}
