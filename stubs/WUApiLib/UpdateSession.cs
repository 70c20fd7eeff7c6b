// Stand-in for the Windows Update Agent API (WUApiLib): a session over the state in wua.xml.
namespace WUApiLib
{
    public class UpdateSession
    {
        public UpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }

        public UpdateDownloader CreateUpdateDownloader()
        {
            return new UpdateDownloader();
        }

        public UpdateInstaller CreateUpdateInstaller()
        {
            return new UpdateInstaller();
        }
    }
}
