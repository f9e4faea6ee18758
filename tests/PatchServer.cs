/*
 * Starts a shell script as a local HTTP server over a fresh temporary folder and blocks until its
 * port accepts connections. xUnit creates one instance and shares it across JobTests as a class
 * fixture. Dispose kills the script's process tree and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace solneto.Tests
{
    // Runs stubs/patch-server.sh over a temporary folder on a free 127.0.0.1 port.
    public sealed class PatchServer : IDisposable
    {
        private readonly Process _process;

        public string Root { get; } = Directory.CreateTempSubdirectory("solneto-tests-").FullName;
        public int Port { get; }

        public PatchServer()
        {
            // Binding port 0 makes the OS pick a free port, which is released again so the script
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it finds stubs/patch-server.sh.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "patch-server.sh")))
                dir = dir.Parent;
            var start = new ProcessStartInfo("bash") { RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(dir.FullName, "stubs", "patch-server.sh"));
            start.ArgumentList.Add(Root);
            start.ArgumentList.Add(Port.ToString());
            _process = Process.Start(start);
            // Standard error is drained asynchronously so the script never blocks on a full pipe.
            _process.BeginErrorReadLine();

            // Polls up to 100 times at 100 ms intervals, about ten seconds, and returns on the
            // first successful connection.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the patch server stand-in did not start");
        }

        public void Dispose()
        {
            // Kill(true) also ends processes the script started, before the root folder is
            // removed.
            _process.Kill(true);
            _process.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
