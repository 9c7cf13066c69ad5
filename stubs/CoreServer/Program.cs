// STAND-IN: a small working replacement of the Core, the server this library talks to, which is not
// here. One ServiceHost serves every Core service at net.tcp://localhost:<port>/Lanralin/Core/<Name>
// from in-memory state seeded from one data file (core-data.xml beside it unless another is named).
// Run: MONO_THREADS_PER_CPU=100 mono CoreServer.exe [port (4070)] [data file]
// (Mono's service host holds a pool thread for each open session, and grows its pool fast enough
// only with that setting; SetMinThreads does not change it.)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4070;
            string data = args.Length > 1 && args[1] != "" ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core-data.xml");

            int backend = FreePort();
            CoreService core = new CoreService(data, port);
            ServiceHost host = new ServiceHost(core);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None, false);
            binding.MaxReceivedMessageSize = 9999999;
            binding.MaxBufferSize = 9999999;
            binding.ReaderQuotas.MaxStringContentLength = 9999999;
            binding.ReaderQuotas.MaxArrayLength = 9999999;
            binding.ReceiveTimeout = TimeSpan.FromDays(1);

            Add(host, typeof(ILanralinInfo), binding, "LanralinInfo", port, backend);
            Add(host, typeof(ILanralinSession), binding, "LanralinSession", port, backend);
            Add(host, typeof(IRTService), binding, "LanralinRT", port, backend);
            Add(host, typeof(ISpreadService), binding, "LanralinSpread", port, backend);
            Add(host, typeof(ILanralinHistService), binding, "LanralinHist", port, backend);
            Add(host, typeof(ILanralinDayService), binding, "LanralinDay", port, backend);
            Add(host, typeof(IWebMiscService), binding, "LanralinWebMisc", port, backend);
            Add(host, typeof(ILanralinTradeService), binding, "LanralinTrade", port, backend);
            Add(host, typeof(IAlertService), binding, "LanralinAlert", port, backend);
            Add(host, typeof(ICoreHubService), binding, "CoreHub", port, backend);
            Add(host, typeof(INewsService), binding, "LanralinNews", port, backend);
            // Mono's defaults (10 sessions, 16 calls) are fewer than one client's twelve sessions
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 1000, MaxConcurrentSessions = 10000, MaxConcurrentInstances = 10000 });
            host.Open();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => Relay(listener, backend)) { IsBackground = true }.Start();

            Console.WriteLine("Core stand-in on net.tcp://localhost:{0} with {1}", port, data);
            core.Exit.WaitOne();
            Thread.Sleep(300);
            listener.Stop();
            host.Abort();
            Console.WriteLine("Core stand-in stopped");
            return 0;
        }

        /// <summary>
        /// The endpoint answers messages sent to the Core's port and listens on the backend port,
        /// behind the relay.
        /// </summary>
        static void Add(ServiceHost host, Type contract, NetTcpBinding binding, string name, int port, int backend)
        {
            string path = "net.tcp://localhost:{0}/Lanralin/Core/" + name;
            host.AddServiceEndpoint(contract, binding, string.Format(path, port), new Uri(string.Format(path, backend)));
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Mono's net.tcp listener often loses a new connection (it is accepted and never served),
        /// most of all while it ends other sessions. Each client connection goes through this relay
        /// to the service host: it reads the client's preamble (its records up to PreambleEnd, 0x0C),
        /// opens a host session with it and answers it (0x0B), relays both ways, and ends a session
        /// that its client left with the End record (0x07). Host sessions are opened and ended one at
        /// a time.
        /// </summary>
        static void Relay(TcpListener listener, int backend)
        {
            object gate = new object();
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client, backend, gate)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// A host session opened with the preamble, on a new connection after 1 s without an answer
        /// (for 50 s at most); null when none opens.
        /// </summary>
        static TcpClient Open(int backend, byte[] preamble, object gate)
        {
            lock (gate)
            {
                for (DateTime end = DateTime.Now.AddSeconds(50); DateTime.Now < end; )
                {
                    TcpClient tried = new TcpClient();
                    try
                    {
                        if (tried.ConnectAsync("127.0.0.1", backend).Wait(1000))
                        {
                            tried.ReceiveTimeout = 1000;
                            tried.GetStream().Write(preamble, 0, preamble.Length);
                            if (tried.GetStream().ReadByte() == 0x0B)
                            {
                                tried.ReceiveTimeout = 0;
                                return tried;
                            }
                        }
                    }
                    catch (IOException) { }
                    catch (AggregateException) { Thread.Sleep(100); }
                    tried.Close();
                }
            }
            return null;
        }

        static void Serve(TcpClient client, int backend, object gate)
        {
            try
            {
                Relay(client, backend, gate);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("relay: " + e.Message);
            }
        }

        static void Relay(TcpClient client, int backend, object gate)
        {
            using (client)
            {
                NetworkStream c = client.GetStream();
                MemoryStream read = new MemoryStream();
                byte[] buf = new byte[4096];
                int n;
                do
                {
                    n = c.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        return;
                    read.Write(buf, 0, n);
                }
                while (buf[n - 1] != 0x0C);
                TcpClient server = Open(backend, read.ToArray(), gate);
                if (server == null)
                    return;

                using (server)
                {
                    NetworkStream s = server.GetStream();
                    ManualResetEvent closed = new ManualResetEvent(false);
                    c.WriteByte(0x0B);
                    new Thread(() =>
                    {
                        Copy(c, s);
                        lock (gate)
                        {
                            try { s.WriteByte(7); } catch (IOException) { } catch (ObjectDisposedException) { }
                            closed.WaitOne(1000);
                        }
                    }) { IsBackground = true }.Start();
                    Copy(s, c);
                    closed.Set();
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Copies until the source ends; a destination that fails is skipped, so the source is still
        /// read to its end.
        /// </summary>
        static void Copy(Stream from, Stream to)
        {
            byte[] buf = new byte[65536];
            int n;
            try
            {
                while ((n = from.Read(buf, 0, buf.Length)) > 0)
                {
                    try { to.Write(buf, 0, n); } catch (IOException) { }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
