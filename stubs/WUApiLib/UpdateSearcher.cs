// Stand-in for the Windows Update Agent API (WUApiLib): searches the updates and reads the history
// in wua.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WUApiLib
{
    public class UpdateSearcher
    {
        /// <summary>
        /// Knows only the criteria "IsInstalled=0" and "IsInstalled=1".
        /// </summary>
        public SearchResult Search(string criteria)
        {
            // Unlike the real searcher, which accepts compound criteria joined with "and" or "or",
            // any other criteria throw here.
            var match = Regex.Match(criteria, @"^\s*IsInstalled\s*=\s*([01])\s*$");

            if (!match.Success)
                throw new ArgumentException($"Unsupported criteria: {criteria}", nameof(criteria));

            var installed = match.Groups[1].Value == "1";
            var updates = new UpdateCollection();

            updates.AddRange(WuaStore.Load().Elements("update")
                .Where(u => ((bool?)u.Attribute("installed") ?? false) == installed)
                .Select(u => new Update((string)u.Attribute("id"), (string)u.Attribute("title"))));

            return new SearchResult(updates);
        }

        public int GetTotalHistoryCount()
        {
            return WuaStore.Load().Elements("history").Elements().Count();
        }

        public List<UpdateHistoryEntry> QueryHistory(int startIndex, int count)
        {
            return WuaStore.Load().Elements("history").Elements().Skip(startIndex).Take(count)
                .Select(e => new UpdateHistoryEntry((DateTime)e.Attribute("date"), (string)e.Attribute("title"),
                    (UpdateOperation)Enum.Parse(typeof(UpdateOperation), (string)e.Attribute("operation")),
                    (OperationResultCode)Enum.Parse(typeof(OperationResultCode), (string)e.Attribute("result"))))
                .ToList();
        }
    }
}
