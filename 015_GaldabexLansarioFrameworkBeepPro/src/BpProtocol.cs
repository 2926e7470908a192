/*
 * Wraps a native BEEP library context, reached through VortexWrapperNativeMethods, behind managed
 * methods that open connections and channels, send messages, wait for replies and tear everything
 * down. The constructor creates and initializes one context in ctx. Every public method except
 * VortexExit first checks IsValid, and when the context is unusable it logs and returns a neutral
 * value: false, IntPtr.Zero or an empty string. Native calls that throw are logged and rethrown as
 * BeepProtocolException. Incoming traffic arrives through native callbacks registered by Init and
 * RegisterProfile, which reply or log and then raise the three public events.
 */
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Galdabex.Lansario.Framework.BeepProtocol
{
    /// <summary>
    /// Holds one native context at a time in ctx. The connection, channel, frame and wait-reply
    /// handles it returns are raw native pointers that callers pass back into its other methods. A
    /// synchronous exchange runs CreateConnection, CreateChannel or CreatNewFullChannel,
    /// ChannelCreateWaitReply, ChannelSendMessage, ChannelWaitReply, FrameGetPayload and
    /// ChannelFreeWaitReply, in that order.
    /// </summary>
    public class BpProtocol
    {
        /// <summary>
        /// Raised from OnCloseChannel with null EventArgs, so handlers learn only that some channel
        /// closed, not which one.
        /// </summary>
        public event EventHandler CloseChannelEventHandler;
        /// <summary>
        /// Raised from OnReceivedFrame after the acknowledgement has been sent; the args are a
        /// GenericEventArgs&lt;MessageReceived&gt; carrying the payload size and the copied bytes.
        /// </summary>
        public event EventHandler FrameReceivedEventHandler;
        /// <summary>
        /// Raised from OnConnectionAccepted with null EventArgs for each connection the listener
        /// accepts.
        /// </summary>
        public event EventHandler CnxAcceptedEventHandler;

        /// <summary>
        /// The callback delegates are kept in fields so they stay reachable while native code holds
        /// the function pointers made from them by Marshal.GetFunctionPointerForDelegate. If the
        /// garbage collector reclaimed such a delegate, the native side would be left calling a
        /// dangling pointer.
        /// </summary>
        private CloseChannelCallback onCloseChannelCallback;
        private ReceivedFrameCallback onReceivedFrameCallback;
        private ConnectionAcceptedCallback onConnectionAcceptedCallback;
        private StartChannelFR2PCCallback onStartChannelFR2PCCallback;
        private ChannelCreatedCallback onChannelCreatedCallback;

        private const int IDFRAMEWORKBEEPPROTOCOL = 20480;
        //Réponse lac a I PC
        private const string LACBUSPCRESPONSEOK = "<ok />";

        /// <summary>
        /// Set by Init and cleared by VortexExit. False means ctx is either zero or failed to
        /// initialize, and nearly every public method checks it before touching native code.
        /// </summary>
        private bool m_IsValid;
        public bool IsValid
        {
            get
            {
                return this.m_IsValid;
            }
        }

        // Context for the vortex library
        private IntPtr ctx;

        #region Constructor
        /// <summary>
        /// A failed initialization is only logged here, not thrown, so callers should inspect
        /// IsValid after construction.
        /// </summary>
        public BpProtocol()
        {
            // Initialize the Beep protocol
            this.m_IsValid = this.Init();
            if (!this.m_IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Initialization failure", "DebugFile", SeverityLevel.Error);
            }
        }
        //false si le init a pas reussi
        private bool Init()
        {
            // Creates a fresh context and initializes it, folding the result into initSuccess with
            // &= so that a failing vortex_init_ctx makes the whole init false. It also writes
            // m_IsValid itself, which lets CreateConnection re-run it after VortexExit and restore
            // validity. The connection-accepted delegate is stored in its field before its pointer
            // is handed to the listener.
            bool initSuccess = true;
            this.ctx = VortexWrapperNativeMethods.vortex_ctx_new();
            initSuccess &= VortexWrapperNativeMethods.vortex_init_ctx(this.ctx);
            this.m_IsValid = initSuccess;
            this.onConnectionAcceptedCallback = OnConnectionAccepted;
            VortexWrapperNativeMethods.vortex_listener_set_on_connection_accepted(this.ctx, Marshal.GetFunctionPointerForDelegate(onConnectionAcceptedCallback), IntPtr.Zero);
            this.onChannelCreatedCallback = new ChannelCreatedCallback(this.OnChannelCreatedCallback);
            return initSuccess;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Create a new connection using the Beep protocol
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public IntPtr CreateConnection(string host, string port, long timeOut)
        {
            // When the context has been freed, for example by CloseConnection through VortexExit,
            // this re-runs Init and builds a new context before connecting. It is the only method
            // that re-runs Init; the others just report "Not Valid" in that state.
            if (!this.IsValid && !Init())
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            // The timeout is stored on the context before vortex_connection_new runs, so it
            // governs this connection attempt. Host and port are both passed as strings.
            try
            {
                //Set timeOut
                VortexWrapperNativeMethods.vortex_connection_timeout(this.ctx, timeOut);

                // Create connection
                IntPtr pCnx = VortexWrapperNativeMethods.vortex_connection_new(this.ctx, host, port, IntPtr.Zero, IntPtr.Zero);

                // A connection that fails this check is reported by returning IntPtr.Zero rather
                // than by throwing, so callers must test the result before using it.
                if (VortexWrapperNativeMethods.vortex_connection_is_ok(pCnx, true))
                {
                    LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae connection created", "DebugFile", SeverityLevel.Application);
                }
                else
                {
                    LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae connection not created", "DebugFile", SeverityLevel.Error);
                    pCnx = IntPtr.Zero;
                }
                return pCnx;
            }
            catch (Exception exc)
            {
                // Exceptions from the native calls are logged and then wrapped with host, port and
                // the method name in the message, keeping the original as InnerException.
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error creating the connection: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error creating the connection. Host : " + host + ", Port : " + port + "  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Returns false both for an unusable context and for a connection the native check
        /// rejects, so false alone does not tell which case occurred.
        /// </summary>
        public bool IsConnectionOk(IntPtr connection)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                bool result = VortexWrapperNativeMethods.vortex_connection_is_ok(connection, false);
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error checking the state of the connection: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error checking the state of the connection. " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Open the channel using the profile indicated by profile.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="profile"></param>
        /// <returns></returns>
        public IntPtr CreateChannel(IntPtr connection, int numchannel, string profile)
        {
            // Opens channel numchannel on an existing connection with the given profile, passing
            // no callbacks or user data. A zero handle is logged and then returned unchanged, so
            // callers must check for it.
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            try
            {
                // Create a regular channel
                IntPtr pChannel = VortexWrapperNativeMethods.vortex_channel_new(connection, numchannel, profile, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (pChannel == IntPtr.Zero)
                {
                    LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae channel not created", "DebugFile", SeverityLevel.Error);
                }
                return pChannel;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error creating a communication channel: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error creating a communication channel.  profile:" + profile + "  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Variant of CreateChannel that also sends profile content. pcnumber is rendered as
        /// invariant-culture decimal text together with its character count; for example, 42
        /// becomes "42" with length 2, and invariant culture keeps digits and sign independent of
        /// the current locale. Unlike CreateChannel, a zero result is returned without logging.
        /// </summary>
        public IntPtr CreatNewFullChannel(IntPtr connection, int channelnum, string profile, int pcnumber)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            try
            {
                IntPtr pconnection = IntPtr.Zero;
                IntPtr pchannel=VortexWrapperNativeMethods.vortex_channel_new_full(connection, channelnum, pconnection, profile,1,pcnumber.ToString(CultureInfo.InvariantCulture),pcnumber.ToString(CultureInfo.InvariantCulture).Length, IntPtr.Zero,IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
 
                return pchannel;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error creating a communication channel: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error creating a communication channel.  profile :" + profile + "  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Retrieves one pending channel error from the connection through two unmanaged out slots:
        /// a 4-byte block for the int code and a pointer-sized block for the message's char
        /// pointer. When the native call returns true, the code is read and the message, if
        /// present, is copied into msg. When it returns false, code stays 0 and msg stays empty.
        /// </summary>
        public bool ConnectionPopChannelError(IntPtr connection, out int code,out string msg)
        {
            msg = string.Empty;
            code = 0;
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }

            // Both blocks are allocated before the try so that the finally can free them; the
            // early return above happens before any allocation.
            IntPtr pCode = Marshal.AllocHGlobal(4); // sizeof(int)
            IntPtr pMsg = Marshal.AllocHGlobal(IntPtr.Size);  // sizeof(pointeur)
            try
            {
                bool err = VortexWrapperNativeMethods.vortex_connection_pop_channel_error(connection, pCode, pMsg);
                if (err)
                {
                    //recuperation du code et du msg
                    code = Marshal.ReadInt32(pCode);
                    IntPtr pStrMsg = Marshal.ReadIntPtr(pMsg);
                    if (pStrMsg != IntPtr.Zero)
                    {
                        msg = Marshal.PtrToStringAnsi(pStrMsg);
                        // The native message buffer is released here, so it must not be read
                        // afterwards; that is why the copy into msg comes first.
                        AxlWrapper.axl_free(pStrMsg);  //free du msg
                        LogHandler.Write(0, 20480, string.Format("Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae {0}; Code:{1}, Msg:{2}", System.Reflection.MethodInfo.GetCurrentMethod().Name, code, msg), "DebugFile", SeverityLevel.Trace);
                    }
                }
                return err;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ConnectionPopChannelError: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ConnectionPopChannelError" + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
            finally
            {
                Marshal.FreeHGlobal(pCode);
                Marshal.FreeHGlobal(pMsg);
            }
        }

        /// <summary>
        /// Reports whether the channel carries piggyback data; returns false when the context is
        /// invalid.
        /// </summary>
        public bool ChannelHavePiggyback(IntPtr channel)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                return VortexWrapperNativeMethods.vortex_channel_have_piggyback(channel);
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelHavePiggyback: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelHavePiggyback :" + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Returns the native piggyback handle unchanged, or IntPtr.Zero when the context is
        /// invalid; ChannelHavePiggyback answers whether one is present.
        /// </summary>
        public IntPtr ChannelGetPiggyback(IntPtr channel)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            try
            {
                return VortexWrapperNativeMethods.vortex_channel_get_piggyback(channel);
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelGetPiggyback: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelGetPiggyback :" + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Reads the payload as an ANSI string up to its first null byte, whereas OnReceivedFrame
        /// copies exactly the reported payload size as bytes. A zero payload pointer yields an
        /// empty string.
        /// </summary>
        public string FrameGetPayload(IntPtr frame)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return string.Empty;
            }
            try
            {
                string str = string.Empty;
                IntPtr pStr = IntPtr.Zero;
                pStr = VortexWrapperNativeMethods.vortex_frame_get_payload(frame);
                if (pStr != IntPtr.Zero)
                {
                    str = Marshal.PtrToStringAnsi(pStr);
                }
                return str;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in FrameGetPayload: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in FrameGetPayload :" + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Creates the native wait-reply object that ChannelSendMessage and ChannelWaitReply share.
        /// Once the reply has been read, pass it to ChannelFreeWaitReply.
        /// </summary>
        public IntPtr ChannelCreateWaitReply()
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "ChannelCreateWaitReply ", "DebugFile", SeverityLevel.Trace);
                return VortexWrapperNativeMethods.vortex_channel_create_wait_reply();
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelCreateWaitReply: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelCreateWaitReply  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// A zero handle is ignored without a native call, so the IntPtr.Zero returned by
        /// ChannelCreateWaitReply on an invalid context can be passed here.
        /// </summary>
        public void ChannelFreeWaitReply(IntPtr pChannelWaitReply)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return;
            }
            if (pChannelWaitReply == IntPtr.Zero)
            {
                return;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "ChannelFreeWaitReply ", "DebugFile", SeverityLevel.Trace);
                VortexWrapperNativeMethods.vortex_channel_free_wait_reply(pChannelWaitReply);
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelFreeWaitReply: " + ex.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelFreeWaitReply  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }
        /// <summary>
        /// Sends msg over the channel with its full byte length and registers pchannelwaitreply,
        /// which comes from ChannelCreateWaitReply, to collect the reply that ChannelWaitReply
        /// later retrieves. msg must be non-null because its Length is read.
        /// </summary>
        public bool ChannelSendMessage(IntPtr channel, IntPtr pchannelwaitreply, byte[] msg, int messagenumber)
        {
            messagenumber = 0;
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "ChannelSendMessage message", "DebugFile", SeverityLevel.Trace);
                bool r = VortexWrapperNativeMethods.vortex_channel_send_msg_and_wait(channel, msg, msg.Length, (IntPtr)messagenumber, pchannelwaitreply);
                return r;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelSendMessage: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelSendMessage  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Second half of the send-and-wait pair: pass the same wait-reply object to obtain the
        /// reply frame, which FrameGetPayload can then read. Returns IntPtr.Zero when the context
        /// is invalid.
        /// </summary>
        public IntPtr ChannelWaitReply(IntPtr channel,IntPtr pchannelwaitreply,int messagenumber)
        {
            IntPtr message = IntPtr.Zero;
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return IntPtr.Zero;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "ChannelWaitReply message", "DebugFile", SeverityLevel.Trace);
                message = VortexWrapperNativeMethods.vortex_channel_wait_reply(channel, messagenumber, pchannelwaitreply);
                return message;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in ChannelWaitReply: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in ChannelWaitReply  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Sends a string on the channel without any wait-reply object, passing its character count
        /// as the size.
        /// </summary>
        [Obsolete("uniquement pour test unitaire, ne doit pas etre utilise pour le fonctionnel")]
        public bool SendMessage(IntPtr channel, string message)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae message sent: " + message, "DebugFile", SeverityLevel.Trace);
                bool result = VortexWrapperNativeMethods.vortex_channel_send_msg(channel, message, (IntPtr)message.Length, IntPtr.Zero);
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in sending message: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in sending message. Message:" + message + "  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Sends messageError as an error answer to message number messagenumber on the channel,
        /// with its character count as the size.
        /// </summary>
        [Obsolete("uniquement pour test unitaire, ne doit pas etre utilise pour le fonctionnel")]
        public bool SendMessageErr(IntPtr channel, string messageError, int messagenumber)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae error message sent: " + messageError, "DebugFile", SeverityLevel.Trace);
                bool result = VortexWrapperNativeMethods.vortex_channel_send_err(channel, messageError, (IntPtr)messageError.Length, messagenumber);
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in sending message: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in sending message. Message:" + messageError + "  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Registers a profile for a connection. 
        /// </summary>
        /// <param name="profileId">String chain representing the profile</param>
        /// <param name="profileFR2PC">Profile used for messages from FR to PC</param>
        /// <param name="profilePCtoFR">Profile used for messages from PC to FR</param>
        public void RegisterProfile(string profileId, string profileFR2PC, string profilePCtoFR)
        {
            // Register the profiles
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return;
            }
            try
            {
                // Registers profileFR2PC with the close and frame-received callbacks, then
                // registers its extended start handler, then re-registers the connection-accepted
                // handler first set in Init. The new delegates replace those already in the
                // fields, so the latest ones stay alive for as long as this object does.
                this.onStartChannelFR2PCCallback = new StartChannelFR2PCCallback(this.OnStartChannelFR2PC);
                this.onCloseChannelCallback = new CloseChannelCallback(this.OnCloseChannel);
                this.onReceivedFrameCallback = OnReceivedFrame;
                VortexWrapperNativeMethods.vortex_profiles_register(this.ctx, profileFR2PC, IntPtr.Zero, IntPtr.Zero, Marshal.GetFunctionPointerForDelegate(onCloseChannelCallback), IntPtr.Zero, Marshal.GetFunctionPointerForDelegate(onReceivedFrameCallback), IntPtr.Zero);
                VortexWrapperNativeMethods.vortex_profiles_register_extended_start(this.ctx, profileFR2PC, Marshal.GetFunctionPointerForDelegate(onStartChannelFR2PCCallback), IntPtr.Zero);
                VortexWrapperNativeMethods.vortex_listener_set_on_connection_accepted(this.ctx, Marshal.GetFunctionPointerForDelegate(onConnectionAcceptedCallback), IntPtr.Zero);
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in registering a profile: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in registering a profile. " + profileId + " " + profileFR2PC + " " + profilePCtoFR + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Asks the native connection whether the remote side supports profile; false is also
        /// returned when the context is invalid.
        /// </summary>
        public bool ConnexionProfileSupported(IntPtr cnx, string profile )
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                bool result = VortexWrapperNativeMethods.vortex_connection_is_profile_supported(cnx, profile);
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error unsupported profile: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error unsupported profile. " + profile + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Frees the VORTEX library.
        /// </summary>
        public void VortexExit()
        {
            // Not guarded by IsValid, so it can run after a failed Init. The zero check on ctx
            // makes a second call do nothing beyond writing the log line.
            LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Freeing the vortex library.", "DebugFile", SeverityLevel.Trace);
            try
            {
                if(this.ctx != IntPtr.Zero)
                {
                  // Exits the context before freeing it, then zeroes ctx and clears m_IsValid, so
                  // later calls see the instance as unusable until CreateConnection re-runs Init.
                  VortexWrapperNativeMethods.vortex_exit_ctx(this.ctx, false);
                  VortexWrapperNativeMethods.vortex_ctx_free(this.ctx);
                  this.ctx = IntPtr.Zero;
                    this.m_IsValid = false;
                }
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in freeing the vortex library: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in freeing the vortex library.  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Returns false both for a channel that is not open and for an invalid context.
        /// </summary>
        public bool ChannelIsOpened(IntPtr channel)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                bool result = VortexWrapperNativeMethods.vortex_channel_is_opened(channel);
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in asking if channel is opened: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in asking if channel is opened  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        public bool CloseChannel(IntPtr channel)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                // Creates the close delegate on demand when RegisterProfile has not run, storing
                // it in the field so that the pointer passed to vortex_channel_close stays backed
                // by a live delegate. OnCloseChannel is the handler passed.
                if (this.onCloseChannelCallback == null)
                {
                    this.onCloseChannelCallback = new CloseChannelCallback(this.OnCloseChannel);
                }
                bool result = VortexWrapperNativeMethods.vortex_channel_close(channel, Marshal.GetFunctionPointerForDelegate(onCloseChannelCallback));
                return result;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in closing a communication channel: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in closing a communication channel  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }

        /// <summary>
        /// Shuts the connection down and then closes it. On success it also calls VortexExit, which
        /// frees the whole context, so afterwards IsValid is false and the other methods return
        /// early until CreateConnection re-creates the context. A false result is logged as a
        /// failure and leaves the context in place.
        /// </summary>
        public bool CloseConnection(IntPtr connection)
        {
            if (!this.IsValid)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae Not Valid", "DebugFile", SeverityLevel.Error);
                return false;
            }
            try
            {
                VortexWrapperNativeMethods.vortex_connection_shutdown(connection);
                bool isFreed = VortexWrapperNativeMethods.vortex_connection_close(connection);
                if (isFreed)
                {
                    LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae closing connection.", "DebugFile", SeverityLevel.Trace);
                    this.VortexExit();
                }
                else
                {
                    LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae closing connection failed, there must be active channels on this connection.", "DebugFile", SeverityLevel.Error);
                }
                return isFreed;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in closing connection: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in closing connection  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        #endregion

        #region UnmanagedMethods
        /// <summary>
        /// Acknowledges a received frame with a reply carrying LACBUSPCRESPONSEOK. It reads the
        /// frame's message number, copies the reply text into unmanaged ANSI memory and sends
        /// LACBUSPCRESPONSEOK.Length bytes, which is 6 for "&lt;ok /&gt;". A message number of -1
        /// skips the reply and returns false.
        /// </summary>
        private bool SendMessageReplyRPY(IntPtr Channel, IntPtr Frame)
        {
            try
            {
                int messageNumber = -1; 

                messageNumber = VortexWrapperNativeMethods.vortex_frame_get_msgno(Frame);
                if (messageNumber != -1)
                {
                    IntPtr pMessage = Marshal.StringToHGlobalAnsi(LACBUSPCRESPONSEOK);
                    try
                    {
                        return VortexWrapperNativeMethods.vortex_channel_send_rpy(Channel, pMessage, LACBUSPCRESPONSEOK.Length,
                            messageNumber);
                    }
                    finally
                    {
                        // The unmanaged copy is freed only after vortex_channel_send_rpy has
                        // returned, and it is freed even if the send throws.
                        Marshal.FreeHGlobal(pMessage);
                    }
                }
                return false;
            }
            catch (Exception exc)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "Error in SendMessageReplyRPY: " + exc.Message, "DebugFile", SeverityLevel.Error);
                throw new BeepProtocolException("Error in SendMessageReplyRPY  " + System.Reflection.MethodInfo.GetCurrentMethod().Name, exc);
            }
        }
        /// <summary>
        /// Native close handler: it writes to the console, raises CloseChannelEventHandler and
        /// returns true for every channel without inspecting its arguments.
        /// </summary>
        private bool OnCloseChannel(int channelnum, IntPtr connection, IntPtr userdata)
        {
            Console.WriteLine("A channel has been closed!");

            if (this.CloseChannelEventHandler != null)
            {
                //Fire the event
                this.CloseChannelEventHandler(this, null);
            }
            return true;
        }
        /// <summary>
        /// This is the callback called when a frame is received
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="connection"></param>
        /// <param name="frame"></param>
        /// <param name="userdata"></param>
        private void OnReceivedFrame(IntPtr channel, IntPtr connection, IntPtr frame, IntPtr userdata)
        {
            // The arrival time is taken first so that the later console line can show both the
            // delay before the reply and how long the reply itself took.
            DateTime OnReceivedFrameBeginTime = DateTime.Now;
            Console.WriteLine("Some data has been received!");
            int payloadSize = 0;
            byte[] data = null;

            // A zero channel or connection ends the callback with no reply and no event.
            if(channel == IntPtr.Zero || connection == IntPtr.Zero)
            {
                LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "OnReceivedFrame: channel or connection is null", "DebugFile", SeverityLevel.Error);
                Console.WriteLine("Error channel or connection is null when receiving data!");    
                return;
            }


            // When frame is zero, payloadSize and data stay 0 and null, and the event below is
            // still raised with those values.
            if (frame != IntPtr.Zero)
            {
                //Get the size of the payload and allocate a byte buffer to read it
                payloadSize = VortexWrapperNativeMethods.vortex_frame_get_payload_size(frame);
                //get the pointer to the payload
                IntPtr payload = VortexWrapperNativeMethods.vortex_frame_get_payload(frame);

                //copy the telegram in the buffer
                data = new byte[payloadSize];
                // Copies exactly payloadSize bytes out of native memory, so handlers get a managed
                // copy rather than a pointer into the frame; a size of 0 gives an empty array.
                Marshal.Copy(payload, data, 0, payloadSize);

                //confirmation de reception des donnees
                DateTime beginSendReply = DateTime.Now;
                // The reply is sent before FrameReceivedEventHandler runs, so the peer is
                // acknowledged regardless of what subscribers do. A failed reply is only written
                // to the console and does not stop the event from being raised.
                var isSendMessageReplyRPYSuccess = this.SendMessageReplyRPY(channel, frame);
                DateTime endSendReply = DateTime.Now;
                Console.WriteLine(string.Format("Error    Communication    BeepProtocole    OnReceivedFrame : Time betwween reception and reply {0}, reply duration {1}", beginSendReply - OnReceivedFrameBeginTime, endSendReply - beginSendReply));
                if (!isSendMessageReplyRPYSuccess)
                {
                    Console.WriteLine("Erreur SendMessageReplyRPY");
                }
            }


            // Handlers receive the byte copy made above, never the native frame pointer.
            if (this.FrameReceivedEventHandler != null)
            {
                if (data!=null)
                {
                    Console.WriteLine(data.ToString());
                }
                this.FrameReceivedEventHandler(this, new GenericEventArgs<MessageReceived>(new MessageReceived(payloadSize, data)));
            }
        }
        /// <summary>
        /// Listener callback: it writes to the console, raises CnxAcceptedEventHandler and returns
        /// 1 for every connection without inspecting it.
        /// </summary>
        private int OnConnectionAccepted(IntPtr connection, IntPtr data)
        {
            Console.WriteLine("A connexion has been accepted!");
            if (this.CnxAcceptedEventHandler != null)
            {
                this.CnxAcceptedEventHandler(this, null);
            }
            return 1;
        }

        /// <summary>
        /// Extended start handler registered for profileFR2PC. It only logs and returns true for
        /// every request, whatever the profile content.
        /// </summary>
        private bool OnStartChannelFR2PC(string profile, int channelnum, IntPtr connection, string servername, string profilecontent, IntPtr profilecontentreply, int encoding, IntPtr userdata)
        {
            LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae OnStartChannelFR2PC.", "DebugFile", SeverityLevel.Trace);
            return true;
        }

        /// <summary>
        /// Only logs a trace line when invoked; Init wraps it in onChannelCreatedCallback.
        /// </summary>
        private void OnChannelCreatedCallback(int channelnum, IntPtr channel, IntPtr userdata)
        {
            LogHandler.Write(0, 20480, "Communication" + '\t' + "BeepProtocole" + '\t' + "SelreZae OnChannelCreatedCallback.", "DebugFile", SeverityLevel.Trace);
        }

        #endregion

        #region Delegates
        /// <summary>
        /// These signatures are the shapes native code calls back with, so any change must match
        /// the native callback types exactly. No UnmanagedFunctionPointer attribute is applied, so
        /// the marshaller's default calling convention is used.
        /// </summary>
        private delegate void ChannelCreatedCallback(int channelnum, IntPtr channel, IntPtr userdata);
        private delegate bool CloseChannelCallback(int channelnum, IntPtr connection, IntPtr userdata);
        private delegate int ConnectionAcceptedCallback(IntPtr connection, IntPtr data);
        private delegate void ReceivedFrameCallback(IntPtr channel, IntPtr connection, IntPtr frame, IntPtr userdata);
        /// <summary>
        /// The marshaller converts the two string parameters from native strings on each call,
        /// while profilecontentreply stays a raw pointer.
        /// </summary>
        private delegate bool StartChannelFR2PCCallback(string profile, int channelnum, IntPtr connection, string servername, string profilecontent, IntPtr profilecontentreply, int encoding, IntPtr userdata);
        #endregion
    }
}
