using System.Collections.Concurrent;
using System.Threading;
using BeepWinbox;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.LacbusPcManager;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Xunit;

namespace Lansario.Tests.Protocol
{
    /// <summary>
    /// The supervisor link (LacbusPcMng over BpProtocol) against the Winbox stand-in, through the
    /// Vortex (BEEP) stand-in.
    /// </summary>
    public class LacbusPcMngTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)] // an open request while already connected leaves the close to be handled
        public void Connect_SendToWinbox_ReceiveFromWinbox(bool openTwice)
        {
            byte[] toWinbox = { 33, 1, 1, 0x43, 0, 12, 0xAA, 0xBB };
            byte[] fromWinbox = { 33, 1, 1, 0x45, 0, 12, 0x01, 0x02, 0x03 };

            using (WinboxStandIn winbox = new WinboxStandIn(0))
            {
                LacbusPcMng manager = new LacbusPcMng();
                BlockingCollection<ConnexionState> states = new BlockingCollection<ConnexionState>();
                BlockingCollection<LacbusPcMsg> received = new BlockingCollection<LacbusPcMsg>();
                manager.CnxEstablishEventHandler += (s, e) => states.Add(e.Data.ConnexionState);
                manager.RaiseRvcMsgEvent += (s, e) => received.Add(e.Data);
                try
                {
                    manager.Initialize(false);
                    Assert.True(manager.OpenConnexion(new ConnexionParameters { HostAddress = "127.0.0.1", HostPort = winbox.Port }, 2, out int err));
                    Assert.True(states.TryTake(out ConnexionState state, 20000));
                    Assert.Equal(ConnexionState.Opened, state);
                    Assert.Equal("2", winbox.PcNumber);

                    Assert.True(manager.SendMsg(new LacbusPcMsg(toWinbox), out err));
                    Assert.True(winbox.Received.TryTake(out byte[] sent, 5000));
                    Assert.Equal(toWinbox, sent);

                    Assert.Equal("<ok />", winbox.SendToPc(fromWinbox));
                    Assert.True(received.TryTake(out LacbusPcMsg msg, 5000));
                    Assert.Equal(fromWinbox, msg.Stream);

                    if (openTwice)
                        manager.OpenConnexion(new ConnexionParameters { HostAddress = "127.0.0.1", HostPort = winbox.Port }, 2, out err);
                    manager.CloseConnexion();
                    Assert.True(states.TryTake(out state, 20000));
                    Assert.Equal(ConnexionState.Failure, state);
                }
                finally
                {
                    manager.StopDmd();
                }
            }
        }
    }
}
