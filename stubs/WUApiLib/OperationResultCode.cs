// Stand-in for the Windows Update Agent API (WUApiLib): how a download or install ended.
namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted
    }
}
