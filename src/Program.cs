/*
 * Entry point that runs the agent either as a console process or under the Windows service control
 * manager. It logs the version, hooks unhandled exceptions, and exits silently unless the process
 * holds the Administrator role. A single install or uninstall switch (-install, /i, -uninstall,
 * /u) registers or removes the service and then exits, and any other switch also exits. Otherwise
 * it creates a WindowsSvc and starts it directly when interactive, or hands it to ServiceBase.Run.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Check.R.UpdateAgent.Utils;
using NLog;

namespace Check.R.UpdateAgent
{
    class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static WindowsSvc _svc;

        static void Main(string[] args)
        {
            Logger.Info($"Start Agent. Software version: {Assembly.GetExecutingAssembly().GetName().Version}.");

            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                Logger.Fatal(ex.ExceptionObject);
            };

            // Without admin rights the process ends with no log entry or console output.
            if (!IsRunAsAdministrator())
            {
                return;
            }

            // The argument must be a single string of at least two characters, so a lone "-" falls
            // through to a normal start, as does an argument without a - or / prefix.
            if (args is {Length: 1} && args[0].Length > 1)
            {
                if (args[0][0] == '-' || args[0][0] == '/')
                {
                    // The match is case-insensitive after the prefix is stripped, so "/Install"
                    // and "-i" both install.
                    switch (args[0].Substring(1).ToLower())
                    {
                        case "install" or "i":

                            ServiceInstallerUtility.Install();
                            return;

                        case "uninstall" or "u":

                            ServiceInstallerUtility.Uninstall();
                            return;
                    }

                    // An unrecognised switch such as "-x" ends the process without starting the
                    // service.
                    return;
                }
            }

            _svc = new WindowsSvc();

            if (Environment.UserInteractive)
            {
                // Ctrl+C closes the host without waiting for Enter.
                Console.CancelKeyPress += (x, y) => { _svc.SvcStop(); };

                try
                {
                    _svc.SvcStart();
                }
                catch (Exception ex)
                {
                    Logger.Fatal(ex);
                    return;
                }

                Console.WriteLine();

                // SvcStart succeeded, so Host is open and its address collections are non-null.
                foreach (var baseAddress in _svc.Host.BaseAddresses)
                    Console.WriteLine("Service address: {0}\n", baseAddress);

                foreach (var endpoint in _svc.Host.Endpoints)
                    Console.WriteLine("Endpoints: {0}", endpoint.Address);

                Console.WriteLine("\nPress <Enter> to stop service.\n");
                // The call blocks here while WCF threads serve client calls.
                Console.ReadLine();

                try
                {
                    _svc.SvcStop();
                }
                catch (Exception ex)
                {
                    Logger.Fatal(ex);
                }
            }
            else
            {
                // This blocks until the service stops, and OnStart and OnStop drive the host.
                ServiceBase.Run(_svc);
            }
        }

        /// <summary>
        /// Any failure while reading the identity counts as not being an administrator.
        /// </summary>
        private static bool IsRunAsAdministrator()
        {
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();

                if (wi != null)
                {
                    WindowsPrincipal wp = new WindowsPrincipal(wi);
                    // Under UAC, a non-elevated token of an admin user returns false here.
                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
    }
}
