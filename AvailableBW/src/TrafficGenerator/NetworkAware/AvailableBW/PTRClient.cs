using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

namespace MassTools.NetworkAwareness.AvailableBW
{
    /// <summary>
    /// Event args carrying the available bandwidth measured by the PTR client.
    /// </summary>
    public class PTREventArgs : EventArgs
    {
        /// <summary>
        /// The PTR estimate of the available bandwidth in Mbit/s.
        /// </summary>
        public double m_PTR_bw;

        public PTREventArgs(double bw)
        {
            m_PTR_bw = bw;
        }
    }

    /// <summary>
    /// The client half of the IGI/PTR prober. It sends packet trains to a PTRServer,
    /// widening their source gap until it meets the destination gap (the turning point),
    /// and reports the train's rate at the destination there (PTR).
    /// </summary>
    public class PTRClient
    {
        public delegate void ABWReadyEventHandler(object sender, PTREventArgs e);

        // Event
        public event ABWReadyEventHandler ABWReadyEvent;

        private string dst_addr;
        private int packet_size = Common.PacketSize;
        private int probe_num = Common.ProbeNum;
        private long tick_freq = 0;

        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(
           ref long x);
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(
           ref long x);

        public PTRClient()
        {
            QueryPerformanceFrequency(ref this.tick_freq);
        }

        public void SetRemoteAddr(string strAddr)
        {
            this.dst_addr = strAddr;
        }
        public void SetPacketSize(int n)
        {
            this.packet_size = n;
        }
        public void SetPacketNum(int n)
        {
            this.probe_num = Math.Min(n, Common.MaxProbeNum);
        }

        /// <summary>
        /// Run one measurement against the server and raise ABWReadyEvent with its result.
        /// Returns false, raising nothing, when the server can't be reached or doesn't answer.
        /// </summary>
        public bool Start()
        {
            double ptr_bw = 0;
            try
            {
                using (Socket control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // With this timeout, a server that stops answering makes Receive throw a
                    // SocketException, and Start then returns false.
                    control.ReceiveTimeout = Common.CLIENTTIMEOUT * 1000;
                    // Only START_PORT + 1 is tried, which is the first port the server attempts to
                    // bind.
                    control.Connect(this.dst_addr, Common.START_PORT + 1);
                    control.Send(Encoding.ASCII.GetBytes("$START$" + this.probe_num + "$"));
                    // reply: $READY$$<udp port>$
                    String[] reply = read_until(control, 4).Split('$');
                    probe.Connect(((IPEndPoint)control.RemoteEndPoint).Address, Int32.Parse(reply[3]));

                    // start with back-to-back packets
                    double src_gap = 0;
                    int phase = 0;
                    // The loop stops at the first turning point or after MaxPhaseNum (1024)
                    // trains. Trains with fewer than 2 records still count as phases.
                    while (ptr_bw == 0 && phase++ < Common.MaxPhaseNum)
                    {
                        send_train(probe, src_gap);
                        Common.pkt_rcd_t[] record = get_records(control);
                        if (record.Length < 2)
                            continue;
                        double dst_gap = get_dst_gap(record, this.tick_freq);
                        if (turning_point(src_gap, dst_gap))
                            ptr_bw = get_ptr(record, this.packet_size, this.tick_freq);
                        else
                            src_gap += (dst_gap - src_gap) / 2;
                    }
                }
            }
            catch (SocketException)
            {
                return false;
            }
            if (ptr_bw == 0)
                return false;
            if (ABWReadyEvent != null)
                ABWReadyEvent(this, new PTREventArgs(ptr_bw));
            return true;
        }

        /// <summary>
        /// The train is no faster than the path carries once its destination gap
        /// is no more than its source gap, within TurningGapAdjustment seconds.
        /// </summary>
        internal static bool turning_point(double src_gap, double dst_gap)
        {
            // For example, src 0.0005 s and dst 0.00055 s gives 0.00055 ≤ 0.0006, which is a
            // turning point.
            return dst_gap <= src_gap + Common.TurningGapAdjustment;
        }

        /// <summary>
        /// Average gap in seconds between packets of consecutive sequence numbers that arrived.
        /// </summary>
        internal static double get_dst_gap(Common.pkt_rcd_t[] record, long tick_freq)
        {
            long sum = 0;
            int n = 0;
            for (int i = 1; i < record.Length; i++)
            {
                // Only pairs with adjacent sequence numbers count, so a lost packet does not show
                // up as one long gap. With no such pair the result is 0, which always passes
                // turning_point.
                if (record[i].seq == record[i - 1].seq + 1)
                {
                    sum += record[i].tick - record[i - 1].tick;
                    n++;
                }
            }
            return n == 0 ? 0 : (double)sum / n / tick_freq;
        }

        /// <summary>
        /// The train's rate at the destination in Mbit/s.
        /// </summary>
        internal static double get_ptr(Common.pkt_rcd_t[] record, int packet_size, long tick_freq)
        {
            double span = (double)(record[record.Length - 1].tick - record[0].tick) / tick_freq;
            // For example, 500-byte packets with 60 records over 0.012 s give 500 × 8 × 59 / 0.012
            // / 10⁶ ≈ 19.67 Mbit/s.
            return packet_size * 8.0 * (record.Length - 1) / span / 1000000;
        }

        private long get_time()
        {
            long t = 0;
            QueryPerformanceCounter(ref t);
            return t;
        }

        // send probe_num packets, each carrying its sequence number in its first byte, src_gap seconds apart
        private void send_train(Socket probe, double src_gap)
        {
            byte[] packet = new byte[this.packet_size];
            long gap = (long)(src_gap * this.tick_freq);
            long next = this.get_time();
            for (int i = 0; i < this.probe_num; i++)
            {
                // Busy-waits on the performance counter because the gaps are well below the
                // millisecond resolution of a sleep. A gap of 0 sends back-to-back.
                while (this.get_time() < next)
                {
                }
                packet[0] = (byte)i;
                probe.Send(packet);
                next += gap;
            }
        }

        // read the server's answer to a train: $<bytes>$ and one record per packet that arrived
        private Common.pkt_rcd_t[] get_records(Socket control)
        {
            // "$720$" trimmed gives 720 bytes, which is 60 records of 12 bytes each. A size of 0
            // gives an empty array.
            int size = Int32.Parse(read_until(control, 2).Trim('$'));
            byte[] buf = new byte[size];
            for (int got = 0; got < size; )
                got += receive(control, buf, got, size - got);

            Common.pkt_rcd_t[] record = new Common.pkt_rcd_t[size / Common.pkt_rcd_t.Size()];
            byte[] one = new byte[Common.pkt_rcd_t.Size()];
            for (int i = 0; i < record.Length; i++)
            {
                Array.Copy(buf, i * one.Length, one, 0, one.Length);
                record[i].FromByteArray(one);
            }
            return record;
        }

        // read byte by byte up to the n-th '$', so that nothing after it is taken
        private static String read_until(Socket control, int n)
        {
            StringBuilder str = new StringBuilder();
            byte[] one = new byte[1];
            while (n > 0)
            {
                receive(control, one, 0, 1);
                str.Append((char)one[0]);
                if (one[0] == '$')
                    n--;
            }
            return str.ToString();
        }

        private static int receive(Socket control, byte[] buf, int offset, int size)
        {
            int n = control.Receive(buf, offset, size, SocketFlags.None);
            // A return of 0 means the server closed the connection. It is raised as a
            // SocketException so that Start's catch returns false.
            if (n <= 0)
                throw new SocketException((int)SocketError.ConnectionReset);
            return n;
        }
    }
}
