using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    /// <summary>
    /// Starts the stand-in Core on a free port and logs CoreClient.Instance in to it as "dana", once for
    /// the tests of the "Core" collection; they share the one client and run one at a time.
    /// </summary>
    public class CoreFixture : IDisposable
    {
        public readonly MainClient Main = new MainClient();
        public int Port;
        public Process Server;
        public string Uri => "net.tcp://localhost:" + Port;
        public CoreClient Core => CoreClient.Instance;

        public CoreFixture()
        {
            Port = FreePort();
            Server = StartServer(Port);
            Core.RegisterCoreClientUser(Main);
            Assert.True(Core.Initialize(null, Uri, "dana", "", "tests", "1.0", 100, ""));
            Assert.True(WaitFor(() => Core.GetConnectionStatus() == ConnectionStatus.Online, 20000));
            // the info thread's first pass takes the permissions and clears the caches
            Assert.True(WaitFor(() => Main.Permissions > 0));
        }

        public static string ServerDir
        {
            get
            {
                string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/CoreServer/bin", config, "net48"));
            }
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in Core with mono and waits for its first line.
        /// </summary>
        public static Process StartServer(int port, string dataFile = "")
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(ServerDir, "CoreServer.exe"), port, dataFile))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            psi.Environment["MONO_THREADS_PER_CPU"] = "100"; // see stubs/CoreServer/Program.cs
            Process p = Process.Start(psi);
            Assert.StartsWith("Core stand-in on", p.StandardOutput.ReadLine());
            return p;
        }

        /// <summary>
        /// A copy of the data file with its text changed, for a second Core.
        /// </summary>
        public static string DataCopy(string from, string to)
        {
            string path = Path.Combine(Path.GetTempPath(), "core-data-" + Guid.NewGuid().ToString("N") + ".xml");
            string data = Path.Combine(ServerDir, "core-data.xml");
            File.WriteAllText(path, File.ReadAllText(data).Replace(from, to));
            // the Core's change times come from its data file's: the copy's are the same
            File.SetLastWriteTime(path, File.GetLastWriteTime(data));
            return path;
        }

        public static bool WaitFor(Func<bool> cond, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void RestartServer()
        {
            Server.Kill();
            Server.WaitForExit();
            Server = StartServer(Port);
        }

        public void Dispose()
        {
            if (!Server.HasExited)
                Server.Kill();
        }
    }

    [CollectionDefinition("Core")]
    public class CoreCollection : ICollectionFixture<CoreFixture> { }

    public class MainClient : ICoreMainClient
    {
        public readonly List<string> LoginErrors = new List<string>();
        public readonly List<string> ErrorMessages = new List<string>();
        public int Connected, Permissions;

        public void OnConnected() { Connected++; }
        public void OnPermissions() { Permissions++; }
        public void OnCoreLoginError(string msg) { lock (LoginErrors) LoginErrors.Add(msg); }
        public void OnCoreErrorMessage(string msg) { lock (ErrorMessages) ErrorMessages.Add(msg); }
    }
}
