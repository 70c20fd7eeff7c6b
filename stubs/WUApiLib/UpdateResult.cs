// Stand-in for the Windows Update Agent API (WUApiLib): the result of a download or an install.
namespace WUApiLib
{
    public class UpdateResult
    {
        public UpdateResult(OperationResultCode resultCode, bool rebootRequired)
        {
            ResultCode = resultCode;
            RebootRequired = rebootRequired;
        }

        public OperationResultCode ResultCode { get; }

        public bool RebootRequired { get; }
    }
}
