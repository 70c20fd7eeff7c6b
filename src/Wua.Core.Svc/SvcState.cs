/*
 * Whether the command that a packet reports succeeded or failed.
 */
namespace Wua.Core.Svc
{
    public enum SvcState
    {
        Ok,
        Error
    }
}
