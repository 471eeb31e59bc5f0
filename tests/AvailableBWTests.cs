using System;
using System.IO;
using System.Threading;
using MassTools;
using MassTools.NetworkAwareness.AvailableBW;
using Xunit;

namespace Masslets.Tests
{
    public class AvailableBWTests
    {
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
                client.SetRemoteAddr("127.0.0.1");
                client.SetInterval(500);
                client.AddSubscriber(delegate(object sender, MassToolEventArgs e)
                {
                    bw = e.mData;
                    ready.Set();
                });
                Assert.True(client.Start());
                Assert.True(ready.WaitOne(20000));
            }
            finally
            {
                client.Stop();
                server.StopServer();
            }
            Assert.True(bw > 0 && !double.IsInfinity(bw), "bandwidth " + bw);
            // once stopped, the server's receiving loop ends and closes its UDP socket
            string bound = "00000000:" + (Common.START_PORT + 2).ToString("X4");
            Assert.True(SpinWait.SpinUntil(() => !File.ReadAllText("/proc/net/udp").Contains(bound), 3000));
        }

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
            Assert.Equal(0.00015, PTRClient.get_dst_gap(record, 1000000), 9);
            // 3 gaps of 500 bytes in 600 us: 20 Mbit/s
            Assert.Equal(20, PTRClient.get_ptr(record, 500, 1000000), 9);
            Assert.Equal(0, PTRClient.get_dst_gap(Train(0, 0, 100, 2), 1000000));
        }

        [Fact]
        public void TurningPointIsWhereTheGapsMeet()
        {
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
            Assert.False(client.Start());
            Assert.False(raised);
        }
    }
}
