/*
 * Extends LacbusPcMsg with what an RTU exchange needs: the connected device object, a response
 * type, an error type, a logging flag and an untyped Modbus RTU payload. Every constructor chains
 * to the parameterless one, which may copy the device address into the UiMsg and then turns
 * logging on. Each overload then stores its own arguments. The copying constructors share
 * references to Stream, UiMsg and the device object rather than cloning them.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class LacbusRtuMsg : LacbusPcMsg
    {
        #region Enum
        /// <summary>
        /// Several names alias one value: UIOK, RequestResponse and Receipt are all 0, and Normal,
        /// SCOK and ConfSync all equal Configuration (7). Aliases cannot appear as separate case
        /// labels in one switch, and ToString on a shared value may give any of its names. Nothing
        /// is 8, one past Configuration.
        /// </summary>
        public enum ResponseType : int
        {
            Receipt = 0,
            Time,
            ControlTable,
            Tod,
            AskControlTable,
            Error,
            Consigne,
            Configuration,

            // Noms employés par les appelants (016, 011)
            RequestResponse = Receipt, UIOK = Receipt,
            TimeSync = Time, U_STOK = Time,
            TableSync = ControlTable, CTTCOK = ControlTable,
            AskTableSync = AskControlTable,
            ERREUR = Error,
            ConfSync = Configuration, SCOK = Configuration, Normal = Configuration,
            Nothing = 8
        };

        /// <summary>
        /// Stored as a byte; None is 0, the default of TypeErreur, and each legacy alias equals one
        /// of the four codes.
        /// </summary>
        public enum ErrorType : byte
        {
            UnknownFunctionCode = 0x01,    // function code unknown
            UnknownAddress = 0x02,    // address of data unknown
            InvalidValue = 0x03,     // value not wait for data
            IncorrectLength = 0x04,     // length doesn't correspond to the function code

            // Noms employés par les appelants (016, 011)
            None = 0x00,
            ERR_0_FN_RELATED = UnknownFunctionCode, Errorfunction = UnknownFunctionCode,
            ERR_1_ADDR_RELATED = UnknownAddress,
            ERR_2_DATA_OUT = InvalidValue,
            ERR_3_OVERLAP_BUFFER2SMALL = IncorrectLength, Errorlacbus = IncorrectLength
        };
        #endregion

        #region Private Attributs
        private PlConnectedObject m_PlConnectedObject;
        private ResponseType m_ResponseType;
        private Object m_ModbusRTUMsg;
        #endregion

        #region Public property
        public PlConnectedObject PlConnectedObject
        {
            get { return m_PlConnectedObject; }
            set { m_PlConnectedObject = value; }
        }

        public ResponseType TypeReponse
        {
            get { return m_ResponseType; }
            set { m_ResponseType = value; }
        }

        public ErrorType TypeErreur
        { get; set; }

        public Boolean PrintLogs
        { get; set; }

        public Object ModbusRtuMsg
        {
            get { return m_ModbusRTUMsg; }
            set { m_ModbusRTUMsg = value; }
        }
        #endregion

        #region Constructor
        public LacbusRtuMsg()
        {
            // Runs before each overload's own assignments, so it only sees what the object holds
            // at that point. It copies the device address into the UiMsg only when both exist, the
            // UiMsg address is empty and the device has one.
            if ((UiMsg != null) &&
                (this.PlConnectedObject != null) &&
                (string.IsNullOrEmpty(UiMsg.PLAddress)) &&
                (!string.IsNullOrEmpty(this.PlConnectedObject.PlAddress)))
            {
                UiMsg.PLAddress = this.PlConnectedObject.PlAddress;
            }

            PrintLogs = true;
        }

        [CLSCompliant(false)]
        public LacbusRtuMsg(Byte[] stream, PlConnectedObject lxConnectedObject)
            : this()
        {
            Stream = stream;

            m_PlConnectedObject = lxConnectedObject;

            PrintLogs = true;
        }

        /// <summary>
        /// Takes Stream and UiMsg only; PlConnectedObject stays null.
        /// </summary>
        [CLSCompliant(false)]
        public LacbusRtuMsg(LacbusPcMsg lacbusPcMsg)
            : this()
        {
            Stream = lacbusPcMsg.Stream;

            UiMsg = lacbusPcMsg.UiMsg;

            PrintLogs = true;
        }

        /// <summary>
        /// TypeReponse and TypeErreur are not copied and keep Receipt and None.
        /// </summary>
        [CLSCompliant(false)]
        public LacbusRtuMsg(LacbusRtuMsg lacbusRtuMsg)
            :this()
        {
            Stream = lacbusRtuMsg.Stream;

            UiMsg = lacbusRtuMsg.UiMsg;

            PlConnectedObject = lacbusRtuMsg.PlConnectedObject;

            ModbusRtuMsg = lacbusRtuMsg.ModbusRtuMsg;

            PrintLogs = true;
        }

        [CLSCompliant(false)]
        public LacbusRtuMsg(UiMsg uiMsg, PlConnectedObject lxConnectedObject)
            : this()
        {
            UiMsg = uiMsg;

            m_PlConnectedObject = lxConnectedObject;

            PrintLogs = true;
        }
        #endregion
    }
}
