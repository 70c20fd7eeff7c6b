// Stand-in for the Windows Update Agent API (WUApiLib): the agent's version, from wua.xml.
using System;

namespace WUApiLib
{
    public class WindowsUpdateAgentInfo
    {
        public object GetInfo(object varInfoIdentifier)
        {
            if ((string)varInfoIdentifier != "ProductVersionString")
                throw new ArgumentException($"Unknown info: {varInfoIdentifier}", nameof(varInfoIdentifier));

            return (string)WuaStore.Load().Attribute("agentVersion");
        }
    }
}
