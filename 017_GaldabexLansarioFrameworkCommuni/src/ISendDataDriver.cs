/*
 * Declares operations that compute the size of outgoing data from a UI message, a block and a
 * payload, and that create UI and block messages.
 */
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public interface ISendDataDriver
	{
		long GetSendDataSize(UiMsg ui, BlocConsigneMsg bloc, InformationMsg info);

		long GetSendDataSize(UiMsg ui, BlocWPMsg bloc, WPMsg wpmsg);

		UiMsg CreateConsigneUi();

		BlocConsigneMsg CreateConsigneBloc(TransmissionTypeMsg informationType);

		/// <summary>
		/// 策略下发块
		/// </summary>
		BlocWPMsg CreateExploitParamBloc();
	}
}
