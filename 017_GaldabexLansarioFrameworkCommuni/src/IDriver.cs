using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Defines generic driver interface.
    /// </summary>
	public interface IDriver
	{
		/// <summary>
		/// 编码消息
		/// </summary>
		bool Encode(LacbusPcMsg msg, out int errCode);

		/// <summary>
		/// 解码消息
		/// </summary>
		bool Decode(LacbusPcMsg msg, out int errCode);
	}
}
