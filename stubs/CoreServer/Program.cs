// STAND-IN: a small working replacement of the Core, the server this library talks to, which is not
// here. One ServiceHost serves every Core service at net.tcp://localhost:<port>/Lanralin/Core/<Name>
// from in-memory state seeded from one data file (core-data.xml beside it unless another is named).
// Run: mono CoreServer.exe [port (4070)] [data file]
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
        /// Mono's net.tcp listener now and then loses a new connection (it is accepted and never
        /// served), most of all right after a client aborts its session without the End record (0x07)
        /// that a closing client sends. Each client connection goes through this relay: it hands the
        /// client's preamble (its records up to PreambleEnd, 0x0C) to the service host until the host
        /// acknowledges it (0x0B), on a new connection after 2 s without an answer; then it relays
        /// both ways, and ends a session that its client left with the End record.
        /// </summary>
        static void Relay(TcpListener listener, int backend)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, backend)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, int backend)
        {
            using (client)
            {
                NetworkStream c = client.GetStream();
                MemoryStream preamble = new MemoryStream();
                byte[] buf = new byte[4096];
                int n;
                do
                {
                    n = c.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        return;
                    preamble.Write(buf, 0, n);
                }
                while (buf[n - 1] != 0x0C);

                TcpClient server = null;
                for (int tries = 0; server == null && tries < 20; tries++)
                {
                    TcpClient tried = new TcpClient("127.0.0.1", backend) { ReceiveTimeout = 2000 };
                    try
                    {
                        tried.GetStream().Write(preamble.ToArray(), 0, (int)preamble.Length);
                        if (tried.GetStream().ReadByte() == 0x0B)
                            server = tried;
                    }
                    catch (IOException) { }
                    if (server == null)
                    {
                        tried.Close();
                        Thread.Sleep(300);
                    }
                }
                if (server == null)
                    return;

                using (server)
                {
                    server.ReceiveTimeout = 0;
                    NetworkStream s = server.GetStream();
                    c.WriteByte(0x0B);
                    Thread up = new Thread(() =>
                    {
                        Copy(c, s);
                        try { s.WriteByte(7); } catch (IOException) { } catch (ObjectDisposedException) { }
                    }) { IsBackground = true };
                    up.Start();
                    Copy(s, c);
                    client.Close();
                    up.Join();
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
