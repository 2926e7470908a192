// Stand-in for the Winbox front-end: a BEEP listener on 127.0.0.1 offering the IDENTPC, PC2FR and
// FR2PC profiles. It accepts the supervisor's IDENTPC channel (piggyback = PC number) and PC2FR
// channels, keeps each PC2FR message and answers "<ok />"; SendToPc opens an FR2PC channel and sends
// one LacbusPC frame to the supervisor.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galdabex.Lansario.Framework.BeepProtocol;

namespace BeepWinbox
{
    public class WinboxStandIn : IDisposable
    {
        public const string ProfileIdentPc = "http://vendor.example/Lacbus-PC/IDENTPC";
        public const string ProfilePcToFr = "http://vendor.example/Lacbus-PC/PC2FR";
        public const string ProfileFrToPc = "http://vendor.example/Lacbus-PC/FR2PC";
        private const int TIMEOUT = 5000;

        private readonly TcpListener m_Listener;
        private BeepSession m_Session;

        /// <summary>Messages received from the supervisor on PC2FR channels.</summary>
        public readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();

        /// <summary>PC number given when the supervisor opened IDENTPC.</summary>
        public string PcNumber { get; private set; }

        public int Port { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

        public WinboxStandIn(int port)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Winbox stand-in" }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    BeepSession session = new BeepSession(m_Listener.AcceptTcpClient(), false, new[] { ProfileIdentPc, ProfilePcToFr, ProfileFrToPc });
                    session.StartRequested = (channel, profile, content) =>
                    {
                        if (profile == ProfileIdentPc) PcNumber = content;
                        return profile == ProfileIdentPc || profile == ProfilePcToFr ? "" : null;
                    };
                    session.MessageReceived = frame =>
                    {
                        Received.Add(frame.Payload);
                        session.Reply("RPY", frame.Channel, frame.MsgNo, Encoding.ASCII.GetBytes("<ok />"));
                    };
                    session.Start();
                    m_Session = session;
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Sends a frame to the supervisor on a new FR2PC channel; returns its reply text (null if none).</summary>
        public string SendToPc(byte[] frame)
        {
            BeepSession session = m_Session;
            int channel = session.NextChannel();
            BeepFrame started = session.StartChannel(channel, ProfileFrToPc, null, TIMEOUT);
            if (started == null || started.Type != "RPY") return null;
            BeepFrame reply = session.WaitReply(channel, session.Send(channel, frame), TIMEOUT);
            session.CloseChannel(channel, TIMEOUT);
            return reply == null ? null : reply.Text;
        }

        public void Dispose()
        {
            m_Listener.Stop();
            if (m_Session != null) m_Session.Close();
        }
    }
}
