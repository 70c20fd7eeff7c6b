/*
 * The stages and outcomes reported for a background update run.
 */
namespace Wua.Core.Svc.Args
{
    public enum WuaState
    {
        Searching,
        Downloading,
        Installing,
        Completed,
        Canceled,
        Failed
    }
}
