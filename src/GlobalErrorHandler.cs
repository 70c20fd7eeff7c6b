/*
 * Logs any exception that WCF reports as unhandled to both the console and the logger, and leaves
 * the outgoing fault message unchanged.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using NLog;

namespace Check.R.UpdateAgent
{
    public class GlobalErrorHandler : IErrorHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }

        public bool HandleError(Exception error)
        {
            Console.WriteLine("Unhandled service exception | " + error.Message);
            Logger.Error(error);
            // Returning true tells WCF that the error is handled, so it need not abort the
            // session.
            return true;
        }
    }
}
