// Stand-in for SQL Server on this machine: a SQL Browser answer for one instance on UDP 1434 of
// loopback, and TDS on a loopback TCP port, as Mono's SqlClient speaks it. It hands the SQL on to
// SQLite: each database is a file Data/<name>.db beside this assembly.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sqlservr {
    public static class Server {
        /// <summary>
        /// Starts instance instanceName on background threads of the calling process.
        /// </summary>
        public static void Start(string instanceName) {
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string answer = string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;10.0.0.0;tcp;{2};;",
                Dns.GetHostName(), instanceName, ((IPEndPoint)listener.LocalEndpoint).Port);
            Run(delegate {
                while(true) {
                    IPEndPoint client = null;
                    byte[] request = browser.Receive(ref client);
                    // 0x04 asks for one instance by name, ended by 0x00.
                    if(request.Length > 1 && request[0] == 4 && Encoding.ASCII.GetString(request, 1, request.Length - 1)
                        .TrimEnd('\0').Equals(instanceName, StringComparison.OrdinalIgnoreCase)) {
                        byte[] reply = new byte[] { 5, (byte)answer.Length, (byte)(answer.Length >> 8) }
                            .Concat(Encoding.ASCII.GetBytes(answer)).ToArray();
                        browser.Send(reply, reply.Length, client);
                    }
                }
            });
            Run(delegate {
                while(true) {
                    Session session = new Session(listener.AcceptTcpClient().GetStream());
                    Run(session.Serve);
                }
            });
        }

        private static void Run(ThreadStart start) {
            new Thread(start) { IsBackground = true }.Start();
        }
    }
}
