// Stand-in for the Windows service manager's ServiceController, which Mono does not implement on
// Linux. Service MSSQL$NAME is Running while SQL Server instance NAME answers a SQL Browser request
// on loopback; Start() starts the SQL Server stand-in for NAME in this process.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController {
        private string instanceName;

        public ServiceController(string name) {
            instanceName = name.Substring(name.IndexOf('$') + 1);
        }

        public ServiceControllerStatus Status {
            get {
                using(UdpClient browser = new UdpClient()) {
                    browser.Client.ReceiveTimeout = 1000;
                    byte[] request = Encoding.ASCII.GetBytes("\x04" + instanceName.ToLower() + "\0");
                    browser.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 1434));
                    try {
                        IPEndPoint server = null;
                        browser.Receive(ref server);
                        return ServiceControllerStatus.Running;
                    } catch(SocketException) {
                        return ServiceControllerStatus.Stopped;
                    }
                }
            }
        }

        public void Start() {
            Sqlservr.Server.Start(instanceName);
        }

        /// <summary>
        /// Status asks each time, so there is nothing to refresh.
        /// </summary>
        public void Refresh() {
        }
    }
}
