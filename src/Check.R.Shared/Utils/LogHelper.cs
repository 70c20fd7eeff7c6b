using System;
using System.IO;
using System.Linq;
using NLog;
using NLog.Targets;

namespace Check.R.Shared.Utils
{
    public static class LogHelper
    {
        /// <summary>
        /// Reads the file that the named file target (the first one when null) writes on that day
        /// (today when null). A day without a file throws.
        /// </summary>
        public static LogArgs GetLogFromFileTarget(string targetName, DateTime? date)
        {
            LogManager.Flush();

            var targets = LogManager.Configuration.AllTargets.OfType<FileTarget>();
            var target = targetName == null ? targets.First() : targets.First(t => t.Name == targetName);
            var day = date ?? DateTime.Now;
            var fileName = target.FileName.Render(new LogEventInfo { TimeStamp = day });

            // NLog may keep the file open for writing.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return new LogArgs { Date = day, FileName = fileName, Text = reader.ReadToEnd() };
            }
        }
    }
}
