/*
 * Installs or uninstalls this executable as a Windows service by running the managed installer on
 * its own path. Each method returns false on any exception.
 */
using System.Configuration.Install;
using System.Reflection;

namespace Check.R.UpdateAgent.Utils
{
    public class ServiceInstallerUtility
    {
        private static readonly string ExePath = Assembly.GetExecutingAssembly().Location;

        public static bool Install()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new [] { ExePath });
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static bool Uninstall()
        {
            try
            {
                // The "/u" switch puts InstallHelper into uninstall mode.
                ManagedInstallerClass.InstallHelper(new [] { "/u", ExePath });
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
