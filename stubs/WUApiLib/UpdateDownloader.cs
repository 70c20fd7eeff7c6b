// Stand-in for the Windows Update Agent API (WUApiLib): marks the updates downloaded in wua.xml,
// after each one's downloadDelay (milliseconds) when it has one.
using System.Threading;

namespace WUApiLib
{
    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        public UpdateResult Download()
        {
            foreach (var update in Updates)
            {
                Thread.Sleep((int?)WuaStore.Find(WuaStore.Load(), update).Attribute("downloadDelay") ?? 0);
                WuaStore.Change(root => WuaStore.Find(root, update).SetAttributeValue("downloaded", true));
            }

            return new UpdateResult(OperationResultCode.orcSucceeded, false);
        }
    }
}
