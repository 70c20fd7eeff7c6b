/*
 * The commands a client sends one way through the Command operation.
 */
namespace Wua.Core.Svc.Contract
{
    public enum Cmd
    {
        WuaUpgradeCheck,
        SearchDownloadInstall,
        DetectNow,
        ReportNow,
        ShowWu,
        Cancel
    }
}
