using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// A robot controller, reached over TCP at its host:port.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string networkAddress)
        {
            NetworkAddress = networkAddress;
        }

        public string NetworkAddress { get; }

        /// <summary>
        /// Sends the user name and password, a line each; true when the controller answers OK, that
        /// is, it accepted them and ran the job.
        /// </summary>
        public async Task<bool> RunJobAsync(string userName, string password)
        {
            int colon = NetworkAddress.LastIndexOf(':');
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(NetworkAddress.Substring(0, colon), int.Parse(NetworkAddress.Substring(colon + 1)));
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true })
                {
                    await writer.WriteLineAsync(userName + "\n" + password);
                    return await reader.ReadLineAsync() == "OK";
                }
            }
        }
    }
}
