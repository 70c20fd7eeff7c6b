// Stand-in for the Windows Update Agent API (WUApiLib): what a history entry did.
namespace WUApiLib
{
    public enum UpdateOperation
    {
        uoInstallation = 1,
        uoUninstallation = 2
    }
}
