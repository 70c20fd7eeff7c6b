/*
 * ServiceBase subclass that owns the WCF Host. SvcStart and SvcStop serve both the console path
 * and the service callbacks, and the callbacks log and rethrow failures so the start or stop is
 * reported as failed.
 */
using System;
using System.IO;
using System.ServiceProcess;
using NLog;

namespace Check.R.UpdateAgent
{
    internal class WindowsSvc : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Host Host { get; private set; }

        public void SvcStart()
        {
            try
            {
                // A service starts with a system directory as its working directory, so this makes
                // relative paths resolve next to the executable. A failure here is logged and
                // start continues.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            Host = new Host();
            Host.Open();
        }

        public void SvcStop()
        {
            // Requires SvcStart to have run first, since Host is null before then.
            Host.Close();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                SvcStart();
            }
            catch (Exception e)
            {
                Logger.Fatal(e);
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                SvcStop();
            }
            catch (Exception e)
            {
                Logger.Fatal(e);
                throw;
            }
        }
    }
}
