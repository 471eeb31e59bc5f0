/*
 * Measures available bandwidth with a timer-driven probe client, and hosts the matching receiver
 * that timestamps probe packets. AvailableBW_PTR starts a new PTRClient on every timer tick and
 * passes each bandwidth result on to its DataReadyEvent subscribers; it can also run a PTRServer
 * on a background thread. PTRServer accepts TCP control connections carrying "$START$n$" and
 * answers "$READY$$port$", naming a UDP port. Each source/destination IP pair gets a filter_item
 * with its own receiving thread, which records a counter tick per datagram. When a phase ends,
 * that thread sends the records back over the control socket as "$size$" followed by 12-byte
 * records, while one static Mutex guards the client list and each phase reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace MassTools.NetworkAwareness.AvailableBW
{
    /// <summary>
    /// Declares no state or behaviour; its only member is a constructor that does nothing.
    /// </summary>
    class SetSignal
    {
        public SetSignal()
        {
        }
    }

    /// <summary>
    /// This class gives us an interface for executing the available bandwidth tool.
    /// It encapsulates the client.
    /// </summary>
    public class AvailableBW_PTR : MassTool
    {
        //--------------------------------------------//
        //   Data var
        //--------------------------------------------//

        // Event
        public event MassToolDataReadyEventHandler DataReadyEvent;

        /// <summary>
        /// System.Timers.Timer repeats by default, so after Start the Elapsed handler runs on a
        /// thread-pool thread once per interval until Stop.
        /// </summary>
        private System.Timers.Timer sendingTimer = null;
        // The destination address
        private string dst_addr;
        // The probe packets' size and number per train
        private int packet_size = Common.PacketSize;
        /// <summary>
        /// Defaults for each new client: 500-byte packets and 60 probes per train. The setters
        /// below change the values used from the next tick onward.
        /// </summary>
        private int packet_num = Common.ProbeNum;

        /// <summary>
        /// Assigned only inside serverfun on the thread created by StartServer, so StopServer
        /// relies on that thread having already run.
        /// </summary>
        private PTRServer mServer;

        //--------------------------------------------//
        //   Constructor
        //--------------------------------------------//

        /// <summary>
        /// Creates the tool with a probing interval of 5 seconds.
        /// </summary>
        public AvailableBW_PTR()
        {
            // The interval is 5000 ms, so the first probe starts 5 s after Start rather than
            // immediately; SetInterval replaces this value.
            sendingTimer = new System.Timers.Timer(5000);
            sendingTimer.Elapsed += new ElapsedEventHandler(sendingTimer_Elapsed);
        }

        //--------------------------------------------//
        //   Public
        //--------------------------------------------//

        /// <summary>
        /// Begin probing.
        /// </summary>
        public override bool Start()
        {
            // Only enables the timer; no probe runs until the first interval has elapsed.
            sendingTimer.Start();

            return true;
        }

        public override bool Stop()
        {
            // Stopping the timer prevents new clients from being created, but clients already
            // started by earlier ticks keep running and may still raise results.
            sendingTimer.Stop();

            return true;
        }

        /// <summary>
        /// Add a subscriber to the event list
        /// </summary>
        /// <param name="handler"></param>
        public void AddSubscriber(MassToolDataReadyEventHandler handler)
        {
            // Handlers accumulate; adding the same handler twice makes it run twice per result.
            DataReadyEvent += handler;
        }

        public void SetPacketSize(int n)
        {
            this.packet_size = n;
        }
        public void SetPacketNum(int n)
        {
            this.packet_num = n;
        }
        public void SetInterval(int millisecond)
        {
            // Changing Interval on a running System.Timers.Timer restarts its countdown from the
            // new value.
            this.sendingTimer.Interval = millisecond;
        }
		public void SetRemoteAddr(string strAddr)
		{
			// Read on every tick, so a new address applies to the next probe train.
			this.dst_addr = strAddr;
		}

        //PTR client
        /// <summary>
        /// Called when the client reports an available bandwidth result
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void client_ABWReadyEvent(Object sender, PTREventArgs e)
        {
            // We just relay the network statistics to our subscribers
            DataReadyEvent(this, new MassToolEventArgs(e.m_PTR_bw));
        }

        /// <summary>
        /// A fresh PTRClient is built per tick and never reused. Its result event is wired to
        /// client_ABWReadyEvent before Start, so a result produced during Start still reaches the
        /// subscribers.
        /// </summary>
        private void sendingTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            PTRClient PTR_client = new PTRClient();
            PTR_client.ABWReadyEvent += new PTRClient.ABWReadyEventHandler(client_ABWReadyEvent);
            PTR_client.SetRemoteAddr(this.dst_addr);
            PTR_client.SetPacketSize(this.packet_size);
            PTR_client.SetPacketNum(this.packet_num);
            PTR_client.Start();
        }

        //PTR server
        public void StartServer()
        {
            // PTRServer.Start blocks in its accept loop until Stop, so it runs on a dedicated
            // thread to keep StartServer non-blocking.
            Thread thread = new Thread(new ThreadStart(serverfun));
            thread.Start();
        }
        private void serverfun()
        {
            mServer = new PTRServer();
            mServer.Start();
        }
        public void StopServer()
        {
            // Setting the server's stop flag and closing its listener makes the blocked accept
            // loop on the server thread return.
            mServer.Stop();
        }
    }

    /// <summary>
    /// Answers probe clients. The main loop accepts control connections, and a separate thread per
    /// client pair collects UDP probes and reports their arrival ticks.
    /// </summary>
    class PTRServer
    {
        /// <summary>
        /// Static, so the client list is locked across every PTRServer in the process. A Mutex is
        /// owned by the thread that acquired it, which is why only the thread holding it releases
        /// it, including in get_packets' exception path.
        /// </summary>
        private static Mutex filter_mutex = new Mutex();
        /// <summary>
        /// Per-client state kept in a singly linked list through next and keyed by the source and
        /// destination IP strings of the control connection.
        /// </summary>
        class filter_item
        {
            public String src_ip_str;
            public String dst_ip_str;
            public IPAddress src_ip;
            public IPAddress dst_ip;
            public Socket control_sock;
            public int listen_port;
            public Socket listen_sock;
            /// <summary>
            /// Counter tick of the last received probe or the last reply sent; phase deadlines are
            /// measured from it.
            /// </summary>
            public long pre_time;
            /// <summary>
            /// Number of records collected in the current phase; it is also the next free slot in
            /// record.
            /// </summary>
            public int count;
            /// <summary>
            /// Probe count announced by the client in its START message. Reaching it ends the phase
            /// immediately.
            /// </summary>
            public int probe_num;
            public Common.pkt_rcd_t[] record = new Common.pkt_rcd_t[Common.MaxProbeNum];
            /// <summary>
            /// Consecutive idle periods of NoDataWait seconds with no probes. Three of them kill
            /// the item.
            /// </summary>
            public int nodata_count;
            /// <summary>
            /// Once set, the receiving thread exits its loop and the next update_filter_list
            /// removes the item from the list.
            /// </summary>
            public bool dead;
            public filter_item next;
            public Thread thread = null;
        }

        private String version = "2.1";
        /// <summary>
        /// PhaseWait and GetPktTimeOut are in seconds, and NoDataWait is 600 s. MaxNoDataNum counts
        /// idle periods.
        /// </summary>
        private const double PhaseWait = 0.3;
        private const int NoDataWait = 600;
        private const double GetPktTimeOut = 0.3;
        private const int MaxClientNum = 64;
        private const int MaxNoDataNum = 3;

        private Socket sock;
        private IPEndPoint dst_addr;
        private IPEndPoint src_addr;
        private IPAddress src_ip;
        private IPAddress dst_ip;
        private int src_port;
        private int dst_port;
        private String src_ip_str;
        private String dst_ip_str;
        private int src_size;
        private int dst_size;

        /// <summary>
        /// Head of the client list; it is changed only while filter_mutex is held.
        /// </summary>
        filter_item filter_list = null;

        /// <summary>
        /// Overwritten by every START message parsed in check_client, then copied into the matching
        /// filter_item.
        /// </summary>
        int probe_num = Common.ProbeNum;

        // some configuration variables
        private bool verbose = false;                  // not default on
        private bool debug = false;                   // not default on
        /// <summary>
        /// Counter ticks per second, filled once in the constructor and used to convert tick
        /// differences to seconds.
        /// </summary>
        private long tick_freq = 0;
        /// <summary>
        /// Stop flag read by the accept loop in Start and by every receiving thread.
        /// </summary>
        private bool bend = false;

        /// <summary>
        /// Win32 high-resolution counter imports; these tie the server's timing to Windows.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(
           ref long x);
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(
           ref long x);

        public PTRServer()
        {
            QueryPerformanceFrequency(ref this.tick_freq);
        }

        public PTRServer(
        bool debug,
        bool verbose,
        bool help)
        {
            QueryPerformanceFrequency(ref this.tick_freq);
            this.debug = debug;
            this.verbose = verbose;
        }

        public bool Start()
        {
            // Cleared before the loop, so a server stopped earlier can be started again.
            this.bend = false;
            try
            {
                sock = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp);
            }
            catch
            {
                System.Console.WriteLine(
                    "Unable to open socket for listener (2):");
                System.Environment.Exit(1);
            }

            // Probes ports upward from START_PORT + 1 (10241) until a bind succeeds. A failed Bind
            // leaves the socket reusable for the next attempt.
            dst_port = Common.START_PORT + 1;
            while (dst_port < Common.END_PORT)
            {
                try
                {
                    dst_addr = new IPEndPoint(IPAddress.Any, dst_port);
                    sock.Bind(dst_addr);
                }
                catch
                {
                    dst_port++;
                    continue;
                }
                break;
            }

            if (this.verbose)
            {
                System.Console.WriteLine(
                    "server port = {0}",
                    this.dst_port);
            }

            // A backlog of 5 pending control connections.
            sock.Listen(5);

            // check_client blocks in Accept. When Stop closes the socket, Accept throws,
            // check_client returns and this loop sees bend.
            while (!this.bend)
            {
                check_client();
            }
            sock.Close();

            return true;
        }

        public bool Stop()
        {
            // The flag is set before closing the socket so the accept loop exits instead of
            // retrying.
            this.bend = true;

            this.sock.Close();
            // Closes the control sockets of live clients; their receiving threads exit on their
            // own through the bend flag.
            this.cleanup(0);
            return true;
        }

        private void Usage()
        {
            System.Console.WriteLine(
                "IGI/PTR-{0} server usage:\n",
                version);
            System.Console.WriteLine("\tigi-server [-vd]\n");
            System.Console.WriteLine(
                "\t-h\tprint this message.");
            System.Console.WriteLine(
                "\t-v\tverbose mode.");
            System.Console.WriteLine(
                "\t-d\tdebug mode (dump more message than the verbose mode).\n");
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Walks the whole list without removing items; the signo argument is not read.
        /// </summary>
        private void cleanup(
        int signo)
        {
            filter_item p, np;

            for (p = filter_list; p != null; p = np)
            {
                np = p.next;
                if (p.dead == false)
                    p.control_sock.Close();
            }
            System.GC.Collect();
        }

        private long get_time()
        {
            long t = 0;
            QueryPerformanceCounter(ref t);
            return t;
        }

        private double get_time_span(
        long s_timetick,
        long e_timetick)
        {
            // Converts a tick difference to seconds. With 10,000,000 ticks per second, a
            // difference of 3,000,000 ticks gives 0.3, exactly PhaseWait.
            return (double)(e_timetick - s_timetick) / this.tick_freq;
        }

        /// <summary>
        /// Ends phases under the mutex. With fi null it checks every client, otherwise only fi,
        /// because the loop step below yields null after one pass.
        /// </summary>
        private void phase_finish(
            filter_item fi)
        {
            long nowtick = this.get_time();
            filter_item p;

            byte[] buf = new byte[MaxClientNum];
            filter_mutex.WaitOne();

            if (fi == null)
                p = filter_list;
            else
                p = fi;
            for (; p != null; p = (fi == null) ? p.next : null)
            {
                if (p.dead == true)
                    continue;
                if (p.count == 0)
                {
                    // An empty phase only counts as idle after 600 s without probes or replies
                    // since pre_time.
                    if (this.get_time_span(p.pre_time, nowtick) > NoDataWait)
                    {
                        p.nodata_count++;
                        if (p.nodata_count >= MaxNoDataNum)
                        {
                            p.control_sock.Close();
                            if (this.verbose)
                            {
                                System.Console.WriteLine("{0} no data phases, close socket with {1}", MaxNoDataNum, p.src_ip_str);
                            }
                            p.dead = true;
                            // The mutex is released before aborting, because an aborted owner
                            // would otherwise leave it abandoned for every other client thread.
                            filter_mutex.ReleaseMutex();
                            System.Threading.Thread.CurrentThread.Abort();
                        }
                        else
                        {
                            if (verbose)
                            {
                                System.Console.WriteLine(
                                    "start sending back 0 data\n");
                            }
                            // count is 0 on this path, so the header is "$0$" and the payload is
                            // empty. It serves as a keep-alive that also resets pre_time.
                            int size = Common.pkt_rcd_t.Size() * p.count;
                            String str = "$" + size + "$";
                            buf = Encoding.ASCII.GetBytes(str);
                            p.control_sock.Send(buf, buf.Length, SocketFlags.None);
                            if (this.debug)
                            {
                                System.Console.WriteLine(
                                    "send out msg: | {0} |", str);
                            }

                            byte[] sendbuff = new byte[size];
                            for (int i = 0; i < p.count; i++)
                                Array.Copy(p.record[i].ToByteArray(), 0, sendbuff, i * Common.pkt_rcd_t.Size(), Common.pkt_rcd_t.Size());
                            p.control_sock.Send(sendbuff, size, SocketFlags.None);
                            p.pre_time = this.get_time();
                        }
                    }
                }
                else if (p.count == p.probe_num|| this.get_time_span(p.pre_time, nowtick) > PhaseWait)
                {
                    // Reached when the phase is full (count equals probe_num) or 0.3 s has passed
                    // since the last probe, because pre_time moves with every packet.
                    p.nodata_count = 0;

                    if (verbose)
                    {
                        System.Console.WriteLine(
                            "start sending back data");
                    }
                    // For example, 60 records give 60 × 12 = 720, so "$720$" is sent, followed by
                    // 720 bytes of records in arrival order.
                    int size = Common.pkt_rcd_t.Size() * p.count;
                    String str = "$" + size + "$";
                    buf = Encoding.ASCII.GetBytes(str);
                    p.control_sock.Send(buf, buf.Length, SocketFlags.None);
                    if (this.debug)
                    {
                        System.Console.WriteLine(
                            "send out msg: | {0} |", str);
                    }

                    byte[] sendbuff=new byte[size];
                    for (int i = 0; i < p.count; i++)
                        Array.Copy(p.record[i].ToByteArray(), 0, sendbuff, i * Common.pkt_rcd_t.Size(), Common.pkt_rcd_t.Size());
                    p.control_sock.Send(sendbuff, size, SocketFlags.None);
                    // Resetting count starts the next phase. Records beyond the new count are
                    // overwritten as packets arrive.
                    p.count = 0;
                    p.pre_time = this.get_time();
                }
            }
            filter_mutex.ReleaseMutex();
        }
        //end of function definition

        // this function is the thread started for each client
        // main task: record packets from the client and send the records back
        private void get_packets(filter_item ptr)
        {
            int rSize;
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] rBuff = new byte[Common.BUF_SIZE];

            if (this.verbose)
            {
                System.Console.WriteLine("come into get_packets ");
            }

            while (!this.bend && !ptr.dead)
            {
                // Poll takes microseconds: 0.3 × 1,000,000 = 300,000. The loop therefore wakes at
                // least every 0.3 s to check phase deadlines even without traffic.
                if (ptr.listen_sock.Poll((int)(GetPktTimeOut * 1000000), SelectMode.SelectRead) == true)
                {
                    rSize = ptr.listen_sock.ReceiveFrom(rBuff, ref remote);
                    // Once all 256 slots are used, further datagrams are read and discarded until
                    // the phase is sent back.
                    if (ptr.count == ptr.record.Length)
                        continue;

                    // Only the first byte of the datagram is kept, so recorded sequence numbers
                    // range from 0 to 255.
                    ptr.record[ptr.count].seq = rBuff[0];
                    long nowtick = this.get_time();
                    ptr.record[ptr.count].tick = nowtick;
                    if (this.debug)
                        System.Console.WriteLine("{0} {1} {2}", ptr.count, ptr.record[ptr.count].tick, this.tick_freq);
                    ptr.count++;
                    ptr.pre_time = nowtick;
                }
                try
                {
                    // Called after every poll, whether or not a packet arrived, so timeouts fire
                    // without needing new traffic.
                    this.phase_finish(ptr);
                }
                catch (SocketException)
                {
                    // the control connection is lost: a send failed while phase_finish held the mutex
                    ptr.control_sock.Close();
                    // Marking the item dead ends this loop and lets update_filter_list unlink it
                    // later.
                    ptr.dead = true;
                    filter_mutex.ReleaseMutex();
                }
            }
            // Reached only through the loop condition. The UDP port then stays unbound until
            // another item binds it.
            ptr.listen_sock.Close();
        }

        // this function accept client and start listening/forwarding thread
        private void update_filter_list(
        Socket newsd,
        int probe_num,
        String strSrcIP,
        String strDstIP,
        out int listening_port)
        {
            // Held for the whole update so that removing, searching and appending cannot
            // interleave with phase_finish on other threads.
            filter_mutex.WaitOne();

            filter_item p;
            filter_item pd;
            long nowtick;
            IPEndPoint listen_end;
            ThreadStart childref;

            p = this.filter_list;
            pd = null;
            nowtick = this.get_time();

            // First pass: unlinks every dead item. pd tracks the last live item, so removal at the
            // head and in the middle both work.
            while (p != null)
            {
                if (p.dead == true)
                {
                    if (verbose)
                    {
                        System.Console.WriteLine(
                            "delete filter item {0} {1} ", p.src_ip_str, p.dst_ip_str);
                    }
                    if (pd == null)
                        this.filter_list = this.filter_list.next;
                    else
                        pd.next = p.next;
                    p = null;
                    System.GC.Collect();

                    if (pd == null)
                        p = this.filter_list;
                    else
                        p = pd.next;
                }
                else
                {
                    pd = p;
                    p = p.next;
                }

            }

            p = this.filter_list;
            pd = null;
            // Second pass: looks for an item with the same IP pair. If none matches, pd ends on
            // the last item, which is the tail used for appending.
            for (; p != null; pd = p, p = p.next)
            {
                if (p.src_ip_str.CompareTo(strSrcIP) == 0 && p.dst_ip_str.CompareTo(strDstIP) == 0)
                {
                    break;
                }
            }

            // A reconnecting pair reuses its existing UDP socket, port and receiving thread; only
            // the control socket is swapped and the phase counters are reset.
            if (p != null)
            {
                // found
                if (verbose)
                {
                    System.Console.WriteLine(
                        "filter item already exits");
                }
                p.control_sock.Close();
                p.control_sock = newsd;
                p.pre_time = this.get_time();
                p.count = 0;
                p.probe_num = probe_num;
                p.nodata_count = 0;
                p.dead = false;
            }
            else
            {
                // not found
                if (verbose)
                {
                    System.Console.WriteLine(
                        "create a new filter item");
                }
                p = new filter_item();
                p.src_ip_str = strSrcIP;
                p.dst_ip_str = strDstIP;
                p.src_ip = System.Net.IPAddress.Parse(strSrcIP);
                p.dst_ip = System.Net.IPAddress.Parse(strDstIP);
                p.control_sock = newsd;
                p.pre_time = this.get_time();
                p.count = 0;
                p.probe_num = probe_num;
                p.nodata_count = 0;
                p.dead = false;

                // open a socket listening data packets from the client
                try
                {
                    p.listen_sock = new Socket(
                        AddressFamily.InterNetwork,
                        SocketType.Dgram,
                        ProtocolType.Udp);
                }
                catch
                {
                    System.Console.WriteLine(
                        "Error: server: unable to open socket.");
                    System.Environment.Exit(1);
                }
                //Add the dst_port so that we can have multiple instance of this class running
                //The Other instances will also bind to a differnt port in a series fashion
                dst_port++;
                // Tries successive ports from the new dst_port upward. Because dst_port is a
                // shared field, each new client gets a port above the previous one.
                while (dst_port < Common.END_PORT)
                {
                    try
                    {
                        listen_end = new IPEndPoint(IPAddress.Any, dst_port);
                        p.listen_sock.Bind(listen_end);
                    }
                    catch (SocketException e)
                    {
                        System.Console.WriteLine("error: " + e.ToString());
                        dst_port++;
                        continue;
                    }
                    break;
                }

                // We should end up with an available port here
                p.listen_port = dst_port;

                // The new item is appended at the tail, or becomes the head when the list is
                // empty.
                p.next = null;
                if (pd == null)
                {
                    this.filter_list = p;
                }
                else
                {
                    pd.next = p;
                }

                // start a thread monitoring data packets from the client
                childref = new ThreadStart(
                                           delegate
                                           {
                                               // The delegate captures the local p, which is not
                                               // reassigned after this point, so the thread works
                                               // on the item just created.
                                               get_packets(p);
                                           });

                p.thread = new Thread(childref);
                p.thread.Start();
            }

            // The port is read while the mutex is still held, before any other update can run.
            listening_port = p.listen_port;
            filter_mutex.ReleaseMutex();
        }
        //end of function definition

        // this function is called by the main thread to manage clients
        // first, accept the connection from the client in the control_channel
        // second, create a thread to receive UDP data from the client
        private void check_client()
        {
            // Runs only on the thread in Start, so the src/dst fields written here are not shared
            // with the receiving threads.
            Socket newsd;
            byte[] message = new byte[1024];
            int nRcv;
            String stoken;
            char[] chars;

            //
            // 1. accept client (TCP)
            //
            try
            {
                newsd = sock.Accept();
            }
            catch
            {
                return;
            }
            // The pair of remote and local addresses identifies the client in the filter list;
            // ports are not part of the key.
            src_ip = ((IPEndPoint)newsd.RemoteEndPoint).Address;
            src_ip_str = src_ip.ToString();
            dst_ip = ((IPEndPoint)newsd.LocalEndPoint).Address;
            dst_ip_str = dst_ip.ToString();
            if (this.verbose)
            {
                System.Console.WriteLine(
                    "get new connection ");
                System.Console.WriteLine(
                    "src_ip_str = {0} ", src_ip_str);
                System.Console.WriteLine(
                    "dst_ip_str = {0} ", dst_ip_str);
                System.Console.WriteLine(
                    "waiting for START msg");
            }

            //
            // 2. receive client message $START$count$ (TCP)
            //
            int recseq = 0;
            // Keeps reading until more than 7 bytes have arrived and the last byte is '$'. Each
            // read leaves one byte free for the terminator written below.
            while (recseq <= 7 || (message[recseq-1] != '$'))
            {
                nRcv = newsd.Receive(
                    message, recseq, message.Length - recseq - 1,
                    SocketFlags.None);
                if (nRcv <= 0)
                {
                    newsd.Close();
                    return;
                }
                recseq += nRcv;
            }
            // A zero byte is written after the received data; decoding uses only the recseq bytes
            // before it.
            message[recseq] = 0;
            chars = Encoding.ASCII.GetChars(
                message, 0, recseq);
            stoken = new String(chars);
            if (stoken.StartsWith("$START") == true)
            {
                // "$START$" is 7 characters, so for "$START$60$" (length 10) Substring(7, 2)
                // returns "60", dropping the closing '$'.
                String stokenPktNum = stoken.Substring(7, recseq - 8);
                // On failure TryParse sets probe_num to 0 and the connection is dropped without a
                // reply.
                if (!Int32.TryParse(stokenPktNum, out this.probe_num))
                {
                    newsd.Close();
                    return;
                }
                if (this.verbose == true)
                {
                    System.Console.WriteLine(
                        "probe_num = {0} ", this.probe_num);
                }
                // call update_filter_list to
                //   2.1 create a thread to receive UDP data from the client
                //   2.2 deal with the TCP client accordingly
                int port;
                update_filter_list(newsd, this.probe_num, src_ip_str,
                                        dst_ip_str, out port);

                //
                // 3. send back reply message (TCP)
                //
                stoken = "$READY$$" + port.ToString() + "$";
                // For port 10242 the reply is "$READY$$10242$".
                message = Encoding.ASCII.GetBytes(stoken);
                recseq = message.Length;
                newsd.Send(message);

                if (this.verbose == true)
                {
                    System.Console.WriteLine(
                        "listening port = {0} ", port);
                }
            }
        }
        // end of main routine
    }

    /// <summary>
    /// Constants and the record type shared by the tool and the server.
    /// </summary>
    class Common
    {

        /// <summary>
        /// Size of the receive buffer each thread uses for incoming probe datagrams.
        /// </summary>
        public const int BUF_SIZE = 4096;

        public const int MAXIPSTRLEN = 16;
        public const int START_PORT = 10240;
        /// <summary>
        /// Upper bound for port searches; both bind loops stop before reaching this value.
        /// </summary>
        public const int END_PORT = 65535;
        /// <summary>
        /// Default probes per train, used both by the tool and as the server's initial probe_num.
        /// </summary>
        public const int ProbeNum = 60;
        public const int PacketSize = 500;
        /// <summary>
        /// Capacity of each client's record array, and therefore the maximum number of records per
        /// phase reply.
        /// </summary>
        public const int MaxProbeNum = 256;
        public const int CLIENTTIMEOUT = 30;

        //define two constant for reconstructing cdf
        public const double BinWidth = 0.000025;

        //for saving time
        public const int SmallDelay = 50;
        public const int BigDelay = 500;
        public const int DelayStep = 100;

        // define constants for getting the available bandwidth
        public const int MaxPhaseNum = 1024;
        public const double TurningGapAdjustment = 0.0001;
        public const int TurningIndexAdjustment = 2;
        public const int MaxRepeat = 20;

        public const int PhaseSleep = 0;

        //
        // data structure
        //
        public struct pkt_rcd_t
        {
            /// <summary>
            /// Performance-counter tick taken when the datagram was received.
            /// </summary>
            public Int64 tick;
            public UInt32 seq;

            /// <summary>
            /// Serializes the tick (8 bytes) and then the sequence number (4 bytes) using
            /// BitConverter, so the byte order follows the machine.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] data = BitConverter.GetBytes(this.tick);
                byte[] data2 = BitConverter.GetBytes(this.seq);
                byte[] dt = new byte[data.Length + data2.Length];
                int s = 0;
                data.CopyTo(dt, s);
                s += data.Length;
                data2.CopyTo(dt, s);
                s += data2.Length;
                return dt;
            }
            /// <summary>
            /// Reverses ToByteArray, reading bytes 0–7 as the tick and bytes 8–11 as the sequence
            /// number; dt needs at least 12 bytes.
            /// </summary>
            public void FromByteArray(byte[] dt)
            {
                int si = 0;
                int l = 8;
                int l2 = 4;

                byte[] data = new byte[l];
                Array.Copy(dt, si, data, 0, l);
                si += l;
                this.tick = BitConverter.ToInt64(data, 0);

                byte[] data2 = new byte[l2];
                Array.Copy(dt, si, data2, 0, l2);
                si += l2;
                this.seq = BitConverter.ToUInt32(data2, 0);
            }
            public static int Size()
            {
                // 8 bytes of Int64 plus 4 bytes of UInt32 gives 12, the length ToByteArray
                // produces.
                return 12;
            }
        };

    }
}
