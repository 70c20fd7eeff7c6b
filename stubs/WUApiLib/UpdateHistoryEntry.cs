// Stand-in for the Windows Update Agent API (WUApiLib): one entry of the history in wua.xml.
using System;

namespace WUApiLib
{
    public class UpdateHistoryEntry
    {
        public UpdateHistoryEntry(DateTime date, string title, UpdateOperation operation, OperationResultCode resultCode)
        {
            Date = date;
            Title = title;
            Operation = operation;
            ResultCode = resultCode;
        }

        public DateTime Date { get; }

        public string Title { get; }

        public UpdateOperation Operation { get; }

        public OperationResultCode ResultCode { get; }
    }
}
