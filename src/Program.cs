/*
 * Reports a single install, uninstall or upgrade event, guarded by a registry flag. Main picks the
 * action from the arguments, reads the API domain from appsettings.json beside the executable, and
 * opens a per-user 32-bit registry key. Only when that key's ReportStatus is "0" does it gather
 * the current version, the previous version, the UUID and the device fingerprint. It then sends
 * the event through KinesisClient and sets ReportStatus to 1, so later runs skip reporting. Any
 * exception on this path is printed and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using IxtelinSequoia.SequoiaEnvironmentManager;
using IxtelinSequoia.ILogger;
using System.Net.Http;

namespace Ixtelin.AxonRetentionReporter
{
    internal static class Program
    {
        /// <summary>
        /// Exist matches these as case-insensitive substrings, so an argument such as "--Install"
        /// also selects the install action.
        /// </summary>
        public const string InstallCommand = "-install";
        public const string UninstallCommand = "-uninstall";
        public const string UpgradeCommand = "-upgrade";
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }
            var action = string.Empty;
            // The checks run in this order, so arguments naming several commands resolve to the
            // first match: install, then uninstall, then upgrade.
            if (Exist(args,InstallCommand))
            {
                action = "Install";
            }
            else if (Exist(args, UninstallCommand))
            {
                action = "Uninstall";
            }
            else if(Exist(args, UpgradeCommand))
            {
                action = "Upgrade";
            }
            else
            {
                Console.WriteLine("invalid params");
                return;
            }

            Console.WriteLine("Action:"+action);
            try
            {
                 // appsettings.json is resolved relative to the current directory, so the
                 // directory is set to the executable's folder first. The file is optional, and a
                 // missing file only leaves the section absent.
                 Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                var config = new ConfigurationBuilder().AddJsonFile("appsettings.json", true, false).Build();
                IConfigurationSection? UIsection = config.GetSection("WebWindowStartupSettings");

                if (UIsection.Exists())
                {
                    string? webApiUrl = UIsection.GetSection("WebServiceDomain").Value;
                    if (!string.IsNullOrEmpty(webApiUrl))
                    {
                        Console.WriteLine("api domain: " + webApiUrl);
                        // The 32-bit view is requested explicitly, and the subkey is opened
                        // writable because ReportStatus is written back after sending.
                        using var retKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                        using var softwareKey = retKey.OpenSubKey(@"Software\Ixtelin\GalsaRio", true);
                        if (softwareKey != null)
                        {
                            var statusStr = softwareKey.GetValue("ReportStatus");
                            // A missing value or anything other than "0" means nothing is sent.
                            // The value is compared through ToString, so a DWORD 0 and a string
                            // "0" both match.
                            if (statusStr != null && statusStr.ToString() == "0")
                            {
                                var curVersion = string.Empty;
                                // Because string.Empty is passed as the default, a missing
                                // CurrentVersion comes back empty and ends the run before any
                                // send.
                                var curVersionObj = softwareKey.GetValue("CurrentVersion", string.Empty);
                                if (curVersionObj != null)
                                {
                                    var curVersionStr = curVersionObj.ToString();
                                    if (!string.IsNullOrEmpty(curVersionStr))
                                    {
                                        curVersion = curVersionStr;
                                    }
                                    else
                                    {
                                        Console.WriteLine("no CurrentVersion");
                                        return;
                                    }
                                }

                                var dimensions = new Dictionary<string, string>();
                                var oldVersion = string.Empty;
                                // Only upgrades carry a dimension. InstalledVersion is added even
                                // when OldVersion is missing, as an empty string.
                                if (action == "Upgrade")
                                {
                                    var oldVersionObj = softwareKey.GetValue("OldVersion", string.Empty);
                                    if (oldVersionObj != null)
                                    {
                                        var oldVersionStr = oldVersionObj.ToString();
                                        if (!string.IsNullOrEmpty(oldVersionStr))
                                        {
                                            oldVersion = oldVersionStr;
                                        }
                                    }
                                    dimensions.Add("InstalledVersion", oldVersion);
                                }
                                // uuid stays null when the UUID value is missing or empty, and it
                                // is passed on as null.
                                string? uuid = null;
                                var uuidObj = softwareKey.GetValue("UUID", string.Empty);
                                if (uuidObj != null)
                                {
                                    var uuidStr = uuidObj.ToString();
                                    if (!string.IsNullOrEmpty(uuidStr))
                                    {
                                        uuid = uuidStr;
                                    }
                                }

                                ISequoiaLogger? logger = null;
                                var mgr = new EnvironmentManager(logger);
                                // No logger is supplied, and .Result blocks until the fingerprint
                                // has been read.
                                var devicefp = mgr.GetDeviceFingerPrint().Result;

                                // Unix seconds with millisecond precision, for example
                                // 1700000000.123.
                                var unixTimestamp =
                                    Math.Round((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds, 3);

                                // Credentials are requested from the same domain with "/sts"
                                // appended.
                                var client = new KinesisClient(webApiUrl);

                                Console.WriteLine("begin to send......");
                                // Waits at most 10 seconds. A timeout or a failed send leaves the
                                // flag unset, so a later run sends again.
                                if (!client.SendDataAsync(action, curVersion, devicefp, unixTimestamp, dimensions, uuid)
                                    .Wait(10000))
                                {
                                    Console.WriteLine("send timed out");
                                    return;
                                }

                                Console.WriteLine("end sending, modify flag");
                                // An int is stored as a DWORD 1, which reads back through ToString
                                // as "1" and so fails the "0" check on later runs.
                                softwareKey.SetValue("ReportStatus", 1);
                                Console.WriteLine("done");
                            }
                        }
                        else
                        {
                            Console.WriteLine("no register item: RegistryHive.CurrentUser RegistryView.Registry32 Software\\Ixtelin\\GalsaRio");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("appsetting is not in correct status, check startup location");
                }
               
            }
            catch (Exception e)
            {
                // This also catches configuration, registry and fingerprint errors, and a send
                // that faults inside Wait. Only the message is printed.
                Console.WriteLine(e.Message);
            }
        }

        private static bool Exist(string[] args,string checkArg)
        {
            // This is a substring match, not equality, so "x-upgradey" also counts. A null array
            // returns false.
            return args != null && args.Any(a => a.Contains(checkArg, StringComparison.OrdinalIgnoreCase));
        }
    }
}
