namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
	/// <summary>
	/// Descrition du plage de donn√©es des parametres de communication.
	/// </summary>
	public class CommunicationParameters
	{
		#region ITF
		/// <summary>
		/// ITF description
		/// </summary>
		public int MaxIncomingIPConnection { get; set; }
		/// <summary>
		/// ITF description
		/// </summary>
		public int TimeOutReceiveData { get; set; }
		/// <summary>
		/// ITF description
		/// </summary>
		public int MaxOutgoingIPConnection { get; set; }
		#endregion

		#region DTS specific
		/// <summary>
		/// Acknoledge alarm necessaity
		/// </summary>
		public bool AckAlarm { get; set; }

		/// <summary>
		/// EnumAuthenticationMethod: Apop, Password, Password_cryptée, Serial number
		/// </summary>
		public ConfigurationManager.EnumAuthenticationMethod AuthenticationMethod { get; set; }

		/// <summary>
		/// Nom du certificat (par souci de compatibilité avec TFS suppression simple de majuscules).
		/// </summary>
		public string Certificate { get; set; }

		/// <summary>
		/// Password du DTS
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// Kept as a separate flag from AuthenticationMethod. No code in this class keeps the two
		/// consistent with each other.
		/// </summary>
		public bool IdentifyBySerialNumber { get; set; }

		/// <summary>
		/// Delay for maintaining (and permitting) the connexion between DTS and central
		/// </summary>
		public int InactivityTime { get; set; }

		/// <summary>
		/// Period to test 
		/// </summary>
		public int IPTestPeriod { get; set; }

		/// <summary>
		/// Maximum historisation frames accepted at once for an ODR
		/// </summary>
		public int MaxHistoFrames { get; set; }

		/// <summary>
		/// Number of frame attempts
		/// </summary>
		public int NbFrameTry { get; set; }

		/// <summary>
		/// PC central number for the DTS
		/// </summary>
		public int PCNumber { get; set; }

		/// <summary>
		/// Number of MMD central port opened for DTS
		/// </summary>
		public int PortNumber { get; set; }

		/// <summary>
		/// Set independently of PortNumber. Nothing here requires the two ports to differ or to
		/// fall in a valid port range.
		/// </summary>
		public int PortNumberSecure { get; set; }

		/// <summary>
		/// Permit to communicate with the DTS internal date\hour
		/// </summary>
		public bool SetDateTime { get; set; }

		/// <summary>
		/// For the ODE manager this time is to indicate the max time between the
		/// interrogation start and the time after wich ON DEMAND ODE flag is
		/// lost for current metering plan
		/// </summary>
		public int TimeBetweenInterrogation { get; set; }

		/// <summary>
		/// delay for connexion attempt between DTS and central
		/// </summary>
		public int TimeOutToConnect { get; set; }
		#endregion

		#region constructors
		/// <summary>
		/// Constructeur
		/// </summary>
		public CommunicationParameters(int maxIncomingIPConnection, int maxOutgoingIPConnection, int timeOutReceiveData, bool ackAlarm, ConfigurationManager.EnumAuthenticationMethod authenticationMethod, string certificate, string password, bool identifyBySerialNumber, int inactivityTime, int iPTestPeriod, int maxHistoFrames, int nbFrameTry, int pCNumber, int portNumber, int portNumberSecure, bool setDateTime, int timeBetweenInterrogation, int timeOutToConnect)
		{
			// The parameter order differs from the property declaration order:
			// maxOutgoingIPConnection comes before timeOutReceiveData. Most arguments are ints, so
			// swapping two of them at a call site still compiles and silently stores the wrong
			// values. Callers should match the signature, not the property list.
			MaxIncomingIPConnection = maxIncomingIPConnection;
			MaxOutgoingIPConnection = maxOutgoingIPConnection;
			TimeOutReceiveData = timeOutReceiveData;
			AckAlarm = ackAlarm;
			AuthenticationMethod = authenticationMethod;
			// Certificate and Password are stored exactly as given, with no null or empty check.
			// The parameterless constructor leaves both null, every int at 0 and every bool false.
			// Code reading a default-built instance therefore sees zero timeouts, zero ports and
			// zero connection limits unless each property is assigned.
			Certificate = certificate;
			Password = password;
			IdentifyBySerialNumber = identifyBySerialNumber;
			InactivityTime = inactivityTime;
			// No range checks are made on any value, so negative or zero periods, counts and
			// limits are accepted as they are.
			IPTestPeriod = iPTestPeriod;
			MaxHistoFrames = maxHistoFrames;
			NbFrameTry = nbFrameTry;
			PCNumber = pCNumber;
			PortNumber = portNumber;
			PortNumberSecure = portNumberSecure;
			SetDateTime = setDateTime;
			TimeBetweenInterrogation = timeBetweenInterrogation;
			TimeOutToConnect = timeOutToConnect;
		}

		/// <summary>
		/// Constructeur
		/// </summary>
		public CommunicationParameters()
		{

		}
		#endregion
	}
}
