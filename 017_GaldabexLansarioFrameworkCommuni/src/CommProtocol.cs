using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Common.Utils;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// This class can generate and decode messages base on protocols.
    /// It manage the data to send like conversion of datatype, length of the messages...
    /// </summary>
    public class CommProtocol
    {

        #region Constantes
        /// <summary>
        /// Passed as the second LogHandler.Write argument by the logs in Initialize, AddData,
        /// PLIConfigurationRequest, Decode and the public DecodeConfiguration; the catch blocks of
        /// the ComIp and header methods pass SUCCESS in that position instead.
        /// </summary>
        internal const int IDFRAMEWORKCOMMPROTOCOL = 20483;
        /// <summary>
        /// Error code when the hash stored in a file does not match its content
        /// </summary>
        private const int FILEHASHNOTCORRESPONDING = 33;

        /// <summary>
        /// Zero, returned in errCode on success. The code also uses it wherever a plain zero is
        /// needed: as the buffer offset in the file reads, as both leading LogHandler.Write
        /// arguments in catch blocks, and as the reset value of controlTableType.
        /// </summary>
        const int SUCCESS = 0;

        /// <summary>
        /// Taille des infos de l entete LacbusPC
        /// </summary>
        public const int LACBUSPCMSGHEADERLENGTH = 33;
        /// <summary>
        /// Error code for a problem during the initialization of Communication Protocol
        /// </summary>
        public const int ERRIDINITIALIZE = 10;
        /// <summary>
        /// Taille des infos de l entete Modbus
        /// </summary>
        public const int MODBUSHEADERLENGTH = 7;
        /// <summary>
        /// Taille des infos de l entete LacbusRtu
        /// </summary>
        public const int LACBUSRTUMSGHEADERLENGTH = 8;
        /// <summary>
        /// Taille des infos de l entete SofbusPL
        /// </summary>
        public const int SOFBUSPLMSGHEADERLENGTH = 8;
        /// <summary>
        /// Taille maximum du message LacbusPC
        /// </summary>
        public const int LACBUSPCMSGMAXLENGTH = 65535;
        /// <summary>
        /// Taille maximum du message LacbusRtu
        /// </summary>
        public const int LACBUSRTUMSGMAXLENGTH = 900;
        /// <summary>
        /// Taille maximum du message SofbusPL
        /// </summary>
        public const int SOFBUSPLMSGMAXLENGTH = 900;
        /// <summary>
        /// Taille maximum du message Modbus
        /// </summary>
        public const int MODBUSMSGMAXLENGTH = 250;

        /// <summary>
        /// Représente le numero de station pour la télécommande Ethernet de la méga PLI
        /// </summary>
        public const int PLTNUMBER_ETHERNET_SUPPORT = 401;

        /// <summary>
        /// Représente le numero de station pour la télécommande téléphonique analogique de la méga PLI
        /// </summary>
        public const int PLTNUMBER_PSTN_SUPPORT = 402;

        /// <summary>
        /// Représente le numero de station pour la télécommande téléphonique GSM de la méga PLI
        /// </summary>
        public const int PLTNUMBER_GSMDATA_SUPPORT = 403;

        /// <summary>
        /// Taille des infos de l entete LacbusSms
        /// </summary>
        public const int LACBUSSMSMSGHEADERLENGTH = 4;

        /// <summary>
        /// Taille des infos de l entete LacbusSms encodée/décodée en v2 (Balances, Config, Properties, Agregates, Status, Histories)
        /// </summary>
        public const int LACBUSSMSMSGHEADERLENGTHV2 = 10;

        /// <summary>
        /// Exception lors de l'initialisation du driver de la trame
        /// </summary>
        public const int ERRIDEXCEPTIONINITIALIZEDRIVER = 10;

        /// <summary>
        /// Exception lors de l'encodage du header LacbusPC
        /// </summary>
        public const int ERRIDLACBUSPCENCODE = 20;

        /// <summary>
        /// Le protocole ne fait pas partie des protocoles supportés rencontré lors de l'encodage/decodage
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_DEFAULT = 30;

        /// <summary>
        /// Le protocole LacbusRtu est invalide
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU = 31;

        /// <summary>
        /// Le protocole LacbusPC est invalide
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_LACBUSPC = 32;

        /// <summary>
        /// Le protocole SMS-T est invalide
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_SMSTEXT = 33;

        /// <summary>
        /// Le protocole SMS est invalide
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_SMS = 34;

        /// <summary>
        /// Le protocole SofbusPL est invalide
        /// </summary>
        public const int ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL = 35;

        /// <summary>
        /// Format du fichier incorrect
        /// </summary>
        public const int ERRIDEXCEPTIONFORMATCFG = 40;

        /// <summary>
        /// Aucun des drivers permettant de gérer le protocole trouvés
        /// </summary>
        public const int ERRIDNOVALIDDRIVER = 50;

        /// <summary>
        /// Le protocole est inconnu (ne fait pas parti de l'énum ProtocolTOD)
        /// </summary>
        public const int ERRIDUNKNOWNPROTOCOL = 60;

        /// <summary>
        /// Le type du parametre est inconnu (ne fait pas parti de l'énum DataTypeTOD)
        /// </summary>
        public const int ERRIDUNKNOWNINFOPARAM = 70;

        /// <summary>
        /// L'en-tête du SMS n'a pa pu être lu
        /// </summary>
        private const string MSG_UNKNOWSMSHEADER = "The SMS header could not be read";

        /// <summary>
        /// The size (in bytes) of the hash returned by the SHA1 algorithm 
        /// </summary>
        private const int HASH_SIZE = 20;

        /// <summary>
        /// The maginc number that is appended to a binary before computing its hash
        /// </summary>
        private const string MAGIC_NUMBER = "{~(7b%,[]-/$&*+l3)~}";

        #endregion

        #region Members
        /// <summary>
        /// Created in the constructor so it exists even before Initialize. Decode and the private
        /// DecodeConfiguration run it on every incoming message before any sub-protocol driver, and
        /// Encode runs it after the bloc driver for the UNDEFINED sub-protocol only.
        /// </summary>
        private LacbusPcDrv m_LacbusPcDrv;
        /// <summary>
        /// Serves three roles for SubProtocol.UNDEFINED: the send driver chosen by
        /// InitLacbusPcMsgContainer, the first encoder in Encode, and the decoder in Decode.
        /// </summary>
        private LacbusPcBlocDrv m_LacbusPcBlocDrv;
        /// <summary>
        /// Used only by Decode for the UICurrentState UI type. That branch is the only one that
        /// replaces a SUCCESS errCode with ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU when the driver
        /// reports failure.
        /// </summary>
        private LacbusRtuUiCurrentStateDrv m_LacbusRtuUiCurrentStateDrv;
        /// <summary>
        /// Both the send driver that AddData uses for LACBUSR containers and the encoder Encode
        /// uses for every LACBUSR message. The other LacbusRtu drivers below are reached through
        /// Decode, except the F driver, which only EndCommunication uses.
        /// </summary>
        private LacbusRtuUiCDrv m_LacbusRtuUiCDrv;
        private LacbusRtuUiHDrv m_LacbusRtuUiHDrv;
        private LacbusRtuUiIDrv m_LacbusRtuUiIDrv;
        private LacbusRtuUiKDrv m_LacbusRtuUiKDrv;
        private LacbusRtuUiPDrv m_LacbusRtuUiPDrv;
        private LacbusRtuUiVDrv m_LacbusRtuUiVDrv;
        private LacbusRtuUiGDrv m_LacbusRtuUiGDrv;
        /// <summary>
        /// Builds the end-of-communication UI and its acknowledgement bloc, and encodes them, in
        /// EndCommunication.
        /// </summary>
        private LacbusRtuUiFDrv m_LacbusRtuUiFDrv;
        private LacbusRtuUiSDrv m_LacbusRtuUiSDrv;
        private LacbusRtuUiTDrv m_LacbusRtuUiTDrv;
        /// <summary>
        /// Decode uses the B, H and I SofbusPl drivers by UI type; the C driver is the send driver
        /// and encoder for SOFBUSPL.
        /// </summary>
        private SofbusPlUiBDrv m_SofbusPlUiBDrv;
        private SofbusPlUiCDrv m_SofbusPlUiCDrv;
        private SofbusPlUiHDrv m_SofbusPlUiHDrv;
        private SofbusPlUiIDrv m_SofbusPlUiIDrv;
        /// <summary>
        /// Decode chooses among the four SMS UI drivers by UiType 0 to 3 after the SMS header is
        /// read. m_SMSTextDrv handles UiType 84 in Decode and every SMSTEXT message in Encode.
        /// </summary>
        private SMSUiCurrentStatesDrv m_SMSUiCurrentStatesDrv;
        private SMSUiArchiveDrv m_SMSUiArchiveDrv;
        private SMSUiArchiveBalanceDrv m_SMSUiArchiveBalanceDrv;
        private SMSUiConfigDrv m_SMSUiConfigDrv;
        private SMSTextDrv m_SMSTextDrv;

        /// <summary>
        /// Set by InitLacbusPcMsgContainer together with m_CurrentSendDriver. AddData reads it to
        /// choose how blocs are created and whether lock fields are filled, so the two fields must
        /// describe the same sub-protocol.
        /// </summary>
        private SubProtocol m_CurrentSendProtocole;
        /// <summary>
        /// Null after Initialize. AddData calls methods on it, so InitLacbusPcMsgContainer must run
        /// first to assign one of the three send drivers.
        /// </summary>
        private ISendDataDriver m_CurrentSendDriver;

        /// <summary>
        /// Set to 33 by Initialize. Added to m_ProtocolHeaderSize, it gives the size each new
        /// message starts from in AddData's accounting; changing it does not change the 33-byte
        /// header that Encode actually writes.
        /// </summary>
        private int m_LacbusPCHeaderSize;
        private int m_ProtocolHeaderSize;
        /// <summary>
        /// An exclusive bound: AddData accepts an item only while MsgSize plus the item size stays
        /// strictly below it. For LACBUSR over Modbus the bound is 250 and a new message starts at
        /// 8 + 33 = 41, so at most 208 bytes of items fit in it.
        /// </summary>
        private int m_ProtocolMaxSize;
        /// <summary>
        /// Byte count of the message currently being filled. It is reset to the two header sizes
        /// whenever InitLacbusPcMsgContainer runs or CreateLacbusPcMsg opens a message, and it
        /// grows by each accepted item's reported size.
        /// </summary>
        private Int64 m_MsgSize;

        /// <summary>
        /// List of every LacBus PC message
        /// </summary>
        private List<LacbusPcMsg> m_SendingLacbusPcMsg;

        /// <summary>
        /// Last message in the list of LacBus PC messages
        /// </summary>
        private LacbusPcMsg m_CurrentSendingMsg;
        #endregion

        #region Properties

        /// <summary>
        /// Gets and sets the current protocole in use
        /// </summary>
        public SubProtocol CurrentSendProtocole
        {
            get { return m_CurrentSendProtocole; }
            set { m_CurrentSendProtocole = value; }
        }

        /// <summary>
        /// Gets and sets the current driver in use
        /// </summary>
        public ISendDataDriver CurrentSendDriver
        {
            get { return m_CurrentSendDriver; }
            set { m_CurrentSendDriver = value; }
        }

        /// <summary>
        /// Gets and sets the LacBus PC message's size
        /// </summary>
        public int LacbusPCHeaderSize
        {
            // Public setter: a different value shifts every later size calculation in AddData and
            // CreateLacbusPcMsg, and it does not resize the header.
            get { return m_LacbusPCHeaderSize; }
            set { m_LacbusPCHeaderSize = value; }
        }


        /// <summary>
        /// Gets and sets the current protocole's size
        /// </summary>
        public int ProtocolHeaderSize
        {
            get { return m_ProtocolHeaderSize; }
            set { m_ProtocolHeaderSize = value; }
        }

        /// <summary>
        /// Gets and sets the max size for the current protocole
        /// </summary>
        public int ProtocolMaxSize
        {
            // Assigned per sub-protocol by InitLacbusPcMsgContainer and 0 after Initialize. With
            // 0, no item can pass AddData's strict size test.
            get { return m_ProtocolMaxSize; }
            set { m_ProtocolMaxSize = value; }
        }

        /// <summary>
        /// Gets and sets the current size of the LacBus PC message
        /// </summary>
        public Int64 MsgSize
        {
            get { return m_MsgSize; }
            set { m_MsgSize = value; }
        }


        /// <summary>
        /// Checks if all the drivers needed to manage the protocole are loaded
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                // True only when every listed field is non-null. Initialize assigns them all in
                // one try block, so this holds after a successful Initialize and is false on a
                // freshly constructed object, which has only m_LacbusPcDrv. The message builders
                // below return null when it is false.
                return m_LacbusPcDrv != null &&
                    m_LacbusPcBlocDrv != null &&
                    m_LacbusPcBlocDrv != null &&
                    m_LacbusRtuUiCDrv != null &&
                    m_LacbusRtuUiHDrv != null &&
                    m_LacbusRtuUiIDrv != null &&
                    m_LacbusRtuUiKDrv != null &&
                    m_LacbusRtuUiPDrv != null &&
                    m_LacbusRtuUiVDrv != null &&
                    m_LacbusRtuUiTDrv != null &&
                    m_LacbusRtuUiGDrv != null &&
                    m_LacbusRtuUiFDrv != null &&
                    m_LacbusRtuUiSDrv != null &&
                    m_SofbusPlUiBDrv != null &&
                    m_SofbusPlUiCDrv != null &&
                    m_SofbusPlUiHDrv != null &&
                    m_SofbusPlUiIDrv != null &&
                    m_SMSUiCurrentStatesDrv != null &&
                    m_SMSUiArchiveDrv != null &&
                    m_SMSUiArchiveBalanceDrv != null &&
                    m_SMSUiConfigDrv != null &&
                    m_SMSTextDrv != null &&
                    m_SendingLacbusPcMsg != null;
            }
        }

        /// <summary>
        /// Gets the LacbusPcMsg managed
        /// </summary>
        public ReadOnlyCollection<LacbusPcMsg> GetLacbusPcMsg
        {
            get
            {
                // Wraps the live list instead of a copy, so a later InitLacbusPcMsgContainer
                // (which clears it) or AddData call changes what an existing wrapper shows. Before
                // Initialize the list is null and the ReadOnlyCollection constructor throws
                // ArgumentNullException.
                return new ReadOnlyCollection<LacbusPcMsg>(m_SendingLacbusPcMsg);
            }

        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public CommProtocol()
        {
            // Only the header driver is created here; IsValid stays false and the container
            // methods are unusable until Initialize runs.
            m_LacbusPcDrv = new LacbusPcDrv();
        }

        /// <summary>
        /// Initialize objects of the classe CommProtocol
        /// </summary>
        /// <param name="errCode"></param>
        /// <returns>true if the initialization succeed, false in case of error</returns>
        public Boolean Initialize(out Int32 errCode)
        {
            // Only CommProtocolDriverException raised by a driver constructor is caught; any other
            // exception propagates to the caller, with some fields already replaced.
            try
            {
                // Replaces the constructor's instance, so calling Initialize again gives every
                // driver a fresh object.
                m_LacbusPcDrv = new LacbusPcDrv();
                m_LacbusPcBlocDrv = new LacbusPcBlocDrv();

                m_LacbusRtuUiCurrentStateDrv = new LacbusRtuUiCurrentStateDrv();


                m_LacbusPcBlocDrv = new LacbusPcBlocDrv();
                m_LacbusRtuUiCDrv = new LacbusRtuUiCDrv();
                m_LacbusRtuUiHDrv = new LacbusRtuUiHDrv();
                m_LacbusRtuUiIDrv = new LacbusRtuUiIDrv();
                m_LacbusRtuUiKDrv = new LacbusRtuUiKDrv();
                m_LacbusRtuUiPDrv = new LacbusRtuUiPDrv();
                m_LacbusRtuUiVDrv = new LacbusRtuUiVDrv();
                m_LacbusRtuUiGDrv = new LacbusRtuUiGDrv();
                m_LacbusRtuUiFDrv = new LacbusRtuUiFDrv();
                m_LacbusRtuUiSDrv = new LacbusRtuUiSDrv();
                m_LacbusRtuUiTDrv = new LacbusRtuUiTDrv();

                m_SofbusPlUiBDrv = new SofbusPlUiBDrv();
                m_SofbusPlUiCDrv = new SofbusPlUiCDrv();
                m_SofbusPlUiHDrv = new SofbusPlUiHDrv();
                m_SofbusPlUiIDrv = new SofbusPlUiIDrv();

                m_SMSUiCurrentStatesDrv = new SMSUiCurrentStatesDrv();
                m_SMSUiArchiveDrv = new SMSUiArchiveDrv();
                m_SMSUiArchiveBalanceDrv = new SMSUiArchiveBalanceDrv();
                m_SMSUiConfigDrv = new SMSUiConfigDrv();
                m_SMSTextDrv = new SMSTextDrv();

                // Send state is reset, so after any Initialize call, AddData needs a new
                // InitLacbusPcMsgContainer call first.
                m_CurrentSendProtocole = SubProtocol.UNDEFINED;
                m_CurrentSendDriver = null;

                // The header size is fixed at 33 here, while the protocol sizes stay zero until a
                // container is initialized for a specific sub-protocol.
                LacbusPCHeaderSize = LACBUSPCMSGHEADERLENGTH;
                ProtocolHeaderSize = 0;
                ProtocolMaxSize = 0;
                MsgSize = 0;

                // A new empty list, which drops any messages collected before this call.
                m_SendingLacbusPcMsg = new List<LacbusPcMsg>();

                errCode = SUCCESS;
                return true;
            }
            catch (CommProtocolDriverException e)
            {
                // Logged at Warning level to the DebugFile target; errCode ERRIDINITIALIZE is 10,
                // the same value as ERRIDEXCEPTIONINITIALIZEDRIVER.
                LogHandler.Write(ERRIDINITIALIZE, IDFRAMEWORKCOMMPROTOCOL, "Initializing the CommProtocol driver: Exception " + e.Message, "DebugFile", Logger.SeverityLevel.Warning);
                errCode = ERRIDINITIALIZE;
                return false;
            }
        }

        /// <summary>
        /// Initialize the container of LacbusPC messages
        /// </summary>
        /// <param name="protocol">The enum that defines the Sub protocole in use</param>
        /// <param name="usingModbus">true if the communication uses the Modbus protocole</param>
        /// <param name="errCode">The error code returned</param>
        /// <returns>true if the initialization succeed, false in case of error</returns>
        public Boolean InitLacbusPcMsgContainer(Int32 protocol, Boolean usingModbus, out Int32 errCode)
        {
            // protocol is the integer value of a SubProtocol member. Only UNDEFINED, LACBUSR and
            // SOFBUSPL are accepted here; any other value, SMS included, returns
            // ERRIDUNKNOWNPROTOCOL and leaves the current list, sizes and driver unchanged.
            errCode = SUCCESS;

            if (protocol == (Int32)SubProtocol.UNDEFINED)
            {
                // PC message
                CurrentSendProtocole = SubProtocol.UNDEFINED;
                // No sub-protocol header and a 65535 limit, so the first message starts at 0 + 33
                // = 33 bytes and can take items while the total stays below 65535.
                CurrentSendDriver = m_LacbusPcBlocDrv;
                ProtocolHeaderSize = 0;
                ProtocolMaxSize = LACBUSPCMSGMAXLENGTH;
            }
            else if (protocol == (Int32)SubProtocol.LACBUSR)
            {
                //  UI message
                CurrentSendProtocole = SubProtocol.LACBUSR;
                // LACBUSR has an 8-byte header. The limit is 250 with Modbus and 900 without, so
                // an empty message leaves room below 250 − 41 or 900 − 41 bytes.
                CurrentSendDriver = m_LacbusRtuUiCDrv;
                ProtocolHeaderSize = LACBUSRTUMSGHEADERLENGTH;
                if (usingModbus)
                {
                    ProtocolMaxSize = MODBUSMSGMAXLENGTH;
                }
                else
                {
                    ProtocolMaxSize = LACBUSRTUMSGMAXLENGTH;
                }

            }
            else if (protocol == (Int32)SubProtocol.SOFBUSPL)
            {
                // SofbusPL message

                CurrentSendProtocole = SubProtocol.SOFBUSPL;
                // SOFBUSPL ignores usingModbus and always uses the 900 limit with an 8-byte
                // header.
                CurrentSendDriver = m_SofbusPlUiCDrv;
                ProtocolHeaderSize = SOFBUSPLMSGHEADERLENGTH;
                ProtocolMaxSize = SOFBUSPLMSGMAXLENGTH;
            }
            else
            {
                errCode = ERRIDUNKNOWNPROTOCOL;
                return false;
            }

            // Earlier messages are discarded. m_CurrentSendingMsg is nulled so that the next
            // AddData call opens a fresh message through CreateLacbusPcMsg, which sets MsgSize to
            // the same starting value again.
            m_SendingLacbusPcMsg.Clear();

            MsgSize = ProtocolHeaderSize + LacbusPCHeaderSize;
            m_CurrentSendingMsg = null;

            return true;
        }

        /// <summary>
        /// Add an object TOD to be sent in the LacbusPC messages container
        /// </summary>
        /// <param name="tod">The TOD to add in the container of LacbusPc msg</param>
        /// <param name="errCode">The error return</param>
        /// <returns>true if success, false in case of error</returns>
        public Boolean AddData(TransmissionTOD tod, out Int32 errCode)
        {
            // Each call places one transfer object in the current message. The branch is chosen by
            // the object's runtime type: information first, then WP, then AP. If an information or
            // WP item does not fit, the loop opens a new message and tries the same object again,
            // so every message in the list starts with the station fields of its first item.
            errCode = SUCCESS;

            UiMsg consigneMsg;

            LacbusPcMsg msg = m_CurrentSendingMsg;


            // Create a new Ui ConsigneMsg if no one exists in the current LacbusPCMsg
            if (msg == null)
            {
                // Lazily opens the first message of the container; InitLacbusPcMsgContainer must
                // have run, because CreateLacbusPcMsg adds to the list and CurrentSendDriver is
                // used below.
                CreateLacbusPcMsg();
                msg = m_CurrentSendingMsg;
            }
            Boolean retry = true;
            while (retry)
            {
                // Re-read on every pass because a failed fit in the previous pass replaced
                // m_CurrentSendingMsg with a new empty message.
                msg = m_CurrentSendingMsg;
                BlocConsigneMsg consigneBloc = null;

                retry = false;

                TransmissionInformationTOD infoTransmissionTOD = tod as TransmissionInformationTOD;
                WPTOD WPTodMsg = tod as WPTOD;
                APTOD apMsg = tod as APTOD;

                if (infoTransmissionTOD != null)
                {
                    // An existing UI is reused, so the station number, serial, address and node
                    // fields of later items placed in the same message are ignored; only the item
                    // that created the UI sets them.
                    if (msg.UiMsg != null)
                    {
                        consigneMsg = msg.UiMsg;
                    }
                    else
                    {
                        consigneMsg = CurrentSendDriver.CreateConsigneUi();
                        consigneMsg.StationSiteNumber = infoTransmissionTOD.StationSiteNumber;
                        consigneMsg.SerialNumber = infoTransmissionTOD.StationSerialNumber;
                        consigneMsg.PLAddress = infoTransmissionTOD.StationAddress;
                        consigneMsg.NodeName = infoTransmissionTOD.NodeName;
                        consigneMsg.NodeValue = infoTransmissionTOD.NodeValue;
                    }

                    // Only the first consigne bloc of the UI is used; one is created and attached
                    // only when the UI has none yet.
                    consigneBloc = GetConsigneBloc(consigneMsg.Blocs);

                    if (consigneBloc == null)
                    {
                        // SOFBUSPL blocs are created from the item's mapped InformationType, while
                        // the other sub-protocols pass UNKNOWN. A null bloc from the SOFBUSPL
                        // driver ends the call with ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL, leaving
                        // earlier messages in the list.
                        if (CurrentSendProtocole == SubProtocol.UNDEFINED)
                        {
                            consigneBloc = CurrentSendDriver.CreateConsigneBloc(TransmissionTypeMsg.UNKNOWN);
                        }
                        else if (CurrentSendProtocole == SubProtocol.LACBUSR)
                        {
                            consigneBloc = CurrentSendDriver.CreateConsigneBloc(TransmissionTypeMsg.UNKNOWN);
                        }
                        else if (CurrentSendProtocole == SubProtocol.SOFBUSPL)
                        {
                            consigneBloc = CurrentSendDriver.CreateConsigneBloc(MappInformationTypetoTOD(infoTransmissionTOD.InformationType));

                            if (consigneBloc == null)
                            {
                                errCode = ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL;
                                return false;
                            }
                        }
                        else
                        {
                            consigneBloc = CurrentSendDriver.CreateConsigneBloc(TransmissionTypeMsg.UNKNOWN);
                        }

                        // The UI is attached to the message only here, once it holds a bloc; an
                        // existing UI came from msg.UiMsg and is already attached.
                        consigneMsg.Blocs.Add(consigneBloc);
                        msg.SetUi(consigneMsg);
                    }

                    InformationMsg info = new InformationMsg();

                    // Direction is fixed to ORDER immediately above, so the check that follows
                    // always passes and only the sub-protocol test decides whether lock fields are
                    // set.
                    info.Direction = InformationDirection.ORDER;
                    info.Number = infoTransmissionTOD.TransferNumber;

                    if (info.Direction == InformationDirection.ORDER)
                    {
                        if (CurrentSendProtocole == SubProtocol.LACBUSR || CurrentSendProtocole == SubProtocol.SOFBUSPL)
                        {
                            // Lock mapping for LACBUSR and SOFBUSPL: UNLOCKED gives UNLOCKED with
                            // Forced true, LOCKED gives LOCKED with Forced false, and any other
                            // state gives FROM_IHM with Forced copied from PLLockIHM. For
                            // UNDEFINED the InformationMsg defaults are left as they are.
                            if (infoTransmissionTOD.PLLock == CommTransferObjectData.PLLockState.UNLOCKED)
                            {
                                info.PLLock = LacbusPcMessage.PLLockState.UNLOCKED;
                                info.Forced = true;
                            }
                            else if (infoTransmissionTOD.PLLock == CommTransferObjectData.PLLockState.LOCKED)
                            {
                                info.PLLock = LacbusPcMessage.PLLockState.LOCKED;
                                info.Forced = false;
                            }
                            else
                            {
                                info.PLLock = LacbusPcMessage.PLLockState.FROM_IHM;
                                info.Forced = infoTransmissionTOD.PLLockIHM;
                            }
                        }
                    }
                    // NOT_DEFINED maps to UNDEFINED and the raw value is copied unchanged; ANALOG
                    // maps to MEASURE and goes through the double cast below.
                    info.Type = MappInformationTypetoTOD(infoTransmissionTOD.DataType);
                    if (info.Type == DataType.UNDEFINED)
                    {
                        info.Value = infoTransmissionTOD.Value;
                    }
                    else if (info.Type == DataType.ALARM || info.Type == DataType.DIGITAL || info.Type == DataType.MEASURE)
                    {
                        // Alarm, digital and measure values are cast to double.
                        info.Value = (double)infoTransmissionTOD.Value;
                    }
                    // The overload for TransmissionTypeTOD is used here; any type not listed in
                    // that switch becomes UNKNOWN.
                    info.InformationType = MappInformationTypetoTOD(infoTransmissionTOD.InformationType);

                    // Only SOFBUSPL keeps the Active value that InformationMsg starts with; every
                    // other sub-protocol clears it.
                    if (CurrentSendProtocole != SubProtocol.SOFBUSPL)
                    {
                        info.Active = false;
                    }

                    // The driver reports how many bytes this item would add, given the UI and bloc
                    // it would join.
                    long dataLength = CurrentSendDriver.GetSendDataSize(consigneMsg, consigneBloc, info);

                    // Strict comparison: with UNDEFINED, a new message starts at 33, so an item of
                    // 65501 bytes fits (33 + 65501 = 65534 < 65535) and one of 65502 does not.
                    if (MsgSize + dataLength < ProtocolMaxSize)
                    {
                        consigneBloc.AddInformation(info);
                        MsgSize += dataLength;
                    }
                    else
                    {
                        // The info built in this pass is dropped. The next pass rebuilds it
                        // against the new, empty message, which gets a new UI carrying this item's
                        // station fields.
                        retry = true;
                        CreateLacbusPcMsg();
                    }

                }
                else if (WPTodMsg != null)
                {

                    BlocWPMsg WPBloc = null;

                    if (msg.UiMsg != null)
                    {
                        consigneMsg = msg.UiMsg;
                    }
                    else
                    {
                        consigneMsg = CurrentSendDriver.CreateConsigneUi();
                        consigneMsg.StationSiteNumber = WPTodMsg.StationSiteNumber;
                        consigneMsg.SerialNumber = WPTodMsg.StationSerialNumber;
                        consigneMsg.PLAddress = WPTodMsg.StationAddress;
                    }

                    // As with consigne blocs, only the first WP bloc of the UI is used, and a new
                    // one is created by the driver when the sub-protocol is LACBUSR.
                    WPBloc = GetWPBloc(consigneMsg.Blocs);

                    if (WPBloc == null)
                    {
                        if (CurrentSendProtocole == SubProtocol.LACBUSR)
                        {
                            WPBloc = CurrentSendDriver.CreateExploitParamBloc();
                        }

                        consigneMsg.Blocs.Add(WPBloc);

                        msg.SetUi(consigneMsg);
                    }

                    // One slice per time slice of every day, appended in list order, all under
                    // this transfer number.
                    WPMsg wpMsg = new WPMsg(WPTodMsg.TransferNumber);

                    foreach (WPDayTOD day in WPTodMsg.WPDayList)
                    {
                        foreach (WPTimeSliceTOD timeslice in day.WPDayTimeSlice)
                        {
                            WPSliceMsg sliceMsg = new WPSliceMsg(timeslice.DayOfWeek, timeslice.StartTime, timeslice.EndTime);
                            wpMsg.SliceTable.Add(sliceMsg);
                        }
                    }

                    // The same size rule as for information items applies; the WP message is
                    // attached only when it fits.
                    long dataLength = CurrentSendDriver.GetSendDataSize(consigneMsg, WPBloc, wpMsg);

                    if (MsgSize + dataLength < ProtocolMaxSize)
                    {
                        WPBloc.AddWPMsg(wpMsg);
                        MsgSize += dataLength;
                    }
                    else
                    {
                        // Logged at Debug level with SUCCESS as the code, because overflowing into
                        // a new message is normal behaviour.
                        LogHandler.Write(SUCCESS, IDFRAMEWORKCOMMPROTOCOL, "lacbusPcMsgContainer full, creating a new one", "DebugFile", Logger.SeverityLevel.Debug);
                        retry = true;
                        CreateLacbusPcMsg();
                    }
                }
                else if (apMsg != null)
                {
                    // AP items are not measured and do not change MsgSize, so they never cause a
                    // new message to be opened. When the UI already holds an AP bloc, this item
                    // leaves it unchanged.
                    BlocAPMsg APBloc = null;

                    if (msg.UiMsg != null)
                    {
                        consigneMsg = msg.UiMsg;
                    }
                    else
                    {
                        consigneMsg = CurrentSendDriver.CreateConsigneUi();
                        consigneMsg.StationSiteNumber = apMsg.StationSiteNumber;
                        consigneMsg.SerialNumber = apMsg.StationSerialNumber;
                        consigneMsg.PLAddress = apMsg.StationAddress;
                        // Only the AP branch copies a protocol value into a new UI.
                        consigneMsg.ProtocoleType = apMsg.Protocol;
                    }

                    APBloc = GetAPBloc(consigneMsg.Blocs);

                    if (APBloc == null)
                    {
                        if (CurrentSendProtocole == SubProtocol.LACBUSR)
                        {
                            // The AP bloc carries the item's transfer number, date and start and
                            // stop fields itself, with bloc type 117; it is built inline only when
                            // the sub-protocol is LACBUSR.
                            APBloc = new BlocAPMsg();
                            APBloc.BlocType = 117;
                            APBloc.Number = apMsg.TransferNumber;
                            APBloc.Date = apMsg.Date;
                            APBloc.StartDay = apMsg.StartDay;
                            APBloc.StartMonth = apMsg.StartMonth;
                            APBloc.StartHour = apMsg.StartHour;
                            APBloc.StartMinute = apMsg.StartMinute;
                            APBloc.StopDay = apMsg.StopDay;
                            APBloc.StopMonth = apMsg.StopMonth;
                            APBloc.StopHour = apMsg.StopHour;
                            APBloc.StopMinute = apMsg.StopMinute;
                        }

                        consigneMsg.Blocs.Add(APBloc);

                        msg.SetUi(consigneMsg);
                    }
                }
                else
                {
                    // Any other TransmissionTOD subtype is rejected. Messages already added by
                    // earlier calls stay in the list.
                    errCode = ERRIDUNKNOWNINFOPARAM;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Create a LacbusPc SMS message of type text from a SMSText TOD
        /// </summary>
        /// <param name="tod">The TOD to transmit</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The Lacbuspc Msg to send, null if the drivers are not valid</returns>
        public LacbusPcMsg SmsText(SMSTextTOD tod, out Int32 errCode)
        {
            // The message is built directly, without the drivers, but IsValid is still required.
            // The result is not encoded, so the caller passes it to Encode.
            errCode = SUCCESS;

            if (!IsValid)
            {
                errCode = ERRIDNOVALIDDRIVER;
                return null;
            }

            UiMsg uiMessage = new UiMsg();

            // UiType 84 with SMSTEXT passes ValidateEncoding, and Decode sends UiType 84 to the
            // SMS text driver.
            uiMessage.UiType = 84;
            uiMessage.ProtocoleType = SubProtocol.SMSTEXT;

            SMSTextMsg smsTextMessage = new SMSTextMsg();

            smsTextMessage.SMSText = tod.Message;
            // Padded with spaces to 25 characters by PhoneNumberFormat; a number longer than 25
            // characters throws there.
            smsTextMessage.RecipientPhoneNumber = PhoneNumberFormat(tod.PhoneNumber);

            BlocSMSTextMsg smsTextBloc = new BlocSMSTextMsg();
            smsTextBloc.AddSMSText(smsTextMessage);

            uiMessage.Blocs.Add(smsTextBloc);

            return new LacbusPcMsg(uiMessage);
        }

        /// <summary>
        /// Create the LacbusPcMsg to ask for Exploitation parameter state
        /// </summary>
        /// <param name="stationSiteNumber">The interrogated station number</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The Lacbuspc Msg to send, null if the drivers are not valid</returns>
        public LacbusPcMsg ExploitationParameterRequest(Int32 stationSiteNumber, out Int32 errCode)
        {
            // Builds an unencoded LACBUSR request carrying one functional-action bloc that asks
            // for interrogation with the Exploitation flag set.
            errCode = SUCCESS;

            if (!IsValid)
            {
                errCode = ERRIDNOVALIDDRIVER;
                return null;
            }

            UiMsg LacbusRtuMsg = new UiMsg();
            BlocFunctionalActionMsg blocFunctionalActionMessage = new BlocFunctionalActionMsg();

            // 67 is the only UiType that ValidateEncoding accepts for LACBUSR, so Encode takes
            // this message.
            LacbusRtuMsg.UiType = 67;
            LacbusRtuMsg.ProtocoleType = SubProtocol.LACBUSR;

            blocFunctionalActionMessage.FunctionalActionType = FunctionalActionType.INTERROGATION;
            LacbusRtuMsg.StationSiteNumber = stationSiteNumber;

            blocFunctionalActionMessage.Exploitation = true;

            LacbusRtuMsg.Blocs.Add(blocFunctionalActionMessage);

            return new LacbusPcMsg(LacbusRtuMsg);
        }

        /// <summary>
        /// Create the LacbusPcMsg PLI Request
        /// </summary>
        /// <param name="stationSiteNumber">The interrogated station number</param>
        /// <param name="minuteMaintainTime">The time the RTU must stay "awaken" after receiving the PLI request</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The Lacbus Pc msg to send, null if the drivers are not valid</returns>
        public LacbusPcMsg PLIRequest(Int32 stationSiteNumber, Int32 minuteMaintainTime, out Int32 errCode)
        {
            // Builds an unencoded UNDEFINED-protocol message whose functional-action bloc carries
            // minuteMaintainTime in RtuCommDelay.
            errCode = SUCCESS;

            if (!IsValid)
            {
                errCode = ERRIDNOVALIDDRIVER;
                return null;
            }

            UiMsg LacbusPCMsg = new UiMsg();
            BlocFunctionalActionMsg blocFunctionalActionMessage = new BlocFunctionalActionMsg();

            // 71 is one of the three UiTypes, with 80 and 65, that ValidateEncoding accepts for
            // UNDEFINED.
            LacbusPCMsg.UiType = 71;
            LacbusPCMsg.ProtocoleType = SubProtocol.UNDEFINED;

            blocFunctionalActionMessage.FunctionalActionType = FunctionalActionType.CHANGEDATEORWP;
            blocFunctionalActionMessage.RtuCommDelay = minuteMaintainTime;

            LacbusPCMsg.StationSiteNumber = stationSiteNumber;

            LacbusPCMsg.Blocs.Add(blocFunctionalActionMessage);

            return new LacbusPcMsg(LacbusPCMsg);
        }

        /// <summary>
        /// Create the LacbusPcMsg to ask for the PLI configuration
        /// </summary>
        /// <param name="support">The support kind(Synchro)</param>
        /// <param name="supportParameter">The support parameter</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The Lacbuspc Msg to send, null if the drivers are not valid</returns>
        public LacbusPcMsg PLIConfigurationRequest(SupportKind support, SupportParameterTOD supportParameter, out Int32 errCode)
        {
            // The support kind chooses both the medium code and the station number that the
            // request is addressed to.
            errCode = SUCCESS;

            if (!IsValid)
            {
                errCode = ERRIDNOVALIDDRIVER;
                return null;
            }

            UiMsg LacbusPCMsg = new UiMsg();
            BlocFunctionalActionMsg blocFunctionalActionMessage = new BlocFunctionalActionMsg();

            const Int32 SUPPORT_KIND_MODEM = 1;
            const Int32 SUPPORT_KIND_ETHERNET = 2;

            // UiType 65 is the third type that ValidateEncoding accepts for the UNDEFINED
            // sub-protocol.
            LacbusPCMsg.UiType = 65;
            LacbusPCMsg.ProtocoleType = SubProtocol.UNDEFINED;

            blocFunctionalActionMessage.FunctionalActionType = FunctionalActionType.CONFIGURATIONPARAMETERS;
            blocFunctionalActionMessage.Configuration = true;

            // Ethernet sends medium code 2 with the IP address to station 401. Every other kind
            // sends code 1 with the padded phone number: PSTN to 402, GSMData to 403.
            if (support == SupportKind.Ethernet)
            {
                blocFunctionalActionMessage.RtuSupportType = SUPPORT_KIND_ETHERNET;
                blocFunctionalActionMessage.RtuCommParameters = supportParameter.IPAdress;

                LacbusPCMsg.StationSiteNumber = PLTNUMBER_ETHERNET_SUPPORT;
            }
            else
            {
                blocFunctionalActionMessage.RtuSupportType = SUPPORT_KIND_MODEM;
                blocFunctionalActionMessage.RtuCommParameters = PhoneNumberFormat(supportParameter.PhoneNumber);

                if (support == SupportKind.PSTN)
                {
                    LacbusPCMsg.StationSiteNumber = PLTNUMBER_PSTN_SUPPORT;
                }
                else if (support == SupportKind.GSMData)
                {
                    LacbusPCMsg.StationSiteNumber = PLTNUMBER_GSMDATA_SUPPORT;
                }
                else
                {
                    // Any other support kind still yields a message, addressed to station 0, and
                    // only a Warning log records it.
                    LacbusPCMsg.StationSiteNumber = 0;
                    LogHandler.Write(SUCCESS, IDFRAMEWORKCOMMPROTOCOL, string.Format("Invalid medium: {0}{1}", support, MethodBase.GetCurrentMethod().Name), "DebugFile", Logger.SeverityLevel.Warning);
                }
            }

            LacbusPCMsg.Blocs.Add(blocFunctionalActionMessage);
            return new LacbusPcMsg(LacbusPCMsg);
        }

        /// <summary>
        /// Create a lacbus PC message to ask for a disconect of LSV
        /// </summary>
        /// <returns></returns>
        public LacbusPcMsg ShutDownWinboxRequest()
        {
            // Returns null without an error code when the drivers are missing, unlike the builders
            // that have an errCode parameter.
            if (!IsValid)
            {
                return null;
            }

            UiMsg UiMsg = new UiMsg();
            BlocConsigneMsg ConsigneBloc = new BlocConsigneMsg();

            // One information item with number 5, UNKNOWN transmission type and UNDEFINED data
            // type; UiType 80 on UNDEFINED passes ValidateEncoding.
            InformationMsg Info = new InformationMsg(default(InformationDirection), 5, TransmissionTypeMsg.UNKNOWN, DataType.UNDEFINED, true);

            UiMsg.UiType = 80;
            UiMsg.ProtocoleType = SubProtocol.UNDEFINED;

            ConsigneBloc.AddInformation(Info);
            UiMsg.Blocs.Add(ConsigneBloc);

            return new LacbusPcMsg(UiMsg);
        }

        /// <summary>
        /// Create a lacbus PC message to ask for a date change 
        /// </summary>
        /// <returns></returns>
        public LacbusPcMsg WinboxUpdateDate(DateTime date)
        {
            // Uses the same UiType 80 as ShutDownWinboxRequest, but the message carries an
            // hour-update bloc instead of an information item.
            if (!IsValid)
            {
                return null;
            }

            const Int32 LSV_UI_TYPE = 80;

            UiMsg uiMsg = new UiMsg();
            BlocHourUpdateMsg hourUpdateBlock = new BlocHourUpdateMsg();

            uiMsg.UiType = LSV_UI_TYPE;
            uiMsg.ProtocoleType = SubProtocol.UNDEFINED;

            hourUpdateBlock.UpdateDate = date;

            uiMsg.Blocs.Add(hourUpdateBlock);

            return new LacbusPcMsg(uiMsg);
        }

        /// <summary>
        /// Create a lacbus PC message to ask for a stop communication of ComIP
        /// </summary>
        /// <returns></returns>
        public LacbusPcMsg StopCommunicationComIp()
        {
            // Same information item as ShutDownWinboxRequest, but sent as UiType 70 on the LACBUSR
            // sub-protocol.
            if (!IsValid)
            {
                return null;
            }

            UiMsg UiMsg = new UiMsg();
            BlocConsigneMsg ConsigneBloc = new BlocConsigneMsg();

            InformationMsg Info = new InformationMsg(default(InformationDirection), 5, TransmissionTypeMsg.UNKNOWN, DataType.UNDEFINED, true);

            UiMsg.UiType = 70;
            UiMsg.ProtocoleType = SubProtocol.LACBUSR;

            ConsigneBloc.AddInformation(Info);
            UiMsg.Blocs.Add(ConsigneBloc);

            return new LacbusPcMsg(UiMsg);
        }

        /// <summary>
        /// decode a message
        /// </summary>
        /// <param name="msg">The message to decode</param>
        /// <param name="errCode">The error return</param>
        /// <returns>true if the decoding succeed, false in case of error occured and the errCode parameter gives the error code</returns>
        public bool Decode(LacbusPcMsg msg, out Int32 errCode)
        {
            // The stream must hold at least the 33 header bytes, because ValidateDecoding and the
            // split below read them. The header and body are copied into separate BitStreams whose
            // Length is in bits, so body.Length / 8 is the body size in bytes.
            if (!ValidateDecoding(msg, out errCode))
            {
                return false;
            }
            // Building a Bitstream from the byte array

            BitStream fullMsg = new BitStream(msg.Stream);

            BitStream LacbusMsg = new BitStream(LACBUSPCMSGHEADERLENGTH);

            BitStream body = new BitStream(msg.Stream.Length - LACBUSPCMSGHEADERLENGTH);

            LacbusMsg.WriteBytes(0, fullMsg.ReadBytes(0, LACBUSPCMSGHEADERLENGTH));
            body.WriteBytes(0, fullMsg.ReadBytes(LACBUSPCMSGHEADERLENGTH, (int)(body.Length / 8)));

            // The header driver decodes the message before dispatch; the SMS branch below relies
            // on msg.UiMsg being available after this call.
            if (!m_LacbusPcDrv.Decode(msg, out errCode))
            {
                return false;
            }

            // Header byte 2 selects the sub-protocol. For LACBUSR and SOFBUSPL the driver is
            // chosen from body byte 4, which is byte 37 of the whole stream (33 + 4).
            switch ((SubProtocol)LacbusMsg.ReadByte(2))
            {
                case (SubProtocol.UNDEFINED):
                    if (!m_LacbusPcBlocDrv.Decode(msg, out errCode))
                    {
                        return false;
                    }
                    break;

                case SubProtocol.LACBUSR:

                    switch ((LacbusRtuDrv.ManagedUIType)body.ReadByte(4))
                    {
                        case LacbusRtuDrv.ManagedUIType.UICurrentState:
                            // Only this case turns a failure with a SUCCESS errCode into
                            // ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU; the other cases return whatever
                            // code their driver set.
                            if (!m_LacbusRtuUiCurrentStateDrv.Decode(msg, out errCode))
                            {
                                if (errCode == SUCCESS)
                                    errCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU;
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.Histories:
                            if (!m_LacbusRtuUiHDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.InstantaneousStates:
                            if (!m_LacbusRtuUiIDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.ExploitationParameters:
                            if (!m_LacbusRtuUiKDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.ConfigurationParameters:
                            if (!m_LacbusRtuUiPDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.OperationParameters:
                            if (!m_LacbusRtuUiTDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.InformationsValues:
                            if (!m_LacbusRtuUiVDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case LacbusRtuDrv.ManagedUIType.AskInterrogation:
                            if (!m_LacbusRtuUiGDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        // A UI type byte with no matching case is reported as an unsupported
                        // LacbusRtu protocol.
                        default:
                            errCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU;
                            return false;
                    }
                    break;

                case (SubProtocol.SMS):
                case (SubProtocol.SMSTEXT):

                    // SMS and SMSTEXT share one path. UiType 84 goes to the text driver; any other
                    // type first needs the SMS header decoded, then UiType 0 to 3 selects current
                    // states, archive, archive balance or configuration.
                    if (msg.UiMsg.UiType == 84)
                    {
                        if (!m_SMSTextDrv.Decode(msg, out errCode))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!SMSDrv.DecodeHeader(msg, out errCode))
                        {
                            // The log uses ERRIDEXCEPTIONFORMATCFG as its code, but the errCode
                            // returned is the one DecodeHeader set.
                            LogHandler.Write(ERRIDEXCEPTIONFORMATCFG, IDFRAMEWORKCOMMPROTOCOL, MSG_UNKNOWSMSHEADER, "DebugFile", Logger.SeverityLevel.Warning);
                            return false;
                        }

                        switch (msg.UiMsg.UiType)
                        {
                            case 0:
                                if (!m_SMSUiCurrentStatesDrv.Decode(msg, out errCode))
                                {
                                    return false;
                                }
                                break;

                            case 1:
                                if (!m_SMSUiArchiveDrv.Decode(msg, out errCode))
                                {
                                    return false;
                                }
                                break;

                            case 2:
                                if (!m_SMSUiArchiveBalanceDrv.Decode(msg, out errCode))
                                {
                                    return false;
                                }
                                break;

                            case 3:
                                if (!m_SMSUiConfigDrv.Decode(msg, out errCode))
                                {
                                    return false;
                                }
                                break;

                            default:
                                // An unknown SMS UiType reports the SMSTEXT error code even when
                                // the sub-protocol is SMS.
                                errCode = ERRIDUNSUPPORTEDPROTOCOL_SMSTEXT;
                                return false;
                        }
                    }
                    break;

                case (SubProtocol.SOFBUSPL):
                    switch ((SofbusPlDrv.ManagedUIType)body.ReadByte(4))
                    {
                        case SofbusPlDrv.ManagedUIType.Balances:
                            if (!m_SofbusPlUiBDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case SofbusPlDrv.ManagedUIType.Histories:
                            if (!m_SofbusPlUiHDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        case SofbusPlDrv.ManagedUIType.InstantaneousStates:
                            if (!m_SofbusPlUiIDrv.Decode(msg, out errCode))
                            {
                                return false;
                            }
                            break;

                        default:
                            errCode = ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL;
                            return false;
                    }
                    break;

                default:
                    // ValidateDecoding lets sub-protocols it does not list pass, so an unknown
                    // sub-protocol is rejected here instead.
                    errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                    return false;
            }


            // Reset explicitly so that a driver returning true with a non-zero code still yields
            // SUCCESS.
            errCode = SUCCESS;
            return true;
        }

        /// <summary>
        /// Create the System time message for Comip
        /// </summary>
        /// <param name="date"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public BitStream CreateComIpUiSTime(DateTime date, out Int32 errCode)
        {
            try
            {
                // The frame is this fixed 11-byte prefix followed by the ten data bytes built
                // below, joined as hex text and parsed by the BitStream string constructor.
                const string TIME_CONFIGURATION_CODE = "FF 04 12 00 09 00 00 53 00 00 00";

                BitStream dataStream = new BitStream(10);
                // Substring(2) keeps the characters after the first two of the year, so a
                // four-digit year yields its last two digits. A two-digit year leaves an empty
                // string, which TryParse turns into 0, and a one-digit year makes Substring throw,
                // which leads to the 10002 error.
                string _yearHighQuality = date.Year.ToString().Substring(2);
                byte _yearShotQuality = 0;
                byte.TryParse(_yearHighQuality, out _yearShotQuality);
                dataStream.WriteByte(0, 0x48);
                dataStream.WriteByte(1, 0x00);
                dataStream.WriteByte(2, 0x07);
                // Bytes 3 to 9 hold day, month, two-digit year, hour, minute, second and
                // DayOfWeek, which counts from Sunday = 0, so a Tuesday writes 2.
                dataStream.WriteByte(3, (byte)date.Day);
                dataStream.WriteByte(4, (byte)date.Month);
                dataStream.WriteByte(5, _yearShotQuality);
                dataStream.WriteByte(6, (byte)date.Hour);
                dataStream.WriteByte(7, (byte)date.Minute);
                dataStream.WriteByte(8, (byte)date.Second);
                dataStream.WriteByte(9, (byte)date.DayOfWeek);

                // Dashes are stripped from the data stream's text before it is appended to the
                // prefix and parsed back into bytes.
                BitStream stream = new BitStream(TIME_CONFIGURATION_CODE + (dataStream.ToString().Replace("-", "")));

                errCode = SUCCESS;

                return stream;
            }
            catch (Exception ex)
            {
                // Any exception gives errCode 10002, a Warning log with the full exception text,
                // and a null result.
                errCode = 10002;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error while creating UI S: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);

                return null;
            }

        }

        /// <summary>
        /// Create the UI S bitstream for Comip
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="starAdress"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public BitStream CreateComIpUiSConfiguration(string filePath, ushort startAdress, byte slaveAddress, byte FunctionCode, ushort NumberOfWordsToRead, out Int32 errCode)
        {
            try
            {
                // startAdress is a 16-bit word address: subtracting 10000 and doubling gives a
                // byte offset, so 10020 becomes (10020 − 10000) × 2 = 40. An address below 10000
                // wraps in the ushort cast, so 9999 gives 65535 × 2 = 131070.
                const ushort HEADER_ADDRESS = 10000;

                ushort size = 0xef;

                int realStartAdress = ((ushort)(startAdress - HEADER_ADDRESS)) * 2;

                // The number of bytes requested, two per word, so 20 words ask for 40 bytes.
                ushort realMaxSizeAdress = (ushort)(NumberOfWordsToRead * 2); //Ajout pour MModecom: on lit ce qui est demandé

                // The file's content is everything but its last 20 bytes, and those 20 bytes are
                // the stored hash. The request is served only when that hash equals SHA1 of the
                // content plus the magic string; a missing file makes GetBinaryFile return null,
                // and the hash step then throws into the 10002 path.
                byte[] mConfigurationStream = GetBinaryFile(filePath);
                byte[] mConfigurationStreamHash = GetBinaryFileHash(filePath);
                byte[] streamHash = GetHash(mConfigurationStream);


                if (mConfigurationStreamHash.SequenceEqual(streamHash))
                {
                     
                    // The word-space size: content plus the 11 bytes that precede it in the first
                    // response. It is rounded up to even below and halved into a word count, so
                    // 1000 content bytes give 1011, then 1012, then 506 words.
                    int lenth = mConfigurationStream.Length + 11;

                    BitStream stream = new BitStream(mConfigurationStream);
                    int FileHexaLength = stream.Length / 8;

                    
                    List<byte> res = new List<byte>();

                    // Address 10000 is the first request. It gets nine fixed bytes, the content
                    // length high byte then low byte (index 1 of BitConverter's little-endian
                    // output first), and 0xEF = 239 content bytes read from offset 0.
                    if (HEADER_ADDRESS == startAdress)
                    {
                        res.Add(0x00);
                        res.Add(0x00);
                        res.Add(0x53);
                        res.Add(0x00);
                        res.Add(0x00);
                        res.Add(0x00);
                        res.Add(0x4B);
                        res.Add(BitConverter.GetBytes(FileHexaLength)[1]);
                        res.Add(BitConverter.GetBytes(FileHexaLength)[0]);

                        size = 0xef;
                    }
                    else
                    {
                        // Later requests subtract 11 because the first response put 9 fixed bytes
                        // and 2 length bytes before the content. With a 1000-byte file, address
                        // 10500 gives 1000 − 11 = 989; a 20-word request (40 bytes) would pass the
                        // end, so size is clipped to 1000 − 989 = 11.
                        realStartAdress -= 11;

                        //On ignore la taille que nous envoi le PC-TOOL et on revoi simplement ce qu'il y a dans le fichier
                        size = realMaxSizeAdress;
                        if (realStartAdress + size > FileHexaLength)
                            size = (ushort)(FileHexaLength - realStartAdress);
                    }

                    res.AddRange(stream.ReadBytes(realStartAdress, size));

                    // Padded with one zero byte to a whole number of words.
                    if (res.Count % 2 != 0)
                    {
                        res.Add(0x00);
                    }
                    if (lenth % 2 != 0)
                    {
                        lenth++;
                    }

                    byte messsageSize;
                    if (HEADER_ADDRESS == startAdress)
                    {
                        // For the first request, 9 + 239 = 248 bytes (already even) give a count
                        // byte of 248 + 2 = 250, which includes the two length bytes inserted
                        // next. byte.Parse throws for counts above 255, which ends in the 10002
                        // path.
                        messsageSize = byte.Parse((res.Count() + 2).ToString());

                        // Big-endian word count of the whole file space: 506 words are inserted as
                        // 0x01 then 0xFA.
                        var lenthByte = BitConverter.GetBytes(lenth / 2);

                        res.Insert(0, lenthByte[1]);
                        res.Insert(1, lenthByte[0]);

                    }
                    else
                    {
                        // MOdecom: On envois la taille de la structure avant allocation, on ne prend pas en compte le fait que le dernier octet peut être un bidouillage
                        messsageSize = byte.Parse(res.Count().ToString());
                    }

                    // The slave address, function code and count byte are placed in front, so the
                    // first-request example ends up 253 bytes long.
                    res.Insert(0, slaveAddress);
                    res.Insert(1, FunctionCode);
                    res.Insert(2, messsageSize);

                    // BitConverter.ToString produces dash-separated hex text, which the BitStream
                    // string constructor parses back into the frame bytes.
                    BitStream message = new BitStream(BitConverter.ToString(res.ToArray()));

                    errCode = SUCCESS;
                    return message;
                }
                else
                {
                    // A hash mismatch returns null with FILEHASHNOTCORRESPONDING (33), without a
                    // log entry.
                    errCode = FILEHASHNOTCORRESPONDING;
                    return null;
                }
            }
            catch (Exception ex)
            {
                errCode = 10002;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error while creating UI S: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }

        }

        /// <summary>
        /// Get the bytes arrays from the file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private byte[] GetBinaryFile(string filename)
        {
            // Returns the file minus its trailing 20 hash bytes, or null when the file does not
            // exist. A file shorter than 20 bytes gives a negative array size and throws.
            byte[] buffer = null;
            if (File.Exists(filename))
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    buffer = new byte[fs.Length - HASH_SIZE];
                    fs.Read(buffer, SUCCESS, (int)fs.Length - HASH_SIZE);
                }
            }
            return buffer;
        }
        /// <summary>
        /// Get the hash from the file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private byte[] GetBinaryFileHash(string filename)
        {
            // Reads the whole file and returns its last 20 bytes, the stored hash, or null when
            // the file does not exist.
            byte[] buffer = null;
            byte[] hash = null;
            if (File.Exists(filename))
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    buffer = new byte[fs.Length];
                    fs.Read(buffer, SUCCESS, (int)fs.Length);
                    hash = new BitStream(buffer).ReadBytes((int)fs.Length - HASH_SIZE, HASH_SIZE);
                }
            }
            return hash;
        }
        /// <summary>
        /// return the hash of the binary
        /// </summary>
        /// <param name="fileBinary"></param>
        /// <returns></returns>
        private byte[] GetHash(byte[] fileBinary)
        {
            // The magic string's ASCII bytes are appended to the content before hashing, so the
            // 20-byte SHA1 result matches only a stored hash computed the same way.
            using (SHA1 sha1 = SHA1.Create())
            {

                var magicBytes = Encoding.ASCII.GetBytes(MAGIC_NUMBER);
                IEnumerable<byte> combine = fileBinary.Concat(magicBytes);

                return sha1.ComputeHash(combine.ToArray());
            }
        }

        /// <summary>
        /// Decode a Comip message
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="needDecode"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public bool DecodeComIpMsg(LacbusPcMsg msg, Boolean needDecode, Boolean isS500, out Int32 errCode)
        {
            // Three modes: needDecode strips a 7-byte ComIp prefix and decodes; isS500, checked
            // only when needDecode is false, strips 3 bytes and decodes; otherwise only the
            // 33-byte header is added and the caller must decode later. Any exception gives
            // ERRIDUNSUPPORTEDPROTOCOL_DEFAULT.
            try
            {
                byte[] res;

                if (needDecode)
                {
                    // Comip message has a header that has to be removed
                    // lenth is the number of characters of lenth in the string (lenth * 2 chars per bytes)
                    BitStream comipMsg = new BitStream(msg.Stream.Length);
                    comipMsg.WriteBytes(0, msg.Stream);

                    // The 16-bit value at byte 4 is a word count and is doubled into bytes. A
                    // 27-byte stream with a count of 10 gives 20 bytes, which is exactly Length −
                    // 7 and is accepted; a count of 11 is rejected.
                    int lenth = comipMsg.ReadUInt16(4) * 2;

                    if (msg.Stream.Length < 7 || lenth > msg.Stream.Length - 7)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                        return false;
                    }

                    BitStream lacBusMsg = new BitStream(lenth);
                    // The payload starts after the 7-byte prefix, and msg.Stream is replaced
                    // before the header is added.
                    lacBusMsg.WriteBytes(0, comipMsg.ReadBytes(7, lenth));

                    msg.Stream = lacBusMsg.ToArray();

                    msg.Stream = AddLacBusPcMsgHeader(msg);

                    if (!Decode(msg, out errCode))
                    {
                        return false;
                    }
                }
                else if (isS500)
                {
                    // S500 message has a header that has to be removed
                    BitStream comipMsg = new BitStream(msg.Stream.Length);
                    comipMsg.WriteBytes(0, msg.Stream);

                    // No length check in this mode: everything after the first 3 bytes is kept, so
                    // a 3-byte stream gives an empty payload.
                    int lenth = msg.Stream.GetLength(0) -3;

                    BitStream lacBusMsg = new BitStream(lenth);
                    lacBusMsg.WriteBytes(0, comipMsg.ReadBytes(3, lenth));

                    msg.Stream = lacBusMsg.ToArray();

                    msg.Stream = AddLacBusPcMsgHeader(msg);

                    if (!Decode(msg, out errCode))
                    {
                        return false;
                    }
                }
                else
                {
                    // The stream gains the 33-byte header but is not decoded, and success is
                    // returned.
                    msg.Stream = AddLacBusPcMsgHeader(msg);
                }

                errCode = SUCCESS;
                return true;
            }
            catch (Exception ex)
            {
                errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error while decoding ComIp: {0}", ex.Message);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Add the Lacbus Pc Msg Header to a Lacbus Rtu Msg
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static byte[] AddLacBusPcMsgHeader(LacbusPcMsg msg)
        {
            // Builds the 33-byte header that Decode expects in front of a LacbusRtu payload and
            // returns the combined bytes, or null on any exception.
            try
            {
                BitStream lacBus = new BitStream(msg.Stream.Length);
                lacBus.WriteBytes(0, msg.Stream);

                BitStream lacBusPCHeader = new BitStream(33);

                // Byte 0 is the header length, 33. Byte 1 stays zero here, whereas
                // EncodeLacbusPCHeader writes 1 there.
                lacBusPCHeader.WriteByte(0x00, LACBUSPCMSGHEADERLENGTH);  // Defini a 33 pour enlever les 33 premiers digits (0-32)
                lacBusPCHeader.WriteByte(2, 1); // SubProtocol.LACBUSR
                // Byte 3 is the message type that ValidateDecoding reads.
                lacBusPCHeader.WriteByte(3, 69); // Message type
                // Payload length in bytes at offset 31, the same place Encode writes it: a 20-byte
                // payload gives 20 there and a 53-byte result.
                lacBusPCHeader.WriteUInt16(31, (UInt16)(lacBus.Length / 8));

                return (lacBusPCHeader + lacBus).ToArray();
            }
            catch (Exception ex)
            {
                string ss = string.Format(CultureInfo.InvariantCulture, "Error adding LacBusPcMsg header: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Encode a Comip message
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public bool EncodeComIpMsg(LacbusPcMsg msg, out Int32 errCode)
        {
            // Runs the full Encode, then keeps only the bytes after the 33-byte header, so a
            // 60-byte encoded message becomes a 27-byte stream in msg.Stream.
            try
            {
                if (!Encode(msg, out errCode))
                {
                    return false;
                }

                BitStream fullMsg = new BitStream(msg.Stream.Length);
                BitStream body = new BitStream(msg.Stream.Length - LACBUSPCMSGHEADERLENGTH);

                fullMsg.WriteBytes(0, msg.Stream);

                int length = fullMsg.Length / 8;

                for (int i = LACBUSPCMSGHEADERLENGTH; i < length; i++)
                {
                    body.WriteByte(i - LACBUSPCMSGHEADERLENGTH, fullMsg.ReadByte(i));
                }

                msg.Stream = body.ToArray();

                errCode = SUCCESS;
                return true;
            }
            catch (Exception ex)
            {
                errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error while encoding ComIp: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Encode the ComIpError Message
        /// </summary>
        /// <param name="messageToSend"></param>
        /// <param name="slaveAddress"></param>
        /// <param name="functionCode"></param>
        /// <param name="error"></param>
        public void EncodeComIpErrorMessage(LacbusRtuMsg messageToSend, byte slaveAddress, ushort functionCode, byte error)
        {
            // Writes a 3-byte error frame of slave address, function code + 128 and error byte.
            // Function code 3 becomes 131 (0x83); a code above 127 wraps in the byte cast, so 200
            // gives 328 − 256 = 72.
            try
            {
                messageToSend.Stream = new byte[3];
                if (messageToSend.Stream != null)
                {
                    messageToSend.Stream[0] = slaveAddress;
                    messageToSend.Stream[1] = (byte)(functionCode + 128);
                    messageToSend.Stream[2] = error;
                }
            }
            catch (Exception ex)
            {
                string ss = string.Format(CultureInfo.InvariantCulture, "Error encoding the ComIp error message: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
            }
        }

        /// <summary>
        /// Create the ControlTable
        /// </summary>
        /// <param name="setDateTime"></param>
        /// <param name="sendConfig"></param>
        /// <param name="configAvailable"></param>
        /// <param name="configurationPath"></param>
        /// <param name="msg"></param>
        /// <param name="controlTableType"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public BitStream CreateComIpControlTable(Boolean setDateTime, Boolean sendConfig, Boolean configAvailable, string configurationPath, LacbusPcMsg msg, out Int32 controlTableType, out Int32 errCode)
        {
            // Reads the control table type from the received message, then builds the matching
            // table as hex text. Type 0x08 gives the short table and 0x44 the long one with
            // configuration fields; any other type returns null with errCode SUCCESS.
            try
            {
                BitStream moComIpMsg = null;

                errCode = SUCCESS;
                BitStream lacbusMsg = new BitStream(msg.Stream);
                BitStream body = new BitStream(msg.Stream.Length - LACBUSPCMSGHEADERLENGTH);

                body.WriteBytes(0, lacbusMsg.ReadBytes(LACBUSPCMSGHEADERLENGTH, body.Length / 8));

                controlTableType = SUCCESS;

                int messageTypeSize = 4;
                // ReadBits takes 16 bits starting at bit 32, so the type comes from body bytes 4
                // and 5, the bytes after the 33-byte header.
                controlTableType = (int)body.ReadBits(messageTypeSize * 8, 16);

                string HexConfigurationFileSize = "0000";
                if (controlTableType == 0x44)
                {
                    if (configAvailable && !String.IsNullOrEmpty(configurationPath))
                    {
                        var mConfigurationStream = GetBinaryFile(configurationPath);

                        if (mConfigurationStream != null)
                        {
                            var mConfigurationStreamHash = GetBinaryFileHash(configurationPath);
                            var streamHash = GetHash(mConfigurationStream);

                            // On a hash match the size is the same word count
                            // CreateComIpUiSConfiguration sends. On a mismatch errCode becomes
                            // FILEHASHNOTCORRESPONDING and the path is cleared, so the table is
                            // still built, but as if no configuration existed.
                            if (mConfigurationStreamHash.SequenceEqual(streamHash))
                            {
                                var lenth = mConfigurationStream.Length + 11;

                                if (lenth % 2 != 0)
                                {
                                    lenth++;
                                }

                                // On a little-endian machine 506 words give bytes FA 01 00 00,
                                // reversed to 00 00 01 FA, and the last two bytes form "01FA".
                                HexConfigurationFileSize = BitConverter.ToString(BitConverter
                                                                .GetBytes(lenth / 2)
                                                                .Reverse()
                                                                .ToArray(), 2, 2)
                                                                .Replace("-", "");
                            }
                            else
                            {
                                configurationPath = string.Empty;
                                errCode = FILEHASHNOTCORRESPONDING;
                            }
                        }
                    }
                }
                else
                {
                    // For every type except 0x44 the configuration is ignored, so later fields see
                    // an empty path.
                    HexConfigurationFileSize = "0000";
                    configurationPath = string.Empty;
                }

                const string CONTROLTABLE_TYPE = "FF0410";
                const string CONTROLTABLE_TYPE_CONFIG = "FF0488";
                // sendConfig only sets the last digit of the four-digit status field built below.
                string CONTROLTABLE_FILE_STATUS = sendConfig == true ? "1" : "0";
                string CONTROLTABLE_FILE_SIZE = "00000000";
                // The file-size field depends on two conditions: date and configuration give 5,
                // date alone 1, configuration alone 4, neither 0.
                if (setDateTime)
                {
                    if (configAvailable && !String.IsNullOrEmpty(configurationPath))
                    {
                        CONTROLTABLE_FILE_SIZE = "00000005";
                    }
                    else
                    {
                        CONTROLTABLE_FILE_SIZE = "00000001";
                    }
                }
                else if (configAvailable && !String.IsNullOrEmpty(configurationPath))
                {
                    CONTROLTABLE_FILE_SIZE = "00000004";
                }
                else
                {
                    CONTROLTABLE_FILE_SIZE = "00000000";
                }
                // The time-file fields are filled only when setDateTime is true; the configuration
                // wait field is filled only when a usable configuration path remains.
                string CONTROLTABLE_FILE_TIME_FILE_NAME = setDateTime == true ? "0352" : "0000";
                string CONTROLTABLE_FILE_TIME_FILE_SIZE = setDateTime == true ? "0009" : "0000";
                string CONTROLTABLE_FILE_CONF_WAIT = configAvailable && !String.IsNullOrEmpty(configurationPath) ? "2710" : "0000";

                HexConfigurationFileSize = configAvailable && !String.IsNullOrEmpty(configurationPath) ? HexConfigurationFileSize : "0000";
                string CONTROLTABLE_FILE_STATUS_2 = "000" + CONTROLTABLE_FILE_STATUS;
                string CONTROLTABLE_FILE_RESERVED = "000000000000";
                string CONTROLTABLE_FILE_RESERVED_2 = "00000000000000000000";
                string CONTROLTABLE_FILE_RESERVED_3 = "000000000000";


                // Eleven 20-digit runs and one 12-digit run give 232 hex digits, which is 116 zero
                // bytes at the end of the 0x44 table.
                string CONTROLTABLE_TAIL_UI_QTY = CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_2 + CONTROLTABLE_FILE_RESERVED_3;

                switch (controlTableType)
                {
                    case 0x08:
                        moComIpMsg = new BitStream(CONTROLTABLE_TYPE + CONTROLTABLE_FILE_SIZE +
                                                    CONTROLTABLE_FILE_TIME_FILE_NAME + CONTROLTABLE_FILE_TIME_FILE_SIZE +
                                                    CONTROLTABLE_FILE_STATUS_2 + CONTROLTABLE_FILE_RESERVED);
                        break;
                    case 0x44:
                        moComIpMsg = new BitStream(CONTROLTABLE_TYPE_CONFIG +
                                                    CONTROLTABLE_FILE_SIZE +
                                                    CONTROLTABLE_FILE_TIME_FILE_NAME +
                                                    CONTROLTABLE_FILE_TIME_FILE_SIZE +
                                                    CONTROLTABLE_FILE_STATUS_2 +
                                                    CONTROLTABLE_FILE_RESERVED +
                                                    CONTROLTABLE_FILE_CONF_WAIT +
                                                    HexConfigurationFileSize +
                                                    CONTROLTABLE_TAIL_UI_QTY);
                        break;
                    default:
                        break;
                }

                return moComIpMsg;
            }
            catch (Exception ex)
            {
                // Any exception gives errCode 10011, resets controlTableType to 0, logs a Warning
                // and returns null.
                errCode = 10011;
                controlTableType = SUCCESS;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error creating the control table: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Create a constant string to echange message to control table
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public BitStream AskForControlTable(LacbusPcMsg msg, out Int32 errCode)
        {
            // Returns the same fixed 6-byte stream on every call.
            try
            {
                const string BITSTREAM_ECHANGE_TO_CONTROLTABLE_0 = "4804";
                const string BITSTREAM_ECHANGE_TO_CONTROLTABLE_1 = "7D00";
                const string BITSTREAM_ECHANGE_TO_CONTROLTABLE_2 = "0010";

                BitStream moComIpMsg = new BitStream(BITSTREAM_ECHANGE_TO_CONTROLTABLE_0 + BITSTREAM_ECHANGE_TO_CONTROLTABLE_1 +
                    BITSTREAM_ECHANGE_TO_CONTROLTABLE_2);

                errCode = SUCCESS;

                return moComIpMsg;
            }
            catch (Exception ex)
            {
                errCode = 10011;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error creating the control table request: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Create the end-of-communication message to stop communication
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public LacbusPcMsg EndCommunication(LacbusPcMsg msg, out int errCode)
        {
            // Builds a new message from the F driver's end-of-communication UI plus an
            // acknowledgement bloc and encodes it with that driver alone, without the 33-byte
            // LacbusPc header.
            try
            {

                LacbusPcMsg bodyMsg = new LacbusPcMsg();

                bodyMsg.UiMsg = m_LacbusRtuUiFDrv.CreateFinComUi();
                bodyMsg.UiMsg.Blocs.Add(m_LacbusRtuUiFDrv.CreateAcquitBloc());

                // When encoding fails, the driver's errCode is kept but the message is still
                // returned, so callers must check errCode as well as the result.
                if (m_LacbusRtuUiFDrv.Encode(bodyMsg, out errCode))
                {
                    errCode = SUCCESS;
                }

                return bodyMsg;
            }
            catch (Exception ex)
            {
                errCode = 10011;
                string ss = string.Format(CultureInfo.InvariantCulture, "Error creating end of communication string: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Encode data in a LacbusPcMsg
        /// </summary>
        /// <param name="msg">The message to encode</param>
        /// <param name="errCode">The error return</param>
        /// <returns>true if the encoding succeed, false in case of error occured and the errCode parameter gives the error code</returns>
        public bool Encode(LacbusPcMsg msg, out Int32 errCode)
        {
            // A missing message or UI is reported as ERRIDNOVALIDDRIVER. Otherwise the UiType is
            // checked against the sub-protocol, the sub-protocol driver fills msg.UiMsg.Stream,
            // and the 33-byte header is prepended into msg.Stream.
            try
            {
                if (msg == null)
                {
                    errCode = ERRIDNOVALIDDRIVER;
                    return false;
                }
                if (msg.UiMsg == null)
                {
                    errCode = ERRIDNOVALIDDRIVER;
                    return false;
                }
                if (!ValidateEncoding(msg, out errCode))
                {
                    return false;
                }

                switch (msg.UiMsg.ProtocoleType)
                {
                    case (SubProtocol.UNDEFINED):

                        // UNDEFINED is the only sub-protocol encoded by two drivers in turn, first
                        // the bloc driver and then the LacbusPc driver.
                        if (!m_LacbusPcBlocDrv.Encode(msg, out errCode))
                        {
                            return false;
                        }

                        if (!m_LacbusPcDrv.Encode(msg, out errCode))
                        {
                            return false;
                        }
                        break;

                    case SubProtocol.LACBUSR:
                        if (!m_LacbusRtuUiCDrv.Encode(msg, out errCode))
                        {
                            return false;
                        }
                        break;

                    case (SubProtocol.SMSTEXT):
                        if (!m_SMSTextDrv.Encode(msg, out errCode))
                        {
                            return false;
                        }
                        break;

                    case SubProtocol.SOFBUSPL:
                        if (!m_SofbusPlUiCDrv.Encode(msg, out errCode))
                        {
                            return false;
                        }
                        break;

                    // SMS messages pass ValidateEncoding but have no case here, so they end with
                    // ERRIDUNSUPPORTEDPROTOCOL_DEFAULT.
                    default:
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                        return false;
                }

                // EncodeLacbusPCHeader returns null on failure; the next line then throws, and the
                // catch turns that into ERRIDUNSUPPORTEDPROTOCOL_DEFAULT.
                BitStream header = EncodeLacbusPCHeader(msg);

                // The constant's value, 31, is used as the byte offset of the UI length, the same
                // offset AddLacBusPcMsgHeader uses: a 120-byte UI stream stores 120 there and
                // gives a 153-byte message. The ushort cast keeps only the low 16 bits of larger
                // lengths.
                header.WriteUInt16(ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU, (ushort)msg.UiMsg.Stream.Length);

                msg.Stream = (header + new BitStream(msg.UiMsg.Stream)).ToArray();
                errCode = SUCCESS;
                return true;
            }
            catch (Exception ex)
            {
                string ss = string.Format(CultureInfo.InvariantCulture, "Error encoding the LacbusPC message: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                return false;
            }
        }

        /// <summary>
        /// Decode the configuration send by a PLi
        /// </summary>
        /// <param name="ConfigurationTod">The TOD that has to be created</param>
        /// <param name="errCode">The error return</param>
        /// <returns>true if the decoding succeed, false in case of error occured and the errCode parameter gives the error code</returns>
        public bool DecodeConfiguration(ReceivedConfigurationTOD ConfigurationTod, out Int32 errCode)
        {
            // Decodes a received configuration in three steps: wrap the binary stream in a
            // message, take the configuration date from the data file name (or use the current
            // time when no path is given), then decode and copy the results into the transfer
            // object.
            errCode = SUCCESS;
            Boolean success = true;

            LacbusPcMsg lacbuspc = null;

            lacbuspc = BuildConfigurationLacbusPcMsg(ConfigurationTod);

            DateTime date = DateTime.Now;

            if (!string.IsNullOrEmpty(ConfigurationTod.DataFileFullPath))
            {
                string _file_name = new FileInfo(ConfigurationTod.DataFileFullPath).Name;

                const string FILE_DATE_FORMAT = "yyyy_MM_dd_HH_mm_ss";

                // The first 19 characters of the file name must match yyyy_MM_dd_HH_mm_ss. A
                // shorter name makes Substring throw ArgumentOutOfRangeException, which this
                // method does not catch, while a badly formatted one is caught below as
                // FormatException.
                _file_name = _file_name.Substring(0, FILE_DATE_FORMAT.Length);

                try
                {
                    date = DateTime.ParseExact(_file_name, FILE_DATE_FORMAT, CultureInfo.InvariantCulture);
                }
                catch (FormatException fe)
                {
                    LogHandler.Write(ERRIDEXCEPTIONFORMATCFG, IDFRAMEWORKCOMMPROTOCOL, "Decoding the date of the configuration: Exception " + fe.Message, "DebugFile", Logger.SeverityLevel.Warning);

                    errCode = ERRIDEXCEPTIONFORMATCFG;
                    success = false;
                }
            }

            if (success)
            {
                // &= evaluates its right side even when success is already false, so
                // ConvertConfigurationData runs after a failed decode; errCode comes only from the
                // decode call.
                success &= DecodeConfiguration(lacbuspc, date, out errCode);

                success &= ConvertConfigurationData(ConfigurationTod, lacbuspc);
            }

            return success;
        }
        /// <summary>
        /// Create a BitStream containing the LacbusPcMsg's header
        /// </summary>
        /// <param name="msg">The message to convert in BitStream</param>
        /// <returns>The LacbusPCMsgHeader BitStream</returns>
        public static BitStream EncodeLacbusPCHeader(LacbusPcMsg msg)
        {
            // Writes a 33-byte header: byte 0 = 33, byte 1 = 1, byte 2 = sub-protocol, byte 3 =
            // UiType, a 16-bit station number at byte 4 (401 for Ethernet requests) and the phone
            // number string from byte 6. Encode adds the UI length at byte 31; any exception gives
            // null.
            try
            {
                BitStream LacbusPCMsgHeader = new BitStream(LACBUSPCMSGHEADERLENGTH);

                LacbusPCMsgHeader.WriteByte(0, LACBUSPCMSGHEADERLENGTH);
                LacbusPCMsgHeader.WriteByte(1, 1);
                LacbusPCMsgHeader.WriteByte(2, (byte)msg.UiMsg.ProtocoleType);
                LacbusPCMsgHeader.WriteByte(3, (byte)(msg.UiMsg.UiType));
                LacbusPCMsgHeader.WriteUInt16(4, (UInt16)msg.UiMsg.StationSiteNumber);
                LacbusPCMsgHeader.WriteString(6, msg.UiMsg.PhoneNumber);
                return LacbusPCMsgHeader;
            }
            catch (Exception ex)
            {
                string ss = string.Format(CultureInfo.InvariantCulture, "Error encoding LacbusPcHeader: {0}", ex);
                LogHandler.Write(SUCCESS, SUCCESS, ss, "DebugFile", Logger.SeverityLevel.Warning);
                return null;
            }
        }
        /// <summary>
        /// Create the Bitstream containing the LacbusPcBloc header
        /// </summary>
        /// <param name="body">The body of the message inside the LacbusPc header</param>
        /// <param name="blocType">The type of bloc represented by the body of the message</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The bitstream containing the Header</returns>
        public static BitStream EncodeBlocHeader(BitStream body, byte blocType, Int32 errCode)
        {
            // Three bytes: the bloc type, then the body length in bytes as a 16-bit value at
            // offset 1, so a 10-byte body gives type followed by 10. errCode is not an output; it
            // only labels the CommProtocolDriverException thrown on failure, whose message shows
            // the bloc type as a character.
            try
            {
                const int BLOC_TYPE_OFFSET = 0;
                const int DATA_LENGTH_OFFSET = 1;

                BitStream BlocHeader = new BitStream();

                BlocHeader.WriteByte(BLOC_TYPE_OFFSET, blocType);
                BlocHeader.WriteUInt16(DATA_LENGTH_OFFSET, (ushort)(body.Length / 8));
                return BlocHeader;
            }
            catch (Exception ex)
            {
                throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Erreur lors de la construction de l'en-tete d'un bloc {0}", (char)blocType), errCode, ex);
            }
        }
        /// <summary>
        /// Create the Bitstream containing the LacbusPcBloc header of SofbusPl
        /// </summary>
        /// <param name="body">The body of the message inside the LacbusPc header</param>
        /// <param name="blocType">The type of bloc represented by the body of the message</param>
        /// <param name="errCode">The error return</param>
        /// <returns>The bitstream containing the Header</returns>
        public static BitStream EncodeBlocHeaderSofbusPL(BitStream body, byte blocType, Int32 errCode)
        {
            // Same layout and failure handling as EncodeBlocHeader.
            try
            {
                const int BLOC_TYPE_OFFSET = 0;
                const int DATA_LENGTH_OFFSET = 1;

                BitStream BlocHeader = new BitStream();

                BlocHeader.WriteByte(BLOC_TYPE_OFFSET, blocType);
                BlocHeader.WriteUInt16(DATA_LENGTH_OFFSET, (ushort)(body.Length / 8));


                return BlocHeader;
            }
            catch (Exception ex)
            {
                throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Erreur lors de la construction de l'en-tete d'un bloc {0}", (char)blocType), errCode, ex);
            }
        }
        /// <summary>
        /// Create a bitstream containing a bloc's body
        /// </summary>
        /// <param name="errCode">The error return</param>
        /// <param name="blocType">The type of the bloc</param>
        /// <param name="action">The informations to put in the bitstream</param>
        /// <returns>The bitstream created</returns>
        public static BitStream EncodeBlocBody(Int32 errCode, Byte blocType, Action<BitStream> action)
        {
            // Runs the caller's writer on a new empty stream. A CommProtocolDriverException from
            // the writer passes through unchanged; any other exception is wrapped with errCode and
            // the bloc type.
            try
            {
                BitStream body = new BitStream();
                action(body);
                return body;
            }
            catch (CommProtocolDriverException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Erreur lors de la construction du corps d'un bloc {0}", (char)blocType), errCode, ex);
            }
        }
        /// <summary>
        /// Convert the year in two digits format to four digits format.
        /// 95 to 1995, 05 to 2005, etc.
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public static int NormalizeYear(int year)
        {
            // Pivot at 94: values 0 to 93 map to 2000 to 2093 and 94 upward map to 1994 upward.
            // There is no range check, so 150 gives 2050.
            if (year < 94)
            {
                return 2000 + year;
            }
            return 1900 + year;
        }

        /// <summary>
        /// Validate the encoding parameter according to the protocole
        /// </summary>
        /// <param name="msg">The message to validate</param>
        /// <param name="errCode">The error code</param>
        /// <returns>true if the encoding param are correct</returns>
        private static Boolean ValidateEncoding(LacbusPcMsg msg, out Int32 errCode)
        {
            // Allowed UiTypes per sub-protocol: UNDEFINED takes 80, 71 or 65; LACBUSR and SOFBUSPL
            // take 67; SMS and SMSTEXT take 83 or 84. Anything else, including an unknown
            // sub-protocol, fails with the matching error code.
            switch (msg.UiMsg.ProtocoleType)
            {
                case (SubProtocol.UNDEFINED):
                    if (msg.UiMsg.UiType != 80
                        && msg.UiMsg.UiType != 71
                        && msg.UiMsg.UiType != 65)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSPC;
                        return false;
                    }
                    break;

                case SubProtocol.LACBUSR:
                    if (msg.UiMsg.UiType != 67)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU;
                        return false;
                    }
                    break;

                case (SubProtocol.SOFBUSPL):
                    if (msg.UiMsg.UiType != 67)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL;
                        return false;
                    }
                    break;

                case (SubProtocol.SMS):
                    if (msg.UiMsg.UiType != 83
                        && msg.UiMsg.UiType != 84)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_SMS;
                        return false;
                    }
                    break;

                case (SubProtocol.SMSTEXT):
                    if (msg.UiMsg.UiType != 83
                        && msg.UiMsg.UiType != 84)
                    {
                        errCode = ERRIDUNSUPPORTEDPROTOCOL_SMSTEXT;
                        return false;
                    }
                    break;

                default:
                    errCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                    return false;
            }
            errCode = SUCCESS;
            return true;
        }

        /// <summary>
        /// Validate the decoding parameter according to the protocole
        /// </summary>
        /// <param name="msg">The message to validate</param>
        /// <param name="ErrCode">The error code</param>
        /// <returns>true if the decoding param are correct</returns>
        private static Boolean ValidateDecoding(LacbusPcMsg msg, out Int32 ErrCode)
        {
            // Reads sub-protocol byte 2 and message type byte 3 from the first 33 bytes; a shorter
            // stream cannot supply them.
            BitStream LacbusMsg = new BitStream(msg.Stream);

            BitStream lacbusPCHead = new BitStream(33);

            lacbusPCHead.WriteBytes(0, LacbusMsg.ReadBytes(0, LACBUSPCMSGHEADERLENGTH));

            SubProtocol protoc = (SubProtocol)lacbusPCHead.ReadByte(2);
            LacbusPcMessage.LacbusPCMessageType type = (LacbusPcMessage.LacbusPCMessageType)lacbusPCHead.ReadByte(3);

            // UNDEFINED needs SYSTEM; LACBUSR and SOFBUSPL need UI or MEASURE; SMS and SMSTEXT
            // need SMSREAD or SMSWRITE.
            switch (protoc)
            {
                case (SubProtocol.UNDEFINED):
                    if (type != LacbusPcMessage.LacbusPCMessageType.SYSTEM)
                    {
                        ErrCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSPC;
                        return false;
                    }
                    break;

                case SubProtocol.LACBUSR:
                    if (type != LacbusPcMessage.LacbusPCMessageType.UI
                        && type != LacbusPcMessage.LacbusPCMessageType.MEASURE)
                    {
                        ErrCode = ERRIDUNSUPPORTEDPROTOCOL_LACBUSRTU;
                        return false;
                    }
                    break;

                case (SubProtocol.SMS):
                    if (type != LacbusPcMessage.LacbusPCMessageType.SMSREAD
                        && type != LacbusPcMessage.LacbusPCMessageType.SMSWRITE)
                    {
                        ErrCode = ERRIDUNSUPPORTEDPROTOCOL_SMS;
                        return false;
                    }
                    break;

                case (SubProtocol.SMSTEXT):
                    if (type != LacbusPcMessage.LacbusPCMessageType.SMSREAD
                        && type != LacbusPcMessage.LacbusPCMessageType.SMSWRITE)
                    {
                        ErrCode = ERRIDUNSUPPORTEDPROTOCOL_SMSTEXT;
                        return false;
                    }
                    break;

                case (SubProtocol.SOFBUSPL):
                    if (type != LacbusPcMessage.LacbusPCMessageType.UI
                        && type != LacbusPcMessage.LacbusPCMessageType.MEASURE)
                    {
                        ErrCode = ERRIDUNSUPPORTEDPROTOCOL_SOFBUSPL;
                        return false;
                    }
                    break;

                default:
                    // After this branch the method still reaches the final SUCCESS assignment, so
                    // unlisted sub-protocols pass here and are judged by the caller.
                    ErrCode = ERRIDUNSUPPORTEDPROTOCOL_DEFAULT;
                    break;
            }
            ErrCode = SUCCESS;
            return true;
        }

        /// <summary>
        /// Creata a new LacbusPcMsg in the container
        /// </summary>
        private void CreateLacbusPcMsg()
        {
            // Appends a message to the container, makes it the target of AddData and resets
            // MsgSize to the two header sizes, 41 for LACBUSR or SOFBUSPL and 33 for UNDEFINED.
            LacbusPcMsg newLacbusPcMsg = new LacbusPcMsg();

            m_SendingLacbusPcMsg.Add(newLacbusPcMsg);

            m_CurrentSendingMsg = newLacbusPcMsg;

            MsgSize = ProtocolHeaderSize + LacbusPCHeaderSize;

        }

        /// <summary>
        /// Extract the Consigne Bloc from a Collextion of Bloc
        /// </summary>
        /// <param name="Blocs">The collection in which to extract the Consigne Bloc</param>
        /// <returns> The Bloc, null if not found</returns>
        private BlocConsigneMsg GetConsigneBloc(Collection<BlocDataMsg> Blocs)
        {
            // Returns the first bloc in list order that is a BlocConsigneMsg (the is test also
            // matches subclasses), or null when the list has none.
            BlocConsigneMsg Bloc = null;

            foreach (BlocDataMsg msg in Blocs)
            {
                if (msg is BlocConsigneMsg)
                {
                    Bloc = (BlocConsigneMsg)msg;
                    break;
                }
            }

            return Bloc;
        }

        /// <summary>
        /// Extract the WP Bloc from a Collextion of Bloc
        /// </summary>
        /// <param name="Blocs">The collection in which to extract the WP Bloc</param>
        /// <returns> The Bloc, null if not found</returns>
        private BlocWPMsg GetWPBloc(Collection<BlocDataMsg> Blocs)
        {
            // Returns the first BlocWPMsg in list order, or null when none is present.
            BlocWPMsg Bloc = null;

            foreach (BlocDataMsg msg in Blocs)
            {
                if (msg is BlocWPMsg)
                {
                    Bloc = (BlocWPMsg)msg;
                    break;
                }
            }

            return Bloc;
        }

        /// <summary>
        /// Extract the AP Bloc from a Collextion of Bloc
        /// </summary>
        /// <param name="Blocs">The collection in which to extract the AP Bloc</param>
        /// <returns> The Bloc, null if not found</returns>
        private BlocAPMsg GetAPBloc(Collection<BlocDataMsg> Blocs)
        {
            // Returns the first BlocAPMsg in list order, or null when none is present.
            BlocAPMsg Bloc = null;

            foreach (BlocDataMsg msg in Blocs)
            {
                if (msg is BlocAPMsg)
                {
                    Bloc = (BlocAPMsg)msg;
                    break;
                }
            }

            return Bloc;
        }

        /// <summary>
        /// Convert a phone number to a format recognized by the protocole
        /// </summary>
        /// <param name="OriginalNumber">The number to format</param>
        /// <returns>A string of 25 chacracters representing the phone number</returns>
        private string PhoneNumberFormat(string OriginalNumber)
        {
            // Left-aligns the number in 25 characters padded with spaces, so "12345" gains 20
            // trailing spaces. A null input or one longer than 25 characters throws.
            char[] Formated = new char[25];
            for (int ii = 0; ii < 25; ii++)
            {
                Formated[ii] = ' ';
            }

            for (int ii = 0; ii < OriginalNumber.Length; ii++)
            {
                Formated[ii] = OriginalNumber[ii];
            }

            return new string(Formated, 0, 25);
        }

        /// <summary>
        /// Decode the configuration part of a message
        /// </summary>
        /// <param name="msg">The message to decode</param>
        /// <param name="date">The date of the configuration use to determine the product's revision</param>
        /// <param name="errCode">The error return</param>
        /// <returns>true if the decoding succeed, false in case of error occured and the errCode parameter gives the error code</returns>
        private Boolean DecodeConfiguration(LacbusPcMsg msg, DateTime date, out Int32 errCode)
        {
            // A null message returns false with errCode SUCCESS. Only LACBUSR and SMS messages are
            // decoded in full; any other sub-protocol returns false with the errCode left by the
            // header decode.
            errCode = SUCCESS;
            Boolean success = false;
            if (msg == null)
            {
                return false;
            }

            if (!ValidateDecoding(msg, out errCode))
            {
                return false;
            }


            // Building a Bitstream from the byte array
            BitStream LacbusMsg = new BitStream(msg.Stream);

            BitStream LacbusPcMsgHeader = new BitStream(33); // 33 pour prendre en compte l'en tête de 33 bytes du LacBus PC

            BitStream body = new BitStream(msg.Stream.Length - LACBUSPCMSGHEADERLENGTH);

            LacbusPcMsgHeader.WriteBytes(0, LacbusMsg.ReadBytes(0, LACBUSPCMSGHEADERLENGTH));
            body.WriteBytes(0, LacbusMsg.ReadBytes(LACBUSPCMSGHEADERLENGTH, (int)(body.Length / 8)));

            if (!m_LacbusPcDrv.Decode(msg, out errCode))
            {
                return false;
            }

            if (msg.UiMsg.ProtocoleType == SubProtocol.LACBUSR)
            {
                // Only the LACBUSR decoder receives the configuration date.
                success = m_LacbusRtuUiPDrv.FullDecode(msg, date, out errCode);
            }
            else if (msg.UiMsg.ProtocoleType == SubProtocol.SMS)
            {
                success = m_SMSUiConfigDrv.FullDecode(msg, out errCode);
            }

            return success;
        }

        /// <summary>
        /// Creates the Lacbus pc message from the configuration.
        /// </summary>
        /// <param name="ConfigurationTod">The TOD containing the configuration</param>
        /// <returns></returns>
        private LacbusPcMsg BuildConfigurationLacbusPcMsg(ReceivedConfigurationTOD ConfigurationTod)
        {
            // Wraps the received bytes without copying or checking them.
            LacbusPcMsg lacbuspc = new LacbusPcMsg(ConfigurationTod.Binarystream);

            return lacbuspc;
        }

        /// <summary>
        /// Converts the data given by the Message decoder into data that can be given to the csv converter
        /// </summary>
        /// <param name="ConfigurationTod">Used to return the converted data</param>
        /// <param name="msg">Holds the configuration to convert</param>
        /// <returns></returns>
        private Boolean ConvertConfigurationData(ReceivedConfigurationTOD ConfigurationTod, LacbusPcMsg msg)
        {
            // Copies station identity and every station and information entry into the transfer
            // object. Its lists are appended to and never cleared, so calling this twice
            // duplicates entries.
            if (ConfigurationTod == null || msg == null)
            {
                return false;
            }

            ConfigurationTod.StationSiteNumber = msg.UiMsg.StationSiteNumber;
            ConfigurationTod.StationSerialNumber = msg.UiMsg.SerialNumber;
            ConfigurationTod.StationAdress = msg.UiMsg.PLAddress;

            Collection<UiConfigurationStationMsg> Stations = msg.UiMsg.UiConfMsg.StationMsgs;
            Collection<UiConfigurationInformationMsg> Informations = msg.UiMsg.UiConfMsg.InformationMsgs;

            foreach (var Station in Stations)
            {
                // Overwritten on each pass, so the object keeps the UiCount and
                // CurrentConfigurationUi of the last station in the list.
                ConfigurationTod.UiCount = Station.UiCount;
                ConfigurationTod.CurrentConfigurationUi = Station.CurrentConfigurationUi;

                UiConfigurationStationMsgTOD Todstation = new UiConfigurationStationMsgTOD();

                Todstation.CurrentConfigurationUi = Station.CurrentConfigurationUi;
                Todstation.UiCount = Station.UiCount;
                Todstation.Date = Station.Date;
                Todstation.DerogationPeriodMaxCount = Station.DerogationPeriodeMaxCount;
                Todstation.InformationLabelSize = Station.InformationLabelSize;
                Todstation.Label = Station.Label;
                Todstation.LogicalInformationSuffixeSize = Station.LogicalInformationSuffixeSize;
                Todstation.NumericInformationUnitSize = Station.NumericInformationUnitSize;
                Todstation.SerialNumber = Station.SerialNumber;
                // Enum values are converted between the message and transfer types through
                // Enums<Enum>.Parse.
                Todstation.Protocol = Enums<Enum>.Parse<ProtocolTOD, StationProtocol>(Station.Protocol);
                Todstation.DeviceTypeTOD = Enums<Enum>.Parse<DeviceTypeTOD, DeviceType>(Station.DeviceType);
                Todstation.StationLabelSize = Station.StationLabelSize;
                Todstation.Text = Station.Text;

                ConfigurationTod.UiConfigurationStationMsgList.Add(Todstation);
            }

            foreach (var Information in Informations)
            {
                UiConfigurationInformationMsgTOD InformationTOD = new UiConfigurationInformationMsgTOD();
                InformationTOD.CurrentConfigurationUi = Information.CurrentConfigurationUi;
                InformationTOD.Date = Information.Date;
                InformationTOD.IsInput = Information.IsInput;
                InformationTOD.IsLogical = Information.IsLogical;
                InformationTOD.IsNumerical = Information.IsNumerical;
                InformationTOD.IsOutput = Information.IsOutput;
                InformationTOD.IsPCModify = Information.IsPCModify;
                InformationTOD.IsRtuArchivingByPL = Information.IsRtuArchivingByPL;
                InformationTOD.IsSMSArchivingByPC = Information.IsSMSArchivingByPC;
                InformationTOD.Label = Information.Label;
                InformationTOD.LogicalSuffixStateOne = Information.LogicalSuffixeStateOne;
                InformationTOD.LogicalSuffixStateZero = Information.LogicalSuffixeStateZero;
                InformationTOD.Number = Information.Number;
                InformationTOD.RtuExploitationParameter = Information.RtuExploitationParameter;
                InformationTOD.RtuMaxOutputNumericalValue = Information.RtuMaxOutputNumericalValue;
                InformationTOD.RtuMinOutputNumericalValue = Information.RtuMinOutputNumericalValue;
                InformationTOD.SMSConversionMax = Information.SMSConversionMax;
                InformationTOD.SMSConversionReelMax = Information.SMSConversionReelMax;
                InformationTOD.SMSConversionRealCoef = Information.SMSConversionRealCoef;
                InformationTOD.SMSInformationRef = Information.SMSInformationRef;
                InformationTOD.SMSTypeConversion = Information.SMSTypeConversion;
                InformationTOD.NumericUnit = Information.NumericUnit;
                InformationTOD.TransmissionType = Enums<Enum>.Parse<TransmissionTypeTOD, TransmissionTypeMsg>(Information.TransmissionType);

                ConfigurationTod.UiConfigurationInformationMsgList.Add(InformationTOD);
            }

            return true;
        }

        /// <summary>
        /// Converts the values in the TransmissionTypeTOD enumeration to TransmissionType values
        /// </summary>
        /// <param name="InformationMsgType"></param>
        /// <returns></returns>
        private TransmissionTypeMsg MappInformationTypetoTOD(TransmissionTypeTOD InformationMsgType)
        {
            // Maps each listed TransmissionTypeTOD to its message counterpart; any value not
            // listed falls through to UNKNOWN.
            TransmissionTypeMsg InfoMsgType = TransmissionTypeMsg.UNKNOWN;

            switch (InformationMsgType)
            {
                case (TransmissionTypeTOD.Alarm_Maintenance):
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE;
                    break;
                case TransmissionTypeTOD.Alarm_With_High_Urgency:
                    InfoMsgType = TransmissionTypeMsg.URGENT_ALARM;
                    break;
                case TransmissionTypeTOD.Alarm_With_Medium_Urgency:
                    InfoMsgType = TransmissionTypeMsg.MEDIUM_URGENCY_ALARM;
                    break;
                case TransmissionTypeTOD.Alarm_With_Low_Urgency:
                    InfoMsgType = TransmissionTypeMsg.LOWER_URGENCY_ALARM;
                    break;
                case TransmissionTypeTOD.Alarm_With_Ordinary_Urgency:
                    InfoMsgType = TransmissionTypeMsg.ORDINARY_URGENCY_ALARM;
                    break;
                case TransmissionTypeTOD.ALARM_WITH_LOGIC_CONFIRMATION:
                    InfoMsgType = TransmissionTypeMsg.ALARM_WITH_LOGIC_CONFIRMATION;
                    break;
                case TransmissionTypeTOD.ALARM_WITH_CONFIRMATION_BY_CONSIGN:
                    InfoMsgType = TransmissionTypeMsg.ALARM_CONFIRMATION_BY_CONSIGN;
                    break;
                case TransmissionTypeTOD.ALARM_WITH_LOGIC_CONFIRMATION_AND_STATUS:
                    InfoMsgType = TransmissionTypeMsg.ALARM_WITH_LOGIC_CONFIRMATION_AND_STATUS;
                    break;
                case TransmissionTypeTOD.ALARM_WITH_EVENT_MEMORY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_WITH_EVENT_MEMORY;
                    break;
                case TransmissionTypeTOD.ALARM_MAINTENANCE_WITH_VERY_HIGH_URGENCY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE_WITH_VERY_HIGH_URGENCY;
                    break;
                case TransmissionTypeTOD.ALARM_MAINTENANCE_WITH_HIGH_URGENCY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE_WITH_HIGH_URGENCY;
                    break;
                case TransmissionTypeTOD.ALARM_MAINTENANCE_WITH_MEDIUM_URGENCY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE_WITH_MEDIUM_URGENCY;
                    break;
                case TransmissionTypeTOD.ALARM_MAINTENANCE_WITH_LOW_URGENCY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE_WITH_LOW_URGENCY;
                    break;
                case TransmissionTypeTOD.ALARM_MAINTENANCE_WITH_ORDINARY_URGENCY:
                    InfoMsgType = TransmissionTypeMsg.ALARM_MAINTENANCE_WITH_ORDINARY_URGENCY;
                    break;
                case TransmissionTypeTOD.PARAMETERSTATE:
                    InfoMsgType = TransmissionTypeMsg.PARAMETERSTATE;
                    break;
                case TransmissionTypeTOD.ALARMSTATE:
                    InfoMsgType = TransmissionTypeMsg.ALARMSTATE;
                    break;
                case TransmissionTypeTOD.STAND_BY_EXPLORATION_BATTERY_VOLTAGE:
                    InfoMsgType = TransmissionTypeMsg.STAND_BY_EXPLORATION_BATTERY_VOLTAGE;
                    break;
                case TransmissionTypeTOD.COMMUNICATION_CONFIGURATION:
                    InfoMsgType = TransmissionTypeMsg.COMMUNICATION_CONFIGURATION;
                    break;
                case TransmissionTypeTOD.PLI_DAILY_HISTORICAL_TABLE:
                    InfoMsgType = TransmissionTypeMsg.PLI_DAILY_HISTORICAL_TABLE;
                    break;
            }

            return InfoMsgType;
        }

        /// <summary>
        /// Converts the DataTypeTOD values to DataType values
        /// </summary>
        /// <param name="DataMsgType"></param>
        /// <returns></returns>
        private DataType MappInformationTypetoTOD(DataTypeTOD DataMsgType)
        {
            // Maps ANALOG to MEASURE and the other three listed values by name; any unlisted value
            // returns default(DataType), the member whose numeric value is zero.
            DataType DatInfo = default(DataType);

            switch (DataMsgType)
            {
                case DataTypeTOD.NOT_DEFINED:
                    DatInfo = DataType.UNDEFINED;
                    break;
                case DataTypeTOD.ALARM:
                    DatInfo = DataType.ALARM;
                    break;
                case DataTypeTOD.DIGITAL:
                    DatInfo = DataType.DIGITAL;
                    break;
                case DataTypeTOD.ANALOG:
                    DatInfo = DataType.MEASURE;
                    break;
            }

            return DatInfo;
        }
    }
}
