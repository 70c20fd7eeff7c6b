/*
 * Helpers the agent calls for facts about the machine and its Windows Update settings. They read
 * the UUID from WMI, build an XML summary of the network adapters, read and write the WSUS policy
 * values under the WindowsUpdate registry key, and start programs to restart the machine or pass
 * wuauclt commands. The program launches share Run, which blocks until the program exits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Microsoft.Win32;
using Wua.Core.Svc;

namespace Wua.Engine
{
    public static class WuaUtils
    {
        /// <summary>
        /// The policy key that GetMachineSettings reads and SetUpMachineToWsus writes; its AU
        /// subkey holds UseWUServer.
        /// </summary>
        private const string WindowsUpdateKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

        public static string GetMachineUuid()
        {
            var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");

            // Returns the first product's UUID. No products gives null, and so does a null UUID
            // value.
            foreach (ManagementBaseObject product in searcher.Get())
                return product["UUID"]?.ToString();

            return null;
        }

        /// <summary>
        /// The host name and each adapter that is up and not loopback, with its MAC and IP
        /// addresses.
        /// </summary>
        public static XElement GetNetworkParameters()
        {
            // Shape: a network element with a host attribute, holding adapter elements with name
            // and mac attributes and one ip child per unicast address. The mac is
            // PhysicalAddress.ToString, which is hex digits without separators.
            return new XElement("network", new XAttribute("host", Dns.GetHostName()),
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => new XElement("adapter", new XAttribute("name", n.Name), new XAttribute("mac", n.GetPhysicalAddress()),
                        n.GetIPProperties().UnicastAddresses.Select(a => new XElement("ip", a.Address)))));
        }

        /// <summary>
        /// The machine's WSUS settings; null when no server is set, or when config is given and
        /// the machine's server or target group differs from it.
        /// </summary>
        public static WuaWsusConfig GetMachineSettings(WuaWsusConfig config)
        {
            // A missing key gives null here. The ?. reads then leave every field null, so the
            // method returns null.
            using (var key = Registry.LocalMachine.OpenSubKey(WindowsUpdateKey))
            {
                // A value that is not a string, such as a DWORD, reads as null.
                var settings = new WuaWsusConfig
                {
                    Server = key?.GetValue("WUServer") as string,
                    StatusServer = key?.GetValue("WUStatusServer") as string,
                    TargetGroup = key?.GetValue("TargetGroup") as string
                };

                if (settings.Server == null)
                    return null;

                // Server and TargetGroup are compared ignoring case, so a config TargetGroup of
                // "Lab" matches "LAB". StatusServer is not compared, and a null config value
                // matches only a null machine value.
                if (config != null && (!string.Equals(config.Server, settings.Server, StringComparison.OrdinalIgnoreCase) ||
                                       !string.Equals(config.TargetGroup, settings.TargetGroup, StringComparison.OrdinalIgnoreCase)))
                    return null;

                return settings;
            }
        }

        public static void SetUpMachineToWsus(WuaWsusConfig config, bool detectNow)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // CreateSubKey opens the key or creates it, so this also works on a machine that has
            // no WindowsUpdate policy yet.
            using (var key = Registry.LocalMachine.CreateSubKey(WindowsUpdateKey))
            using (var au = key.CreateSubKey("AU"))
            {
                key.SetValue("WUServer", config.Server);
                // A null or empty StatusServer falls back to Server, so both values point at the
                // same server.
                key.SetValue("WUStatusServer", string.IsNullOrEmpty(config.StatusServer) ? config.Server : config.StatusServer);
                key.SetValue("TargetGroup", config.TargetGroup);
                // Setting TargetGroupEnabled and UseWUServer to 1 turns on client-side targeting
                // and use of the configured server.
                key.SetValue("TargetGroupEnabled", 1);
                au.SetValue("UseWUServer", 1);
            }

            // Runs after the registry writes, so detection starts with the new server settings.
            if (detectNow)
                DetectNow();
        }

        /// <summary>
        /// Restarts the machine after options.Delay seconds, at once when options is null.
        /// </summary>
        public static void Restart(RebootOptions options)
        {
            // For example, Delay 60 and Message "Maintenance" give /r /t 60 /c "Maintenance", and
            // a null options gives /r /t 0.
            var arguments = $"/r /t {options?.Delay ?? 0}";

            if (!string.IsNullOrEmpty(options?.Message))
                arguments += $" /c \"{options.Message}\"";

            Run("shutdown.exe", arguments);
        }

        /// <summary>
        /// DetectNow, ReportNow and ShowWu each pass one wuauclt switch and return when it exits,
        /// without looking at its exit code.
        /// </summary>
        public static void DetectNow()
        {
            Run("wuauclt.exe", "/detectnow");
        }

        public static void ReportNow()
        {
            Run("wuauclt.exe", "/reportnow");
        }

        public static void ShowWu()
        {
            Run("wuauclt.exe", "/ShowWU");
        }

        /// <summary>
        /// Runs a program found by name or path and waits for its exit code. A program that can't
        /// start throws.
        /// </summary>
        internal static int Run(string fileName, string arguments)
        {
            // UseShellExecute false starts the program directly, without the shell, and
            // CreateNoWindow hides its console.
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Waits with no timeout, so a program that never exits blocks the caller.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
