/*
 * Reads the installed Windows Update Agent's product version string through WUApiLib.
 */
using WUApiLib;

namespace Wua.Engine
{
    public static class WuaVersion
    {
        public static string GetWuaVersion()
        {
            return new WindowsUpdateAgentInfo().GetInfo("ProductVersionString").ToString();
        }
    }
}
