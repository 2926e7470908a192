// Stand-in for the BEEP session layer of libvortex-1.1 (RFC 3080 frames over TCP, channel 0 greeting,
// start and close). Both ends use it: the VortexWrapperNativeMethods stand-in (initiator) and the
// Winbox stand-in (listener). Frames carry no MIME headers; no SEQ window is managed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galdabex.Lansario.Framework.BeepProtocol
{
    public class BeepFrame
    {
        public string Type;
        public int Channel;
        public int MsgNo;
        public byte[] Payload;

        public string Text
        {
            get { return Encoding.GetEncoding(1252).GetString(Payload); }
        }
    }

    public class BeepSession
    {
        private readonly TcpClient m_Client;
        private readonly Stream m_Stream;
        private readonly bool m_Initiator;
        private readonly object m_WriteLock = new object();
        private readonly Dictionary<int, int> m_SeqNo = new Dictionary<int, int>();
        private readonly Dictionary<int, int> m_MsgNo = new Dictionary<int, int>();
        private readonly Dictionary<string, BeepFrame> m_Replies = new Dictionary<string, BeepFrame>();
        private readonly ManualResetEvent m_Greeting = new ManualResetEvent(false);
        private int m_NextChannel;

        /// <summary>Profiles announced by the peer's greeting.</summary>
        public List<string> RemoteProfiles = new List<string>();

        /// <summary>MSG received on a channel other than 0.</summary>
        public Action<BeepFrame> MessageReceived;
        /// <summary>Start request (channel, profile, content): returns the reply content ("" for none) or null to refuse.</summary>
        public Func<int, string, string, string> StartRequested;
        /// <summary>The peer closed a channel.</summary>
        public Action<int> ChannelClosed;

        public bool IsOk { get; private set; }

        public BeepSession(TcpClient client, bool initiator, IEnumerable<string> profiles)
        {
            m_Client = client;
            m_Stream = client.GetStream();
            m_Initiator = initiator;
            m_NextChannel = initiator ? 1 : 2;
            IsOk = true;

            StringBuilder greeting = new StringBuilder("<greeting>");
            foreach (string profile in profiles)
            {
                greeting.AppendFormat("<profile uri='{0}' />", profile);
            }
            greeting.Append("</greeting>");
            Write("RPY", 0, 0, Encoding.ASCII.GetBytes(greeting.ToString()));
        }

        /// <summary>Starts reading the peer's frames; call it once the handlers are set.</summary>
        public void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "BeepSession reader" }.Start();
        }

        public bool WaitGreeting(int timeoutMs)
        {
            return m_Greeting.WaitOne(timeoutMs) && IsOk;
        }

        public int NextChannel()
        {
            return Interlocked.Add(ref m_NextChannel, 2) - 2;
        }

        /// <summary>Sends a MSG and returns its message number.</summary>
        public int Send(int channel, byte[] payload)
        {
            int msgNo;
            lock (m_MsgNo)
            {
                m_MsgNo.TryGetValue(channel, out msgNo);
                m_MsgNo[channel] = msgNo + 1;
            }
            Write("MSG", channel, msgNo, payload);
            return msgNo;
        }

        /// <summary>Waits the RPY or ERR to a MSG; null on timeout or lost connection.</summary>
        public BeepFrame WaitReply(int channel, int msgNo, int timeoutMs)
        {
            string key = channel + "/" + msgNo;
            DateTime limit = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (m_Replies)
            {
                BeepFrame reply;
                while (!m_Replies.TryGetValue(key, out reply))
                {
                    int left = (int)(limit - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !IsOk)
                    {
                        return null;
                    }
                    Monitor.Wait(m_Replies, left);
                }
                m_Replies.Remove(key);
                return reply;
            }
        }

        public void Reply(string type, int channel, int msgNo, byte[] payload)
        {
            Write(type, channel, msgNo, payload);
        }

        /// <summary>Asks the peer to start a channel; the reply is RPY (profile) or ERR (error).</summary>
        public BeepFrame StartChannel(int channel, string profile, string content, int timeoutMs)
        {
            string body = string.IsNullOrEmpty(content)
                ? string.Format("<start number='{0}'><profile uri='{1}' /></start>", channel, profile)
                : string.Format("<start number='{0}'><profile uri='{1}'><![CDATA[{2}]]></profile></start>", channel, profile, content);
            return WaitReply(0, Send(0, Encoding.ASCII.GetBytes(body)), timeoutMs);
        }

        public bool CloseChannel(int channel, int timeoutMs)
        {
            BeepFrame reply = WaitReply(0, Send(0, Encoding.ASCII.GetBytes(string.Format("<close number='{0}' code='200' />", channel))), timeoutMs);
            return reply != null && reply.Type == "RPY";
        }

        public void Close()
        {
            IsOk = false;
            m_Client.Close();
            lock (m_Replies)
            {
                Monitor.PulseAll(m_Replies);
            }
        }

        /// <summary>Throws IOException once the connection is lost.</summary>
        private void Write(string type, int channel, int msgNo, byte[] payload)
        {
            lock (m_WriteLock)
            {
                if (!IsOk) throw new IOException("BEEP connection closed");
                int seqNo;
                m_SeqNo.TryGetValue(channel, out seqNo);
                m_SeqNo[channel] = seqNo + payload.Length;
                byte[] header = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} . {3} {4}\r\n", type, channel, msgNo, (uint)seqNo, payload.Length));
                byte[] trailer = Encoding.ASCII.GetBytes("END\r\n");
                m_Stream.Write(header, 0, header.Length);
                m_Stream.Write(payload, 0, payload.Length);
                m_Stream.Write(trailer, 0, trailer.Length);
                m_Stream.Flush();
            }
        }

        private BeepFrame ReadFrame()
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = m_Stream.ReadByte()) != '\n')
            {
                if (b < 0) return null;
                if (b != '\r') line.Append((char)b);
            }
            string[] fields = line.ToString().Split(' ');
            if (fields[0] == "SEQ") return ReadFrame();
            BeepFrame frame = new BeepFrame { Type = fields[0], Channel = int.Parse(fields[1]), MsgNo = int.Parse(fields[2]) };
            frame.Payload = new byte[int.Parse(fields[5])];
            ReadExactly(frame.Payload);
            byte[] trailer = new byte[5];
            ReadExactly(trailer);
            if (Encoding.ASCII.GetString(trailer) != "END\r\n") throw new InvalidDataException("BEEP frame trailer missing");
            return frame;
        }

        private void ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = m_Stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }

        private void ReadLoop()
        {
            try
            {
                BeepFrame frame;
                while ((frame = ReadFrame()) != null)
                {
                    if (frame.Type == "MSG" && frame.Channel == 0)
                    {
                        OnManagement(frame);
                    }
                    else if (frame.Type == "MSG")
                    {
                        if (MessageReceived != null) MessageReceived(frame);
                    }
                    else if (frame.Channel == 0 && frame.MsgNo == 0 && !m_Greeting.WaitOne(0))
                    {
                        foreach (Match m in Regex.Matches(frame.Text, "uri='([^']*)'")) RemoteProfiles.Add(m.Groups[1].Value);
                        m_Greeting.Set();
                    }
                    else
                    {
                        lock (m_Replies)
                        {
                            m_Replies[frame.Channel + "/" + frame.MsgNo] = frame;
                            Monitor.PulseAll(m_Replies);
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            IsOk = false;
            m_Greeting.Set();
            lock (m_Replies)
            {
                Monitor.PulseAll(m_Replies);
            }
        }

        private void OnManagement(BeepFrame frame)
        {
            string text = frame.Text;
            Match start = Regex.Match(text, "<start number='(\\d+)'.*?<profile uri='([^']*)'\\s*(?:/>|>(?:<!\\[CDATA\\[(.*?)\\]\\]>)?</profile>)", RegexOptions.Singleline);
            Match close = Regex.Match(text, "<close number='(\\d+)'");
            if (start.Success)
            {
                int channel = int.Parse(start.Groups[1].Value);
                string profile = start.Groups[2].Value;
                string reply = StartRequested != null ? StartRequested(channel, profile, start.Groups[3].Value) : null;
                if (reply == null)
                {
                    Reply("ERR", 0, frame.MsgNo, Encoding.ASCII.GetBytes("<error code='550'>profile not accepted</error>"));
                }
                else
                {
                    Reply("RPY", 0, frame.MsgNo, Encoding.ASCII.GetBytes(reply.Length == 0
                        ? string.Format("<profile uri='{0}' />", profile)
                        : string.Format("<profile uri='{0}'><![CDATA[{1}]]></profile>", profile, reply)));
                }
            }
            else if (close.Success)
            {
                if (ChannelClosed != null) ChannelClosed(int.Parse(close.Groups[1].Value));
                Reply("RPY", 0, frame.MsgNo, Encoding.ASCII.GetBytes("<ok />"));
            }
            else
            {
                Reply("ERR", 0, frame.MsgNo, Encoding.ASCII.GetBytes("<error code='500'>unknown request</error>"));
            }
        }
    }
}
