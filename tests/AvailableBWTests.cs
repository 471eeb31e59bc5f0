/*
 * Checks PTR measurement both end to end on loopback and in its arithmetic. The end-to-end test
 * first drives the server's control protocol by hand with an oversized announcement, a non-numeric
 * count, a train longer than a record buffer and a client that resets mid-train. It then requires
 * a full client measurement to give a finite positive bandwidth and the server's UDP sockets to
 * close after it stops. The unit tests trace get_dst_gap, get_ptr and turning_point on hand-built
 * records. Another checks that PTRClient.Start returns false without raising when nothing listens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MassTools;
using MassTools.NetworkAwareness.AvailableBW;
using Xunit;

namespace Masslets.Tests
{
    public class AvailableBWTests
    {
        // announces a train to the server by hand; gives the UDP port of its reply, 0 if none
        static int Announce(Socket control, string count)
        {
            // Receive throws SocketException after five seconds of silence, so a server that never
            // answers fails the test instead of hanging it.
            control.ReceiveTimeout = 5000;
            control.Connect(IPAddress.Loopback, Common.START_PORT + 1);
            control.Send(Encoding.ASCII.GetBytes("$START$" + count + "$"));
            byte[] reply = new byte[64];
            // One Receive is taken as the whole reply. For example, "$READY$$5001$".Split('$')
            // gives "", "READY", "", "5001", "", so index 3 is the port. A closed connection reads
            // as an empty string and yields 0.
            string ready = Encoding.ASCII.GetString(reply, 0, control.Receive(reply));
            return ready.StartsWith("$READY$$") ? Int32.Parse(ready.Split('$')[3]) : 0;
        }

        static void SendTrain(int port, int packets)
        {
            // Each datagram is one byte holding its sequence number, as in PTRClient's first byte;
            // from 256 on the byte wraps back to 0.
            using (UdpClient udp = new UdpClient())
                for (int i = 0; i < packets; i++)
                {
                    udp.Send(new byte[] { (byte)i }, 1, new IPEndPoint(IPAddress.Loopback, port));
                    Thread.Sleep(1);
                }
        }

        [Fact]
        public void MeasuresAgainstTheServerOnLoopback()
        {
            AvailableBW_PTR server = new AvailableBW_PTR();
            AvailableBW_PTR client = new AvailableBW_PTR();
            double bw = 0;
            ManualResetEvent ready = new ManualResetEvent(false);
            server.StartServer();
            try
            {
                // Gives StartServer's listener time to come up before the first connection.
                Thread.Sleep(500);
                // clients the server turns away or cuts short, after which it still measures
                using (Socket control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // a message that fills the server's buffer
                    control.Connect(IPAddress.Loopback, Common.START_PORT + 1);
                    // 7 + 1016 + 1 = 1024 bytes; the socket is then closed without reading any
                    // reply.
                    control.Send(Encoding.ASCII.GetBytes("$START$" + new string('0', 1016) + "$"));
                }
                using (Socket control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    Assert.Equal(0, Announce(control, "x"));
                using (Socket control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // more packets than the 256 records a train holds
                    SendTrain(Announce(control, "300"), 300);
                    byte[] header = new byte[6];
                    // 3072 bytes for the 256-record cap is 12 bytes per record; "$3072$" is
                    // exactly the 6 bytes read.
                    Assert.Equal("$3072$", Encoding.ASCII.GetString(header, 0, control.Receive(header)));
                }
                using (Socket control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // a client that drops its control connection before its train ends
                    int port = Announce(control, "5");
                    // With lingering on and a zero timeout, Close resets the connection instead of
                    // closing it in order, so the train that follows arrives with no control
                    // connection left.
                    control.LingerState = new LingerOption(true, 0);
                    control.Close();
                    SendTrain(port, 5);
                }
                client.SetRemoteAddr("127.0.0.1");
                client.SetInterval(500);
                client.AddSubscriber(delegate(object sender, MassToolEventArgs e)
                {
                    bw = e.mData;
                    ready.Set();
                });
                Assert.True(client.Start());
                // The handler sets the event, so this waits up to 20 seconds for the first result.
                Assert.True(ready.WaitOne(20000));
            }
            finally
            {
                // Both are stopped even after a failed assertion, so their ports are not left
                // bound.
                client.Stop();
                server.StopServer();
            }
            // get_ptr divides by the train's tick span, so equal first and last ticks would give
            // infinity, which a positive check alone would pass.
            Assert.True(bw > 0 && !double.IsInfinity(bw), "bandwidth " + bw);
            // once stopped, the server's receiving loops end and close their UDP sockets
            Assert.True(SpinWait.SpinUntil(() => !File.ReadAllText("/proc/net/udp").Contains("00000000:28"), 3000));
        }

        /// <summary>
        /// Values pair up as tick then sequence number; an odd trailing value is dropped by the
        /// integer division.
        /// </summary>
        static Common.pkt_rcd_t[] Train(params long[] ticksAndSeqs)
        {
            Common.pkt_rcd_t[] record = new Common.pkt_rcd_t[ticksAndSeqs.Length / 2];
            for (int i = 0; i < record.Length; i++)
            {
                record[i].tick = ticksAndSeqs[2 * i];
                record[i].seq = (uint)ticksAndSeqs[2 * i + 1];
            }
            return record;
        }

        [Fact]
        public void DestinationGapAndPTRFollowTheRecords()
        {
            // ticks in microseconds; seq 2 was lost, so the gap 1 -> 3 is left out of the average
            Common.pkt_rcd_t[] record = Train(0, 0, 100, 1, 400, 3, 600, 4);
            // Only 0→1 (100 ticks) and 3→4 (200 ticks) count; 300 / 2 = 150 ticks, / 1000000 =
            // 0.00015 s.
            Assert.Equal(0.00015, PTRClient.get_dst_gap(record, 1000000), 9);
            // 3 gaps of 500 bytes in 600 us: 20 Mbit/s
            Assert.Equal(20, PTRClient.get_ptr(record, 500, 1000000), 9);
            // No consecutive pair means n is 0, which returns 0 instead of dividing by zero.
            Assert.Equal(0, PTRClient.get_dst_gap(Train(0, 0, 100, 2), 1000000));
        }

        [Fact]
        public void TurningPointIsWhereTheGapsMeet()
        {
            // These asserts bound TurningGapAdjustment: 0.00019 > 0 + adj, so adj < 0.00019, and
            // 0.00019 <= 0.0001 + adj, so adj >= 0.00009.
            Assert.False(PTRClient.turning_point(0, 0.00019));
            Assert.True(PTRClient.turning_point(0.0001, 0.00019));
            Assert.True(PTRClient.turning_point(0.0002, 0.00019));
        }

        [Fact]
        public void NoServerGivesFalseAndNoEvent()
        {
            PTRClient client = new PTRClient();
            bool raised = false;
            client.ABWReadyEvent += delegate { raised = true; };
            client.SetRemoteAddr("127.0.0.1");
            // With nothing on START_PORT + 1, Connect throws SocketException, which Start turns
            // into false before any event.
            Assert.False(client.Start());
            Assert.False(raised);
        }
    }
}
