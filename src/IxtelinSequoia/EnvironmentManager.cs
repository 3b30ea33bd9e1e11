using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using IxtelinSequoia.ILogger;

namespace IxtelinSequoia.SequoiaEnvironmentManager
{
    public class EnvironmentManager
    {
        /// <summary>
        /// The logger is accepted for the callers' sake; nothing here writes to it.
        /// </summary>
        public EnvironmentManager(ISequoiaLogger? logger)
        {
        }

        /// <summary>
        /// A hex SHA-256 of this machine's identity: /etc/machine-id where it exists, else the
        /// machine name. The same on every run of one machine.
        /// </summary>
        public async Task<string> GetDeviceFingerPrint()
        {
            const string machineIdFile = "/etc/machine-id";
            var identity = File.Exists(machineIdFile)
                ? (await File.ReadAllTextAsync(machineIdFile)).Trim()
                : Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        }
    }
}
