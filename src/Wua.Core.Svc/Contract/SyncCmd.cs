/*
 * The commands that ExecuteCmd answers directly with a string result.
 */
namespace Wua.Core.Svc.Contract
{
    public enum SyncCmd
    {
        Ping,
        Uuid,
        Date,
        NetworkParameters,
        WuaVersion,
        MachineSettings,
        SetUpMachineToWsus
    }
}
