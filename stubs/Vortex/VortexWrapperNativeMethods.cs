// Stand-in for libvortex-1.1 as 015 (BpProtocol) calls it through VortexWrapperNativeMethods: the same
// entry points, written from the callers, speaking BEEP over TCP through BeepSession. Handles are
// keys of a handle table; frame payloads live in unmanaged memory as the callers read them
// with Marshal. Callbacks are the function pointers the callers registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Galdabex.Lansario.Framework.BeepProtocol
{
    public static class VortexWrapperNativeMethods
    {
        private delegate void FrameReceivedHandler(IntPtr channel, IntPtr connection, IntPtr frame, IntPtr userdata);
        private delegate bool CloseChannelHandler(int channelnum, IntPtr connection, IntPtr userdata);
        private delegate bool StartChannelExtendedHandler(string profile, int channelnum, IntPtr connection, string servername, string profilecontent, IntPtr profilecontentreply, int encoding, IntPtr userdata);

        private class Profile { public IntPtr Close, CloseData, Received, ReceivedData, Start, StartData; }

        private class Context
        {
            public readonly Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>();
            public long TimeoutMicroSeconds = 60000000;
            public int TimeoutMs { get { return (int)Math.Max(1, TimeoutMicroSeconds / 1000); } }
        }

        private class Connection
        {
            public IntPtr Handle;
            public Context Context;
            public BeepSession Session;
            public readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
            public readonly Queue<KeyValuePair<int, string>> Errors = new Queue<KeyValuePair<int, string>>();
            public readonly List<IntPtr> Frames = new List<IntPtr>();
        }

        private class Channel
        {
            public IntPtr Handle;
            public int Number;
            public string Profile;
            public Connection Connection;
            public bool Opened;
            public IntPtr Piggyback;
        }

        private class Frame { public IntPtr Payload; public int Size; public int MsgNo; }

        private class WaitReply { public int Channel; public int MsgNo; }

        // Handle table: a released or unknown handle reads as null
        private static readonly Dictionary<long, object> s_Handles = new Dictionary<long, object>();
        private static long s_LastHandle;

        private static IntPtr NewHandle(object target)
        {
            lock (s_Handles)
            {
                s_Handles[++s_LastHandle] = target;
                return new IntPtr(s_LastHandle);
            }
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            object target;
            lock (s_Handles)
            {
                s_Handles.TryGetValue(handle.ToInt64(), out target);
            }
            return target as T;
        }

        private static void FreeHandle(IntPtr handle)
        {
            lock (s_Handles)
            {
                s_Handles.Remove(handle.ToInt64());
            }
        }

        private static IntPtr NewFrame(byte[] payload, int msgNo)
        {
            // zero-terminated, so the payload also reads as an ANSI string
            Frame frame = new Frame { Payload = Marshal.AllocHGlobal(payload.Length + 1), Size = payload.Length, MsgNo = msgNo };
            Marshal.Copy(payload, 0, frame.Payload, payload.Length);
            Marshal.WriteByte(frame.Payload, payload.Length, 0);
            return NewHandle(frame);
        }

        private static void FreeFrame(IntPtr handle)
        {
            Frame frame = Get<Frame>(handle);
            if (frame == null) return;
            Marshal.FreeHGlobal(frame.Payload);
            FreeHandle(handle);
        }

        private static object Call<T>(IntPtr function, params object[] args)
        {
            return Marshal.GetDelegateForFunctionPointer(function, typeof(T)).DynamicInvoke(args);
        }

        #region Context
        public static IntPtr vortex_ctx_new() { return NewHandle(new Context()); }

        public static bool vortex_init_ctx(IntPtr ctx) { return Get<Context>(ctx) != null; }

        public static void vortex_exit_ctx(IntPtr ctx, bool freeCtx) { if (freeCtx) vortex_ctx_free(ctx); }

        public static void vortex_ctx_free(IntPtr ctx) { if (Get<Context>(ctx) != null) FreeHandle(ctx); }

        /// <summary>Only a listener accepts connections; this library only connects, so the handler is never called.</summary>
        public static void vortex_listener_set_on_connection_accepted(IntPtr ctx, IntPtr onAccepted, IntPtr data) { }

        public static void vortex_connection_timeout(IntPtr ctx, long microSeconds) { Get<Context>(ctx).TimeoutMicroSeconds = microSeconds; }

        public static bool vortex_profiles_register(IntPtr ctx, string uri, IntPtr start, IntPtr startData, IntPtr close, IntPtr closeData, IntPtr received, IntPtr receivedData)
        {
            Profile profile = GetProfile(ctx, uri);
            profile.Close = close; profile.CloseData = closeData; profile.Received = received; profile.ReceivedData = receivedData;
            return true;
        }

        public static bool vortex_profiles_register_extended_start(IntPtr ctx, string uri, IntPtr start, IntPtr data)
        {
            Profile profile = GetProfile(ctx, uri);
            profile.Start = start; profile.StartData = data;
            return true;
        }

        private static Profile GetProfile(IntPtr ctx, string uri)
        {
            Context context = Get<Context>(ctx);
            Profile profile;
            if (!context.Profiles.TryGetValue(uri, out profile)) context.Profiles[uri] = profile = new Profile();
            return profile;
        }
        #endregion

        #region Connection
        public static IntPtr vortex_connection_new(IntPtr ctx, string host, string port, IntPtr onConnected, IntPtr data)
        {
            Connection cnx = new Connection { Context = Get<Context>(ctx) };
            cnx.Handle = NewHandle(cnx);
            try
            {
                // connects on a thread of its own: ConnectAsync completes on the thread pool, which
                // other work in the process may keep busy past the timeout
                TcpClient client = new TcpClient();
                int portNumber = int.Parse(port);
                Thread connecting = new Thread(() =>
                {
                    try { client.Connect(host, portNumber); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true, Name = "Vortex connect" };
                connecting.Start();
                if (!connecting.Join(cnx.Context.TimeoutMs) || !client.Connected)
                {
                    client.Close();
                    return cnx.Handle;
                }
                cnx.Session = new BeepSession(client, true, cnx.Context.Profiles.Keys);
                cnx.Session.MessageReceived = frame => OnMessage(cnx, frame);
                cnx.Session.StartRequested = (number, profile, content) => OnStart(cnx, number, profile, content);
                cnx.Session.ChannelClosed = number => OnClosed(cnx, number);
                cnx.Session.Start();
                if (!cnx.Session.WaitGreeting(cnx.Context.TimeoutMs)) cnx.Session.Close();
            }
            catch (Exception e)
            {
                if (!(e is SocketException || e.InnerException is SocketException)) throw;
            }
            return cnx.Handle;
        }

        public static bool vortex_connection_is_ok(IntPtr connection, bool freeOnFail)
        {
            Connection cnx = Get<Connection>(connection);
            bool ok = cnx != null && cnx.Session != null && cnx.Session.IsOk;
            if (!ok && freeOnFail && cnx != null) vortex_connection_close(connection);
            return ok;
        }

        public static bool vortex_connection_is_profile_supported(IntPtr connection, string uri)
        {
            Connection cnx = Get<Connection>(connection);
            return cnx != null && cnx.Session != null && cnx.Session.RemoteProfiles.Contains(uri);
        }

        public static bool vortex_connection_pop_channel_error(IntPtr connection, IntPtr code, IntPtr message)
        {
            Connection cnx = Get<Connection>(connection);
            if (cnx == null) return false;
            lock (cnx.Errors)
            {
                if (cnx.Errors.Count == 0) return false;
                KeyValuePair<int, string> error = cnx.Errors.Dequeue();
                Marshal.WriteInt32(code, error.Key);
                // released by the caller through axl_free
                Marshal.WriteIntPtr(message, Marshal.StringToHGlobalAnsi(error.Value));
                return true;
            }
        }

        public static void vortex_connection_shutdown(IntPtr connection)
        {
            Connection cnx = Get<Connection>(connection);
            if (cnx != null && cnx.Session != null) cnx.Session.Close();
        }

        public static bool vortex_connection_close(IntPtr connection)
        {
            Connection cnx = Get<Connection>(connection);
            if (cnx == null) return false;
            if (cnx.Session != null && cnx.Session.IsOk)
            {
                foreach (Channel channel in cnx.Channels.Values.Where(c => c.Opened).ToList())
                {
                    vortex_channel_close(channel.Handle, IntPtr.Zero);
                }
            }
            if (cnx.Session != null) cnx.Session.Close();
            foreach (Channel channel in cnx.Channels.Values) FreeHandle(channel.Handle);
            foreach (IntPtr frame in cnx.Frames) FreeFrame(frame);
            FreeHandle(connection);
            return true;
        }
        #endregion

        #region Channels
        public static IntPtr vortex_channel_new(IntPtr connection, int number, string profile, IntPtr close, IntPtr closeData, IntPtr received, IntPtr receivedData, IntPtr onCreated, IntPtr data)
        {
            return vortex_channel_new_full(connection, number, IntPtr.Zero, profile, 0, null, 0, close, closeData, received, receivedData, onCreated, data);
        }

        public static IntPtr vortex_channel_new_full(IntPtr connection, int number, IntPtr serverName, string profile, int encoding, string content, int contentSize,
            IntPtr close, IntPtr closeData, IntPtr received, IntPtr receivedData, IntPtr onCreated, IntPtr data)
        {
            Connection cnx = Get<Connection>(connection);
            if (cnx == null || cnx.Session == null || !cnx.Session.IsOk) return IntPtr.Zero;
            if (number == 0) number = cnx.Session.NextChannel();
            string piggyback = content == null ? null : content.Substring(0, Math.Min(contentSize, content.Length));
            BeepFrame reply;
            try
            {
                reply = cnx.Session.StartChannel(number, profile, piggyback, cnx.Context.TimeoutMs);
            }
            catch (System.IO.IOException)
            {
                reply = null;
            }
            if (reply == null || reply.Type != "RPY")
            {
                lock (cnx.Errors)
                {
                    cnx.Errors.Enqueue(reply == null
                        ? new KeyValuePair<int, string>(451, "no reply to the channel start")
                        : new KeyValuePair<int, string>(550, reply.Text));
                }
                return IntPtr.Zero;
            }
            Channel channel = AddChannel(cnx, number, profile);
            string replied = System.Text.RegularExpressions.Regex.Match(reply.Text, "<!\\[CDATA\\[(.*?)\\]\\]>", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            if (replied.Length > 0)
            {
                channel.Piggyback = NewFrame(Encoding.GetEncoding(1252).GetBytes(replied), reply.MsgNo);
                cnx.Frames.Add(channel.Piggyback);
            }
            return channel.Handle;
        }

        private static Channel AddChannel(Connection cnx, int number, string profile)
        {
            Channel channel = new Channel { Number = number, Profile = profile, Connection = cnx, Opened = true };
            channel.Handle = NewHandle(channel);
            lock (cnx.Channels)
            {
                cnx.Channels[number] = channel;
            }
            return channel;
        }

        public static bool vortex_channel_is_opened(IntPtr channel)
        {
            Channel ch = Get<Channel>(channel);
            return ch != null && ch.Opened && ch.Connection.Session.IsOk;
        }

        public static bool vortex_channel_close(IntPtr channel, IntPtr onClosed)
        {
            Channel ch = Get<Channel>(channel);
            if (ch == null || !ch.Opened) return false;
            try
            {
                ch.Opened = !ch.Connection.Session.CloseChannel(ch.Number, ch.Connection.Context.TimeoutMs);
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            return !ch.Opened;
        }

        public static bool vortex_channel_have_piggyback(IntPtr channel)
        {
            Channel ch = Get<Channel>(channel);
            return ch != null && ch.Piggyback != IntPtr.Zero;
        }

        public static IntPtr vortex_channel_get_piggyback(IntPtr channel)
        {
            Channel ch = Get<Channel>(channel);
            return ch == null ? IntPtr.Zero : ch.Piggyback;
        }
        #endregion

        #region Messages
        public static IntPtr vortex_channel_create_wait_reply() { return NewHandle(new WaitReply { MsgNo = -1 }); }

        public static void vortex_channel_free_wait_reply(IntPtr waitReply) { if (Get<WaitReply>(waitReply) != null) FreeHandle(waitReply); }

        public static bool vortex_channel_send_msg_and_wait(IntPtr channel, byte[] message, int size, IntPtr msgNo, IntPtr waitReply)
        {
            Channel ch = Get<Channel>(channel);
            WaitReply wait = Get<WaitReply>(waitReply);
            if (ch == null || wait == null || !vortex_channel_is_opened(channel)) return false;
            wait.Channel = ch.Number;
            try
            {
                wait.MsgNo = ch.Connection.Session.Send(ch.Number, message.Take(size).ToArray());
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            if (msgNo != IntPtr.Zero) Marshal.WriteInt32(msgNo, wait.MsgNo);
            return true;
        }

        /// <summary>Blocks until the reply to the message sent with waitReply arrives (or the connection timeout).</summary>
        public static IntPtr vortex_channel_wait_reply(IntPtr channel, int msgNo, IntPtr waitReply)
        {
            Channel ch = Get<Channel>(channel);
            WaitReply wait = Get<WaitReply>(waitReply);
            if (ch == null || wait == null || wait.MsgNo < 0) return IntPtr.Zero;
            BeepFrame reply = ch.Connection.Session.WaitReply(wait.Channel, wait.MsgNo, ch.Connection.Context.TimeoutMs);
            if (reply == null) return IntPtr.Zero;
            IntPtr frame = NewFrame(reply.Payload, reply.MsgNo);
            ch.Connection.Frames.Add(frame);
            return frame;
        }

        public static bool vortex_channel_send_msg(IntPtr channel, string message, IntPtr size, IntPtr msgNo)
        {
            Channel ch = Get<Channel>(channel);
            if (ch == null || !vortex_channel_is_opened(channel)) return false;
            int sent;
            try
            {
                sent = ch.Connection.Session.Send(ch.Number, Encoding.GetEncoding(1252).GetBytes(message.Substring(0, (int)size)));
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            if (msgNo != IntPtr.Zero) Marshal.WriteInt32(msgNo, sent);
            return true;
        }

        public static bool vortex_channel_send_err(IntPtr channel, string message, IntPtr size, int msgNo)
        {
            Channel ch = Get<Channel>(channel);
            if (ch == null || !vortex_channel_is_opened(channel)) return false;
            return TryReply(ch, "ERR", msgNo, Encoding.GetEncoding(1252).GetBytes(message.Substring(0, (int)size)));
        }

        public static bool vortex_channel_send_rpy(IntPtr channel, IntPtr message, int size, int msgNo)
        {
            Channel ch = Get<Channel>(channel);
            if (ch == null || !vortex_channel_is_opened(channel)) return false;
            byte[] payload = new byte[size];
            Marshal.Copy(message, payload, 0, size);
            return TryReply(ch, "RPY", msgNo, payload);
        }

        private static bool TryReply(Channel ch, string type, int msgNo, byte[] payload)
        {
            try
            {
                ch.Connection.Session.Reply(type, ch.Number, msgNo, payload);
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
        }

        public static IntPtr vortex_frame_get_payload(IntPtr frame)
        {
            Frame f = Get<Frame>(frame);
            return f == null ? IntPtr.Zero : f.Payload;
        }

        public static int vortex_frame_get_payload_size(IntPtr frame)
        {
            Frame f = Get<Frame>(frame);
            return f == null ? 0 : f.Size;
        }

        public static int vortex_frame_get_msgno(IntPtr frame)
        {
            Frame f = Get<Frame>(frame);
            return f == null ? -1 : f.MsgNo;
        }
        #endregion

        #region Peer requests (reader thread)
        private static string OnStart(Connection cnx, int number, string uri, string content)
        {
            Profile profile;
            if (!cnx.Context.Profiles.TryGetValue(uri, out profile)) return null;
            if (profile.Start != IntPtr.Zero
                && !(bool)Call<StartChannelExtendedHandler>(profile.Start, uri, number, cnx.Handle, null, content, IntPtr.Zero, 0, profile.StartData))
            {
                return null;
            }
            AddChannel(cnx, number, uri);
            return "";
        }

        private static void OnMessage(Connection cnx, BeepFrame message)
        {
            Channel channel;
            Profile profile;
            lock (cnx.Channels)
            {
                cnx.Channels.TryGetValue(message.Channel, out channel);
            }
            if (channel == null || !cnx.Context.Profiles.TryGetValue(channel.Profile, out profile) || profile.Received == IntPtr.Zero) return;
            // the frame only lives during the handler, as with the library
            IntPtr frame = NewFrame(message.Payload, message.MsgNo);
            try
            {
                Call<FrameReceivedHandler>(profile.Received, channel.Handle, cnx.Handle, frame, profile.ReceivedData);
            }
            finally
            {
                FreeFrame(frame);
            }
        }

        private static void OnClosed(Connection cnx, int number)
        {
            Channel channel;
            Profile profile;
            lock (cnx.Channels)
            {
                if (!cnx.Channels.TryGetValue(number, out channel)) return;
            }
            channel.Opened = false;
            if (cnx.Context.Profiles.TryGetValue(channel.Profile, out profile) && profile.Close != IntPtr.Zero)
            {
                Call<CloseChannelHandler>(profile.Close, number, cnx.Handle, profile.CloseData);
            }
        }
        #endregion
    }
}
