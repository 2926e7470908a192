using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Provides the abstract driver for managed 'LACBUS RTU' including encoding and decoding services.
    /// </summary>
    public abstract class LacbusRtuDrv : IDriver
    {
        #region Const && Enumerations

        /// <summary>
        /// UI header length.
        /// </summary>
        public const int UIHEADERLENGTH = 8;

        /// <summary>
        /// Bloc's header length.
        /// </summary>
        public const int BLOCHEADERLENGTH = 3;

        #endregion

        #region Encode && Decode

        /// <summary>
        /// Encodes the data of all blocs in the LACBUS message.
        /// </summary>
        /// <param name="msg">The LACBUS message (UI + data) to be encoded.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if encoding was successfully, False otherwise.</returns>
        public abstract bool Encode(LacbusPcMsg msg, out int errCode);

        /// <summary>
        /// Decodes data of all blocs pointed by the stream into the LACBUS message.
        /// </summary>
        /// <param name="msg">The LACBUS message to be filled with decoded data.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if decoding was successfully, False otherwise.</returns>
        public abstract bool Decode(LacbusPcMsg msg, out int errCode);

        /// <summary>
        /// Initializes the LACBUS's message fields according to the eventual header of the ui stream.
        /// </summary>
        /// <param name="msg">The LACBUS's message container.</param>
        /// <param name="errCode">The error code.</param>
        public void HeaderDecode(LacbusPcMsg msg, out int errCode)
        {
            // Always 0: this method has no failure path that sets an error code.
            errCode = 0;

            // Header layout: bytes 0-1 hold the RTU address (read and discarded), bytes 2-3 the
            // station number, byte 4 the UI type. LacbusPcDrv.Decode gives Header the first
            // UIHEADERLENGTH (8) bytes of the body, so bytes 5-7 are not read here.
            BitStream headerStream = new BitStream(msg.UiMsg.Header);
            //RtuAddr
            headerStream.ReadUInt16(0);
            //Station number
            msg.UiMsg.StationSiteNumber = (int)headerStream.ReadUInt16(2);
            // UIType
            msg.UiMsg.UiType = (int)headerStream.ReadByte(4);
        }
        #endregion

        #region Constructor

        /***************************************************************************************/
        /*                                 Managed UI Type                                     */
        /*    0x41    -  UI Current State                                                      */
        /*    0x42    -  Balances                                                              */
        /*    0x43    -  Setting                                                               */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x47    -  AskInterrogation                                                      */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x48    -  Histories                                                             */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x49    -  InstantaneousStates                                                   */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x4B    -  ExploitationParameters                                                */
        /*    .                                                                                */
        /*    0x50    -  ConfigurationParameters                                               */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x53    -  ServicesCentralPoste                                                  */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x54    -  OperationParameters                                                   */
        /*    .                                                                                */
        /*    .       -  ...                                                                   */
        /*    .                                                                                */
        /*    0x56    -  InformationsValues                                                    */
        /***************************************************************************************/
        /// <summary>
        /// Available managed UI type.
        /// </summary>
        public enum ManagedUIType : int
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undef = 0, //Undefined type

            /// <summary>
            /// Current State
            /// </summary>
            UICurrentState = 0x41, //'A' == UI_CURRENT_STATE,

            /// <summary>
            /// Balances
            /// </summary>
            Balances = 0x42,

            /// <summary>
            /// Setting
            /// </summary>
            Setting = 0x43,

            /// <summary>
            /// Ask Interrogation
            /// </summary>
            AskInterrogation = 0x47, //'G' == UIASK_RTUCONFIG,

            /// <summary>
            /// Histories
            /// </summary>
            Histories = 0x48, //'H' == UIHISTORIQUES,

            /// <summary>
            /// Instantaneous States
            /// </summary>
            InstantaneousStates = 0x49, //'I' == UIETATINSTANTANE,

            /// <summary>
            /// Recording Parameters
            /// </summary>
            ExploitationParameters = 0x4B, //'K' == UIPARAMETRESEXPLOITATION,

            /// <summary>
            /// Configuration Parameters
            /// </summary>
            ConfigurationParameters = 0x50, //'P' == UIPARAMETRESCONFIGURATION,

            /// <summary>
            /// Services CentralPoste
            /// </summary>
            ServicesCentralPoste = 0x53, //'S' == UIWEBCONFIG,

            /// <summary>
            /// Operation Parameters
            /// </summary>
            OperationParameters = 0x54, //'T' == UIPARAMETRESFONCTIONNEMENT,

            /// <summary>
            /// Information Values
            /// </summary>
            InformationsValues = 0x56, //'V' = UIINFOVALEURS

            /// <summary>
            /// None
            /// </summary>
            None = 0
        }

        #endregion
    }
}
