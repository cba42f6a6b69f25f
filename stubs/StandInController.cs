// Stand-in for a robot controller, which is a device and is not rebuilt here: it listens on a free
// loopback port, knows one user name and password, and answers each logon with OK or REFUSED.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Stubs
{
    public class StandInController : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _userName;
        private readonly string _password;

        public StandInController(string userName, string password)
        {
            _userName = userName;
            _password = password;
            _listener.Start();
            _ = ServeAsync();
        }

        /// <summary>
        /// The host:port that a job file names to reach this controller.
        /// </summary>
        public string NetworkAddress => _listener.LocalEndpoint.ToString();

        /// <summary>
        /// Reads a user name line and a password line per connection; ends when Dispose stops the listener.
        /// </summary>
        private async Task ServeAsync()
        {
            while (true)
            {
                using (var client = await _listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true })
                {
                    var ok = await reader.ReadLineAsync() == _userName & await reader.ReadLineAsync() == _password;
                    await writer.WriteLineAsync(ok ? "OK" : "REFUSED");
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
