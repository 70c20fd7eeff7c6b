/*
 * The service-level commands for the one-way ServiceCommand operation.
 */
namespace Wua.Core.Svc.Contract
{
    public enum SvcCmd
    {
        Restart,
        Log
    }
}
