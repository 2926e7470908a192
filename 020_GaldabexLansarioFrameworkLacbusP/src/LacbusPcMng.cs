using System;
using System.Globalization;
using System.Threading;
using Galdabex.Lansario.Framework.BeepProtocol;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.LacbusPcManager 
{
    /// <summary>
    /// This class is a specialization for the LacbusPC dedicated to the supervisor
    /// </summary>
    public class LacbusPcMng
    {
        // Plage des identifiants des composants du Framework BEEP
        // - mettre les valeurs 20480 -  24575 (0x5000 - 0x5FFF) dans le fichier XML
        #region Identifiant des erreurs

        // Id du framework LacbusPc dédié au superviseur
        // - mettre la valeur 0x5001
        private const int IDFRAMEWORKLACBUSPCMANAGER            = 0x5001;

        // Paramètres de connexion incorrects
        private const int ERR_INVALID_CNX_PARAMS                = 0x0F01;

        // Erreur fonctionnement BEEP
        private const int ERR_BEEP_ERR                          = 0x0F02;

        // Erreur à l'ouverture de connexion
        private const int ERR_BEEP_OPEN_ERR                     = 0x0F03;

        // Timeout de présentation des profils
        private const int ERR_PROFILE_PRESENTATION_TIMEOUT      = 0x0F04;

        // Timeout de création du canal IDENTPC
        private const int ERR_CHANNEL_PRESENTATION_TIMEOUT      = 0x0F05;

        // Erreur à la fermeture du canal IDENTPC
        private const int ERR_CHANNEL_TUNING_CLOSE              = 0x0F06;

        // Erreur à la fermeture de la connexion
        private const int ERR_CHANNEL_TCPIP_CLOSE               = 0x0F07;

        // Timeout d'ouverture du canal de communication
        private const int ERR_COMMUNICATION_CHANNEL_OPEN_TIMEOUT= 0x0F08;

        // Timeout de fermeture du canal de communication
        private const int ERR_COMMUNICATION_CHANNEL_CLOSE_TIMEOUT= 0x0F09;

        // Erreur lors de la  création d'un Wait Reply pour la réception d'une message
        private const int ERR_WAITREPLY_CREATION                = 0x0F0A;

        // Erreur lors de l'envoi sur le canal PC2FR
        private const int ERR_SENDMSG_CHANNEL                   = 0x0F0B;

        // Timeout d'envoi d'un message sur le canal LacbusPC
        private const int ERR_SENDMSG_TIMEOUT                   = 0x0F0C;

        // Erreur lors de l'envoi sur le canal PC2FR
        private const int ERR_BEEP_SEND_ERR                     = 0x0F0D;

        // Erreur en cnx
        private const int ERR_CNX_ERR                           = 0x0F0E;
        #endregion


        #region LacbusPC Error

        /// <summary>
        /// Exact reply payload that SendingThreatment treats as a successful send. Any other
        /// payload, even with different spacing, is reported as ERR_BEEP_SEND_ERR.
        /// </summary>
        private const string LACBUS_PC_ERROR_432                    = @"<ok />";

        #endregion


        #region Profiles

        /// <summary>
        /// Dedicated to the identpc
        /// </summary>
        private const string PROFILE_SUPERVISEUR_ID             = @"http://vendor.example/Lacbus-PC/IDENTPC";

        /// <summary>
        /// Supervisor to winbox
        /// </summary>
        private const string PROFILE_SUPERVISEUR_TO_WINBOX      = @"http://vendor.example/Lacbus-PC/PC2FR";

        /// <summary>
        /// Winbox to supervisor
        /// </summary>
        private const string PROFILE_WINBOX_TO_SUPERVISEUR      = @"http://vendor.example/Lacbus-PC/FR2PC";

        #endregion
        

        /// <summary>
        /// protocol connection timeout
        /// in microseconds: 1000000 = 1s
        /// </summary>
        private const long PROTOCOL_CONNECTION_TIMEOUT          = 1000000;

        /// <summary>
        /// Timeout de présentation des profiles
        /// en millisecondes : 500000 = 500s
        /// </summary>
        private const int PROFILE_PRESENTATION_TIMEOUT          = 500000;

        /// <summary>
        /// Timeout de création du canal IDENTPC et PC2FR
        /// en millisecondes : 5000 = 5s
        /// nombre de boucles d'attentes
        /// </summary>
        private const int CHANNEL_CREATION_TIMEOUT              = 5000;

        /// <summary>
        /// Timeout d'envoi d'un message sur le canal LacbusPC
        /// en millisecondes : 1000 = 1s
        /// </summary>
        private const int CHANNEL_SEND_MSG_TIMEOUT              = 1000;

        /// <summary>
        /// CLOSING COMM CHANNEL
        /// in case of error
        /// Bip protocol library
        ///  0: No error
        ///	-1: Can't parse input arguments
        ///	-2: Can't init module
        ///	-3：Can't  open connection
        ///	-4：Can't create channel in connection
        ///	-5：Can't close channel in connection
        ///	-6：Can't send message in channel
        ///	-7：Can't receive message in channel
        /// </summary>
        private const string CLOSECANALCOMMERRORMESSAGE         = "Closing communication channel: Failure (Error{0})";

        /// <summary>
        /// OPENING COMM CHANNEL
        /// in case of error
        /// Bip protocol library
        ///  0: No error
        ///	-1: Can't parse input arguments
        ///	-2: Can't init module
        ///	-3：Can't  open connection
        ///	-4：Can't create channel in connection
        ///	-5：Can't close channel in connection
        ///	-6：Can't send message in channel
        ///	-7：Can't receive message in channel
        /// </summary>
        private const string OPENCANALCOMMERRORMESSAGE          = "Opening communication channel PC2FR : Failure (Error{0})";

        /// <summary>
        /// CONNECTION
        /// in case of error
        /// Bip protocol library
        ///  0: No error
        ///	-1: Can't parse input arguments
        ///	-2: Can't init module
        ///	-3：Can't  open connection
        ///	-4：Can't create channel in connection
        ///	-5：Can't close channel in connection
        ///	-6：Can't send message in channel
        ///	-7：Can't receive message in channel
        /// </summary>
        private const string CONNECTIONERRORMESSAGE             = "Connection : Failure (Error{0})";

        /// <summary>
        /// SENDING THREATMENT
        /// in case of error
        /// Bip protocol library
        ///  0: No error
        ///	-1: Can't parse input arguments
        ///	-2: Can't init module
        ///	-3：Can't  open connection
        ///	-4：Can't create channel in connection
        ///	-5：Can't close channel in connection
        ///	-6：Can't send message in channel
        ///	-7：Can't receive message in channel
        /// </summary>
        private const string SENDTHREATMENTERRORMESSAGE        = "Channel PC2FR sending Msg : Failure (Error{0})";

        /// <summary>
        /// DELAY AVANT ENVOI D'UNE DEMANDE KEEP ALIVE APRES NON ACTIVITE
        /// en millisecondes : 15000 = 15s
        /// </summary>
        private const int DELAY_MAX_NOACTIVITY                  = 15000; 

        /// <summary>
        /// DELAY APRES ECHEC ENVOI DEMANDE KEEP ALIVE
        /// Avant d'envoyer une nouvelle demande keep alive
        /// en millisecondes : 5000 = 5s
        /// </summary>
        private const int DELAY_RETRY_KEEPALIVE                 = 5000;

        /// <summary>
        /// Nombre de tentative de keep alive en echec pour considérer la connexion comme déconnectée
        /// </summary>
        private const int KEEPALIVE_RETRY_COUNT                  = 3;


        /// <summary>
        /// Queue of message to send
        /// </summary>
        private QueueThreadSafe<LacbusPcMsg> m_SendingData;

        /// <summary>
        /// When TRUE, the sendings are asynchron
        /// </summary>
        private bool m_AsyncSendingMode;

        /// <summary>
        /// When TRUE, the stop of process was asked
        /// </summary>
        private bool m_StopDmd;

        /// <summary>
        /// When TRUE, the processsus is running
        /// </summary>
        private volatile bool m_IsRunnig;

        /// <summary>
        /// When TRUE, the thread is running
        /// </summary>
        private volatile bool m_IsSendingRunnig;

        /// <summary>
        /// When TRUE, the connection is established
        /// </summary>
        private bool m_CnxEstablished;

        /// <summary>
        /// The worker thread
        /// Traitement principale de la tache, gère la connexion, la déconnexion et la coupure de connexion
        /// </summary>
        private Thread m_LacbusPcManagerTh;

        /// <summary>
        /// The sending worker thread
        /// </summary>
        private Thread m_LacbusPcManagerSendingTh;

        /// <summary>
        /// The Bip protocol
        /// </summary>
        private BpProtocol m_BeepProtocol;

        /// <summary>
        /// Pointer of lacbuspc connexion datas
        /// </summary>
        private ConnexionParameters m_CnxParam;

        /// <summary>
        /// true when a request of connexion is ready to execute
        /// </summary>
        private bool m_IsOpenCnxDmd;

        /// <summary>
        /// true when a request of disconnection is ready to execute
        /// </summary>
        private bool m_IsCloseCnxDmd;

        /// <summary>
        /// Last date of communication
        /// </summary>
        private DateTime m_LastCommunicationDate;

        /// <summary>
        /// Recevoir les evenements relatif au changement d'état de connexion
        /// </summary>
        public event EventHandler<GenericEventArgs<ConnexionEventArgs>> CnxEstablishEventHandler;

        /// <summary>
        /// Evenement indiquant que un message est arrivé
        /// </summary>
        [CLSCompliant(false)]
        public event EventHandler<GenericEventArgs<LacbusPcMsg>> RaiseRvcMsgEvent;

        /// <summary>
        /// deletage of the receiption of frame
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrameReceived(object sender, EventArgs e)
        {                
            // The protocol raises this handler with a plain EventArgs, so the cast assumes it
            // always carries a GenericEventArgs<MessageReceived>. Any other argument type throws
            // an InvalidCastException on the protocol's thread.
            MessageReceived frame = (MessageReceived)((GenericEventArgs<MessageReceived>)e).Data;
            if (frame != null)
            {
                // create la frame lacbuspc
                LacbusPcMsg revd = new LacbusPcMsg(frame.MessageContent);

                // diffusée le message
                if (this.RaiseRvcMsgEvent != null)
                {
                    // Subscribers run synchronously on the thread that raised FrameReceived. A
                    // slow handler therefore delays m_LastCommunicationDate being refreshed below.
                    RaiseRvcMsgEvent(this, new GenericEventArgs<LacbusPcMsg>(revd));
                }

                // stock the last date of communication
                m_LastCommunicationDate = DateTime.Now;
            }

            // Only a non-null frame refreshes the activity date. Incoming traffic postpones the
            // keep-alive check in DoWork in the same way a successful send does.
            return;
        }

        #region Properties
        public bool AsyncSendingMode
        {
            get { return m_AsyncSendingMode; }
            set { m_AsyncSendingMode = value; }
        }

        private bool IsStopDmd
        {
            get { return m_StopDmd; }
        }

        public bool IsRunning
        {
            get 
            {
                // In synchronous mode no sending thread exists, so only the worker thread's flag
                // counts. In asynchronous mode both threads must be running.
                if (!AsyncSendingMode)
                {
                    return m_IsRunnig;
                }
                else
                {
                    return m_IsRunnig && m_IsSendingRunnig;
                }
            }
        }

        public int SendingDataCount
        {
            get 
            {
                // Gives the number of messages queued but not yet taken by the sending thread. It
                // stays 0 in synchronous mode, because SendMsg never enqueues there.
                return m_SendingData.Count;
            }
        }

        public bool IsCnxEstablished
        {
            get { return m_CnxEstablished; }
        }

        private bool IsOpenCnxDmd
        {
            get { return m_IsOpenCnxDmd; }
        }

        private bool IsCloseCnxDmd
        {
            get { return m_IsCloseCnxDmd; }
        }

        private bool IsConnectionOk
        {
            get 
            {
                // m_CnxParam is dereferenced without a null check. This property must only be read
                // after OpenConnexion has stored parameters.
                return (m_CnxParam.IsValid && m_BeepProtocol.IsConnectionOk(m_CnxParam.CnxPtr));
            }
        }

        private bool IsCommunicationChannelOpen
        {
            get 
            {
                // The order matters. The zero-pointer test stops ChannelIsOpened from being asked
                // about a channel that was never created or was already reset by
                // CloseCommunicationChannel.
                return m_CnxParam.IsValid && m_CnxParam.CnxChannelPC2FR != IntPtr.Zero && m_BeepProtocol.ChannelIsOpened(m_CnxParam.CnxChannelPC2FR);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public LacbusPcMng()
        {
            // The queue exists from construction, so SendMsg in asynchronous mode can enqueue
            // before Initialize. Nothing is sent until the sending thread starts and a connection
            // is established.
            m_SendingData = new QueueThreadSafe<LacbusPcMsg>();
            m_AsyncSendingMode = true;
            // The class starts in the "stopped" state. Initialize clears this flag before starting
            // the worker thread; otherwise both loops would exit immediately.
            m_StopDmd = true;
        }

        #endregion

        private object IsRunningLock = new object();
        private object IsSendingRunnigLock = new object();
        private readonly object m_ChannelLock = new object();
        
        /// <summary>
        /// Initialization
        /// </summary>
        /// <returns></returns>
        public bool Initialize(bool asyncsending)
        {
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Initialization", @"DebugFile", SeverityLevel.Debug);

            // A second call does not start another worker. It can still change AsyncSendingMode
            // only if this is the first call, and it may start the sending thread if asynchronous
            // mode is now on.
            if (m_LacbusPcManagerTh == null)
            {
                AsyncSendingMode = asyncsending;
				
				// The flags are reset before the thread starts, so a request left over from an
				// earlier run is not executed by the new loop.
				m_StopDmd = false;
				m_IsOpenCnxDmd = false;
				m_IsCloseCnxDmd = false;
				
				lock(IsRunningLock)
				{
					m_IsRunnig = false;
					LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsRunning = " + m_IsRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
				}
                // The worker thread sets m_IsRunnig itself once it runs. IsRunning can still read
                // false briefly after Initialize returns.
                m_LacbusPcManagerTh = new Thread (new ThreadStart (DoWork));
                m_LacbusPcManagerTh.Name = @"LacbusPcManagerTh_DoWork";
                m_LacbusPcManagerTh.Start();
            }

            if (AsyncSendingMode)
            {
                // The sending thread is created once and never restarted here. If it has stopped
                // after an exception, IsRunning stays false in asynchronous mode.
                if (m_LacbusPcManagerSendingTh == null )
                {
                    m_LacbusPcManagerSendingTh = new Thread (new ThreadStart (SendingDoWork));
                    // This thread is unnamed, unlike the worker thread.
                    m_LacbusPcManagerSendingTh.Start ();
                }
            }

            // Beep l'init
            if( m_BeepProtocol == null )
            {
                // This instance only satisfies the null check in OpenWinboxConnexion. Each
                // connection attempt replaces it with a fresh BpProtocol and subscribes
                // FrameReceived again.
                m_BeepProtocol = new BpProtocol ();

                m_BeepProtocol.FrameReceivedEventHandler += new EventHandler (FrameReceived);
            }
            
            return true;
        }

        /// <summary>
        /// Stop
        /// </summary>
        /// <returns></returns>
        public bool StopDmd()
        {
            // This only raises a flag. Both loops notice it on their next pass, after the current
            // step (which may include a blocking connection attempt) finishes. Calling Initialize
            // again does not restart the threads while m_LacbusPcManagerTh is still set.
            m_StopDmd = true;

            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Stop request", @"DebugFile", SeverityLevel.Debug);
            return true;
        }

        /// <summary>
        /// Demander la connexion LacbusPC
        /// </summary>
        /// <returns></returns>
        public bool OpenConnexion (ConnexionParameters cnx, int pcnumber, out int err)
        {
            err = 0;

            // Rejected parameters leave the previous m_CnxParam and any pending request untouched.
            if (cnx.IsValid)
            {
                // The caller's object is kept and modified in place. The timeout, profiles and PC
                // number below overwrite whatever the caller set.
                m_CnxParam = cnx;
                // protocol connection timeout
                m_CnxParam.TimeOut = PROTOCOL_CONNECTION_TIMEOUT;
                m_CnxParam.ProfileIdentpc = PROFILE_SUPERVISEUR_ID;
                m_CnxParam.ProfilePCtoFR = PROFILE_SUPERVISEUR_TO_WINBOX;
                m_CnxParam.ProfileFRToPC = PROFILE_WINBOX_TO_SUPERVISEUR;
                m_CnxParam.PCNumber = pcnumber;

                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"LacbusPC connection opening request", @"DebugFile", SeverityLevel.Information);

                // The request is only recorded here. The worker thread performs the connection,
                // and the result arrives later through CnxEstablishEventHandler (Opened or
                // Failure).
                m_IsOpenCnxDmd = true;

                return true;
            }
            else
            {
                err = ERR_INVALID_CNX_PARAMS;
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"LacbusPC connection opening request: Failure", @"DebugFile", SeverityLevel.Information);
                return false;
            }
        }

        /// <summary>
        /// Demander la deconnexion Winbox
        /// </summary>
        /// <returns></returns>
        public bool CloseConnexion()
        {
            // The request is only recorded here. DoWork performs the close on its next pass,
            // unless an open request is pending, which DoWork handles first.
            m_IsCloseCnxDmd = true;
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection closing request", @"DebugFile", SeverityLevel.Information);
            return true;
        }

        /// <summary>
        /// Méthode d'envoi d'une demande à winbox
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        [CLSCompliant(false)]
        public bool SendMsg(LacbusPcMsg msg, out int err)
        {
            // msg must not be null and must have a Stream. Both are read here before any mode
            // check.
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Sending Msg: " + BitConverter.ToString(msg.Stream), @"DebugFile", SeverityLevel.Debug);

            err = 0;
            bool bret = false;

            // In asynchronous mode, true means "queued", not "delivered", and err stays 0.
            // Delivery failures are only logged by AsyncSendingThreatment.
            if (AsyncSendingMode)
            {
                // stock message
                m_SendingData.Enqueue(msg);

                bret = true;
            }
            else 
            {
                // process sending
                bret = SendingThreatment(msg, out err);
            }
            
            return bret;
        }

        /// <summary>
        /// async sending
        /// </summary>
        private void AsyncSendingThreatment()
        {       
            LacbusPcMsg toSend;
            int err = 0;

            // While no connection is established, queued messages are kept rather than dropped.
            // They are sent once the connection is up.
            if (IsCnxEstablished)
            {
                // A message is removed from the queue before it is sent. A failed send is logged
                // and lost, with no retry.
                while (m_SendingData.Count > 0)
                {
                    toSend = m_SendingData.Dequeue ();

                    if (!SendingThreatment(toSend, out err))
                    {
                        LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, "Sending Msg " + BitConverter.ToString(toSend.Stream) + ": Echec", @"DebugFile", SeverityLevel.Debug);
                    }
                }
            }
        }

        /// <summary>
        /// sending threatment
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        private bool SendingThreatment(LacbusPcMsg msg, out int err)
        {
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"ELNERENLacbusPcManger processing sending Msg", @"DebugFile", SeverityLevel.Debug);
            bool bret = true;

            err = 0;
            // Each message opens the PC2FR channel, sends, waits for a reply and closes the
            // channel again. One message therefore costs one channel open/close round trip on the
            // link.
            lock (m_ChannelLock)
            if (IsCnxEstablished)
            {
                int errclose;

                // open comm channel if not open
                if (!OpenCommunicationChannel(out err))
                {
                    string strerr = string.Format (CultureInfo.InvariantCulture, OPENCANALCOMMERRORMESSAGE, err);
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, strerr, @"DebugFile", SeverityLevel.Debug);
                    bret = false;
                }

                if (bret && IsCommunicationChannelOpen)
                {
                    int timeout     = 0;
                    bool boucle     = true;
                    IntPtr frameptr = IntPtr.Zero;
                    IntPtr replyptr = IntPtr.Zero;
                    int errc        = 0;

                    frameptr = m_BeepProtocol.ChannelCreateWaitReply();
                    // On failure the loop is skipped, but the channel opened above is still closed
                    // below.
                    if (frameptr == IntPtr.Zero)
                    {
                        // err
                        err     = ERR_WAITREPLY_CREATION;
                        bret    = false;
                        boucle  = false;
                    }

                    while (boucle)
                    {
                        // sending massage
                        if (!m_BeepProtocol.ChannelSendMessage (m_CnxParam.CnxChannelPC2FR, frameptr, msg.Stream, errc))
                        {
                            // The wait-reply handle is freed only on this send-failure path. It is
                            // not freed on any other path in this method.
                            m_BeepProtocol.ChannelFreeWaitReply(frameptr);

                            // err
                            err     = ERR_SENDMSG_CHANNEL;
                            bret    = false;
                            boucle  = false;
                            continue;
                        }

                        // waiting reply
                        replyptr = m_BeepProtocol.ChannelWaitReply (m_CnxParam.CnxChannelPC2FR, frameptr, errc);
                        if (replyptr == IntPtr.Zero)
                        {
                            timeout++;
                            // With CHANNEL_SEND_MSG_TIMEOUT = 1000, the first empty reply gives
                            // 1000 > 1000, which is false, so the loop sleeps 1 ms. The second
                            // gives 2000 > 1000, so the send ends in ERR_SENDMSG_TIMEOUT after two
                            // waits.
                            if (timeout * CHANNEL_SEND_MSG_TIMEOUT > CHANNEL_SEND_MSG_TIMEOUT)
                            {
                                err     = ERR_SENDMSG_TIMEOUT;
                                boucle  = false;
                                bret    = false;
                            }
                            else
                            {
                                // wait
                                Thread.Sleep(1);
                            }
                        }
                        else
                        {
                            boucle = false;

                            // processing msg reply
                            string ReplyMsg = m_BeepProtocol.FrameGetPayload (replyptr);
                            // ReplyMsg is assumed non-null. A null payload from FrameGetPayload
                            // throws here and is caught by the calling thread's handler.
                            if (ReplyMsg.Equals(LACBUS_PC_ERROR_432))
                            {
                                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, "Channel PC2FR : Descending message sent successfully />", @"DebugFile", SeverityLevel.Debug);
                            }
                            else
                            {
                                // error
                                err     = ERR_BEEP_SEND_ERR;
                                bret    = false;

                                string strerr = string.Format (CultureInfo.InvariantCulture, SENDTHREATMENTERRORMESSAGE, ReplyMsg);
                                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, strerr, @"DebugFile", SeverityLevel.Debug);
                            }
                        }
                    }
                }

                // reset err
                errclose = 0;
                // The channel is closed even after a failed send, so the next message opens a
                // fresh channel. Close errors are logged but kept separate from err.
                if (!CloseCommunicationChannel(out errclose))
                {
                    string strerr = string.Format (CultureInfo.InvariantCulture, CLOSECANALCOMMERRORMESSAGE, errclose);
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, strerr, @"DebugFile", SeverityLevel.Debug);
                }

                // This can only turn bret back to true. It does not set it to false, so a close
                // failure alone does not fail a send that succeeded.
                if (err == 0 && errclose == 0)
                {
                    bret = true;
                }
            }
            else
            {
                // connexion non établie
                err     = ERR_CNX_ERR;
                bret    = false;
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, "LacbusPC connection not established", @"DebugFile", SeverityLevel.Debug);
            }

            if (bret)
            {
                // A successful send counts as activity and postpones the keep-alive probe in
                // DoWork.
                m_LastCommunicationDate = DateTime.Now;
            }

            return bret;
        }
        #region Threads

        ///
        /// PROSESSUS DE TRAITEMENT
        /// 
        private void DoWork ()
        {
            // Single control loop. Open and close requests and the link check all run on this
            // thread, so the protocol's connection calls are never made from two threads for these
            // operations.
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Start listening thread", @"DebugFile", SeverityLevel.Debug);
            // init status processing
            lock(IsRunningLock)
            {                   
				m_IsRunnig = true;
				LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsRunning = " + m_IsRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);            
			}

            // boucle de traitement
            while (!IsStopDmd)
            {
                try
                {
                    // connection dmd
                    if (IsOpenCnxDmd)
                    {
                        int err = 0;

                        // A request that arrives while a connection is already established is
                        // cleared here, so the close request and the link check are reached again.
                        m_IsOpenCnxDmd = false;
                        if (!IsCnxEstablished)
                        {
                            // This blocks the loop. Profile presentation alone can wait up to 500
                            // s (see PROFILE_PRESENTATION_TIMEOUT), and a stop request is only
                            // seen afterwards.
                            if (OpenWinboxConnexion(out err))
                            {
                                // diffuser l'etat de connexion
                                if (this.CnxEstablishEventHandler != null)
                                {
                                    ConnexionEventArgs cnx = new ConnexionEventArgs(ConnexionState.Opened);

                                    // diffusée le message
                                    CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnx));
                                }
                            }
                            else
                            {
                                string errmsg = string.Format (CultureInfo.InvariantCulture, CONNECTIONERRORMESSAGE, err);
                                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, errmsg, @"DebugFile", SeverityLevel.Debug);
                                if (this.CnxEstablishEventHandler != null)
                                {
                                    ConnexionEventArgs cnx = new ConnexionEventArgs(ConnexionState.Failure);

                                    // diffusée le message
                                    CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnx));
                                }

                                m_CnxEstablished = false;
                            }
                        }
                    }
                    else if (IsCloseCnxDmd)
                    {
                        int errclose = 0;
                        if (CloseWinboxConnexion(out errclose))
                        {
                            if (this.CnxEstablishEventHandler != null)
                            {
                                ConnexionEventArgs cnx = new ConnexionEventArgs(ConnexionState.Failure);

                                // diffusée le message
                                CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnx));
                            }
                        }
                    }
                    else if (IsCnxEstablished)
                    {
                        // Connexion presqu'établie, on s'assure que nous sommes toujours en communication
                        bool linkisbreak = false;
                        // Example: with no traffic for 15000 ms or more, the link is probed by
                        // opening the PC2FR channel. Success refreshes m_LastCommunicationDate
                        // inside OpenCommunicationChannel, so the next probe happens at least 15 s
                        // later.
                        lock (m_ChannelLock)
                        if ((DateTime.Now - m_LastCommunicationDate).TotalMilliseconds >= DELAY_MAX_NOACTIVITY) 
                        {
                            bool IsConnexionAlive = false;

                            int err = 0;
                            if (!OpenCommunicationChannel(out err))
                            {
                                linkisbreak = true;
                            }
                            else
                            {
                                IsConnexionAlive = m_BeepProtocol.IsConnectionOk (m_CnxParam.CnxPtr);
                            }

                            if (IsConnexionAlive)
                            {
                                // The probe channel is closed only when the connection answered.
                                // Otherwise the break is reported below.
                                CloseCommunicationChannel(out err);
                            }
                        }

                        // The non-short-circuit | evaluates IsConnectionOk on every pass, even
                        // when the probe has already marked the link as broken.
                        if (!IsConnectionOk | linkisbreak)
                        {
                            // Coupure liaison     
                            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Break in connection", @"DebugFile", SeverityLevel.Debug);
                            m_CnxEstablished = false;
                            if (this.CnxEstablishEventHandler != null)
                            {
                                ConnexionEventArgs cnx = new ConnexionEventArgs(ConnexionState.Failure);

                                // diffusée le message
                                CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnx));
                            }  
                        }
                    }

                    // Sleeping 1 ms keeps the loop responsive to requests and StopDmd while
                    // yielding the CPU.
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Exception in the lacbusManager processing thread: " + ex.Message, @"DebugFile", SeverityLevel.Debug);
                    // The loop continues after exceptions the handler absorbs. Only when
                    // HandleException returns true is the running flag cleared and the exception
                    // rethrown, which ends the thread.
                    if (ExceptionHandling.ExceptionHandler.HandleException(ex))
                    {
                        // set status boucle de traitement
                        lock(IsRunningLock)
                        {
                            m_IsRunnig = false;
							LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsRunning = " + m_IsRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
                        }

                        throw;
                    }
                }
            }

            // set status boucle de traitement
            lock(IsRunningLock)
            {
                m_IsRunnig = false;
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsRunning = " + m_IsRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
            }

            // Si arret ai cause d'une demande de fermeture de connexion
            // On essai de fermer la connexion
            if (IsCloseCnxDmd)
            {
                try
                {         
                    int err = 0;

                    if (CloseWinboxConnexion(out err))
                    {
                        if (this.CnxEstablishEventHandler != null)
                        {
                            ConnexionEventArgs cnx = new ConnexionEventArgs(ConnexionState.Failure);

                            // diffusée le message
                            CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnx));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Exception in the lacbusManager processing thread: " + ex.Message, @"DebugFile", SeverityLevel.Debug);
                    if (ExceptionHandling.ExceptionHandler.HandleException(ex))
                    {
                        throw;
                    }
                }
            }

            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Stop listening thread", @"DebugFile", SeverityLevel.Debug);
        }


        /// <summary>
        /// worker for sending all queued messages
        /// </summary>
        private void SendingDoWork ()
        {
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Start sending thread", @"DebugFile", SeverityLevel.Debug);
            // init status processing
            lock(IsSendingRunnigLock)
            {
                m_IsSendingRunnig = true;
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsSendingRunning = " + m_IsSendingRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
            }

            // boucle de traitement
            while (!IsStopDmd)
			{
				try
				{
                    // The queue is drained only while a connection is established. Otherwise the
                    // thread polls every 1 ms.
                    AsyncSendingThreatment();

					Thread.Sleep(1);
				}
                
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Exception in the sending processing thread: " + ex.Message, @"DebugFile", SeverityLevel.Debug);
                    // Same policy as DoWork: absorbed exceptions keep the loop alive, while a
                    // rethrow ends the sending thread and makes IsRunning false in asynchronous
                    // mode.
                    if (ExceptionHandling.ExceptionHandler.HandleException(ex))
                    {
                        // set status boucle de traitement
                        lock(IsSendingRunnigLock)
                        {
                            m_IsSendingRunnig = false;
                            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsSendingRunning = " + m_IsSendingRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
                        }

                        throw;
                    }
                }
			}

            // set status boucle de traitement
            lock(IsSendingRunnigLock)
            {
                m_IsSendingRunnig = false;
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"m_IsSendingRunning = " + m_IsSendingRunnig.ToString(), @"DebugFile", SeverityLevel.Debug);
            }

            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Stop sending thread", @"DebugFile", SeverityLevel.Debug);
        }

        #endregion

        #region Connexion

        /// <summary>
        /// Ouvrir une connection 
        /// </summary>
        /// <param name="err">Code d'erreur</param>
        /// <returns>Flag de résultat</returns>
        private bool OpenWinboxConnexion(out int err)
        {
            // The request is cleared first, so a failed attempt is not retried automatically. The
            // caller must call OpenConnexion again.
            if (IsOpenCnxDmd)
            {
                m_IsOpenCnxDmd = false;
            }

            err = 0;

            // This only checks that Initialize ran. The instance it created is discarded on the
            // next line.
            if (m_BeepProtocol == null)
            {
                err = ERR_BEEP_ERR;
                return false;
            }

            // Every attempt starts from a new protocol object with the same FrameReceived
            // subscription. The handler from a previous object stays attached to that old object.
            m_BeepProtocol = new BpProtocol ();          

            // reconnect event
            m_BeepProtocol.FrameReceivedEventHandler += new EventHandler (FrameReceived);
            
            // Profil HMI_IDENTPC_V11
            m_BeepProtocol.RegisterProfile (
                m_CnxParam.ProfileIdentpc, 
                m_CnxParam.ProfileFRToPC, 
                m_CnxParam.ProfilePCtoFR);

            // Connection TCPIP
            IntPtr connexion = IntPtr.Zero;

            connexion = m_BeepProtocol.CreateConnection(
                m_CnxParam.HostAddress, 
                m_CnxParam.HostPort.ToString(CultureInfo.InvariantCulture), 
                m_CnxParam.TimeOut);

            
            // Only a non-zero handle is stored. On failure m_CnxParam.CnxPtr keeps any earlier
            // value.
            if (connexion != IntPtr.Zero)
            {
                m_CnxParam.CnxPtr = connexion;
            }
            else
            {
                err = ERR_BEEP_OPEN_ERR;
                return false;
            }

            // On s'attend que la connection soir supportée
            // on n'autorise pas à continer sans
            int boucletimeout               = 0;
            bool boucleData                 = true;
            bool ProfileidentpcSupported    = false;
            bool ProfilePCtoFRSupported     = false;

            while (boucleData)
            {
                if (!ProfileidentpcSupported)
                {
                    if (m_BeepProtocol.ConnexionProfileSupported(m_CnxParam.CnxPtr, m_CnxParam.ProfileIdentpc))
                    {
                        ProfileidentpcSupported = true;
                    }
                }

                if (!ProfilePCtoFRSupported)
                {
                    if (m_BeepProtocol.ConnexionProfileSupported(m_CnxParam.CnxPtr, m_CnxParam.ProfilePCtoFR))
                    {
                        ProfilePCtoFRSupported = true;
                    }
                }

                // Both the IDENTPC and PC2FR profiles must be announced by the remote side before
                // any channel is created. FR2PC is registered but not required here.
                if (ProfileidentpcSupported & ProfilePCtoFRSupported)
                {
                    boucleData = false;
                }

                if (boucleData)
                {
                    // Example: one check per 1000 ms sleep, and 500 * 1000 >= 500000, so the wait
                    // ends after about 500 checks, roughly 500 s.
                    if (boucletimeout * CHANNEL_SEND_MSG_TIMEOUT >= PROFILE_PRESENTATION_TIMEOUT)
                    {
                        // sortie sur timeout
                        boucleData = false;
                        err = ERR_PROFILE_PRESENTATION_TIMEOUT;
                        LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Profile overview: TimeOut", @"DebugFile", SeverityLevel.Debug);
                    }
                }

                if (boucleData)
                {
                    Thread.Sleep(CHANNEL_SEND_MSG_TIMEOUT);
                    boucletimeout++;
                }
            }

            #region Création identpc

            if (err == 0)
            {
                IntPtr CanalIdentPcPtr = IntPtr.Zero;

                // Boucle de reconnexion IDENTPC
                boucleData = true;

                boucletimeout = 0;
                while (boucleData)
                {
                    // Creation du channel IDENT PC
                    CanalIdentPcPtr = m_BeepProtocol.CreatNewFullChannel(
                        m_CnxParam.CnxPtr, 
                        0, 
                        m_CnxParam.ProfileIdentpc, 
                        m_CnxParam.PCNumber);

                    if (CanalIdentPcPtr == IntPtr.Zero)
                    {
                        // send error request to bip lib to analyse
                        int beepErrCode = 0;
                        string beepErrDescription = @"";
                        // The channel error is popped from the connection so it does not remain
                        // queued there. Its code and description are not used.
                        m_BeepProtocol.ConnectionPopChannelError(m_CnxParam.CnxPtr, out beepErrCode, out beepErrDescription);

                        boucletimeout++;
                        // Example: 5 failed attempts * 1000 = 5000 >= CHANNEL_CREATION_TIMEOUT, so
                        // IDENTPC creation gives up after about 5 s.
                        if (boucletimeout * CHANNEL_SEND_MSG_TIMEOUT >= CHANNEL_CREATION_TIMEOUT)
                        {
                            // sortie sur timeout
                            boucleData = false;
                            err = ERR_CHANNEL_PRESENTATION_TIMEOUT;

                            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Creation channel tuning IDENTPC: TimeOut", @"DebugFile", SeverityLevel.Debug);
                        }

                        Thread.Sleep(CHANNEL_SEND_MSG_TIMEOUT);
                    }
                    else
                    {
                        // stock identpc pointer
                        m_CnxParam.CnxChannelIdentpc = CanalIdentPcPtr;
                        
                        // on reçoit la réponse du channel
                        // Process piggy message
                        IntPtr ptrFrame;
                        // The piggybacked reply to the channel start is read and then ignored. Its
                        // content does not affect success.
                        if (m_BeepProtocol.ChannelHavePiggyback (CanalIdentPcPtr))
                        {
                            ptrFrame = m_BeepProtocol.ChannelGetPiggyback (CanalIdentPcPtr);
                            if (ptrFrame != IntPtr.Zero)
                            {
                                string pay = m_BeepProtocol.FrameGetPayload (ptrFrame);
                            }
                        }

                        boucleData = false;
                    }
                }

                // The connection counts as established as soon as the IDENTPC channel exists. The
                // PC2FR channel is opened later, per message.
                if (err == 0)
                {
                    // Marquer la connexion comme établie
                    m_CnxEstablished = true;
                    m_LastCommunicationDate = DateTime.Now;

                    return true;
                }
            }

            // Error, close connexion
            if (m_BeepProtocol.IsConnectionOk (connexion))
            {
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection TCPIP: closing request", @"DebugFile", SeverityLevel.Debug);
                if (m_BeepProtocol.CloseConnection (connexion))
                {
                    LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection TCPIP closed", @"DebugFile", SeverityLevel.Debug);
                }
            }
            return false;
            #endregion
        }

        /// <summary>
        /// Fermeture de la connexion Lacbus
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private bool CloseWinboxConnexion(out int err)
        {
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection LacbusPC: closing request", @"DebugFile", SeverityLevel.Debug);

            // The request is cleared even if closing fails below, so a failed close is not retried
            // automatically.
            if (IsCloseCnxDmd)
            {
                m_IsCloseCnxDmd = false;
            }

            err = 0;

            // no connection parameter
            if (m_CnxParam == null)
            {
                // Closing before any OpenConnexion returns false with err 0, and no event is
                // raised.
                return false;
            }

            // if channel identpc open
            if (m_BeepProtocol.ChannelIsOpened (m_CnxParam.CnxChannelIdentpc))
            {
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Channel IDENTPC opened: closing request", @"DebugFile", SeverityLevel.Debug);
                if (!m_BeepProtocol.CloseChannel (m_CnxParam.CnxChannelIdentpc))
                {
                    err = ERR_CHANNEL_TUNING_CLOSE;
                    
                    return false;
                }
            }
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Channel IDENTPC closed", @"DebugFile", SeverityLevel.Debug);

            // if connection open
            if (m_BeepProtocol.IsConnectionOk (m_CnxParam.CnxPtr))
            {
                LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection LacbusPC opened: closing request", @"DebugFile", SeverityLevel.Debug);
                if (!m_BeepProtocol.CloseConnection (m_CnxParam.CnxPtr))
                {
                    err = ERR_CHANNEL_TCPIP_CLOSE;

                    return false;
                }
            }
            LogHandler.Write(0, IDFRAMEWORKLACBUSPCMANAGER, @"Connection LacbusPC closed.", @"DebugFile", SeverityLevel.Debug);

            m_CnxEstablished = false;

            // The parameters are invalidated so IsConnectionOk and IsCommunicationChannelOpen
            // report false until the next OpenConnexion.
            m_CnxParam.Invalidate ();

            // protect BeepProtocol
            m_BeepProtocol.VortexExit();

            // VortexExit is called on every successful close. A later connection needs
            // OpenWinboxConnexion to build a new BpProtocol, and it does.
            return true;
        }

        #endregion

        #region Methodes

        /// <summary>
        /// open communication channel if not open
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private bool OpenCommunicationChannel(out int err)
        {
            err = 0;
            // If the channel is already open, it is reused and the activity date is not refreshed.
            if (IsCommunicationChannelOpen)
            {
                return true;
            }

            // This null check comes after IsCommunicationChannelOpen, which already dereferences
            // m_CnxParam.
            if (m_CnxParam == null)
            {
                return false;
            }
            
            // comm channel pc2fr
            IntPtr CanalComm = IntPtr.Zero;

            int boucletimeout = 0;
            bool boucleData = true;
            while (boucleData)
            {
                CanalComm = m_BeepProtocol.CreateChannel(
                    m_CnxParam.CnxPtr, 
                    0, 
                    m_CnxParam.ProfilePCtoFR);

                if (CanalComm == IntPtr.Zero)
                {
                    boucletimeout++;
                    // Example: 5 failed attempts at 1000 ms each give up after about 4 s of
                    // sleeping, returning ERR_COMMUNICATION_CHANNEL_OPEN_TIMEOUT.
                    if (boucletimeout * CHANNEL_SEND_MSG_TIMEOUT >= CHANNEL_CREATION_TIMEOUT)
                    {
                        // sortie sur timeout
                        boucleData  = false;
                        err         = ERR_COMMUNICATION_CHANNEL_OPEN_TIMEOUT;
                    }
                    else
                    {
                        Thread.Sleep(CHANNEL_SEND_MSG_TIMEOUT);
                    }
                }
                else
                {
                    boucleData = false;

                    // On reçoit la réponse du channel
                    // process piggy message
                    IntPtr ptrFrame;
                    if (m_BeepProtocol.ChannelHavePiggyback (CanalComm))
                    {
                        ptrFrame = m_BeepProtocol.ChannelGetPiggyback (CanalComm);
                        if (ptrFrame != IntPtr.Zero)
                        {
                            string pay = m_BeepProtocol.FrameGetPayload (ptrFrame);
                        }
                    }

                    // record channels
                    m_CnxParam.CnxChannelPC2FR = CanalComm;
                }                        
            }

            if (err == 0)
            {
                // A successful open counts as activity. This is how the keep-alive probe in DoWork
                // resets its 15 s window.
                m_LastCommunicationDate = DateTime.Now;

                return true;
            }
            return false;
        }

        /// <summary>
        /// close communication channel if open
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private bool CloseCommunicationChannel(out int err)
        {
            err = 0;
            // Closing a channel that is not open counts as success, so callers can close without
            // checking first.
            if (!IsCommunicationChannelOpen)
            {
                return true;
            }            

            // normal channel
            int boucletimeout = 0;
            bool boucleData = true;
            while(boucleData)
            {
                if (!m_BeepProtocol.CloseChannel (m_CnxParam.CnxChannelPC2FR))
                {
                    boucletimeout++;
                    // Example: 5 failed close attempts, about 4 s in total, end with
                    // ERR_COMMUNICATION_CHANNEL_CLOSE_TIMEOUT. The handle is then kept, and the
                    // channel still reads as open.
                    if (boucletimeout * CHANNEL_SEND_MSG_TIMEOUT >= CHANNEL_CREATION_TIMEOUT)
                    {
                        // sortie sur timeout
                        boucleData = false;
                        err = ERR_COMMUNICATION_CHANNEL_CLOSE_TIMEOUT;
                    }
                    else
                    {
                        Thread.Sleep(CHANNEL_SEND_MSG_TIMEOUT);
                    }
                }
                else
                {
                    boucleData = false;
                }
            }

            if (err == 0)
            {
                // The handle is reset only after a successful close, so IsCommunicationChannelOpen
                // then short-circuits on the zero pointer.
                m_CnxParam.CnxChannelPC2FR = IntPtr.Zero;
                return true;
            }
            return false;
        }
        
        #endregion
    }
}
