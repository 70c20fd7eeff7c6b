using System;
using System.IO;

namespace Check.R.Agent.Shared
{
    public static class Assistant
    {
        /// <summary>
        /// Each agent type listens on its own fixed port, which consoles know.
        /// </summary>
        public static int GetAgentPort(AgentType agentType)
        {
            return agentType switch
            {
                AgentType.WUA => 8734,
                _ => throw new ArgumentOutOfRangeException(nameof(agentType))
            };
        }

        public static Uri GetOwnNetTcpBaseLocalhost(int port, string path)
        {
            return new Uri($"net.tcp://localhost:{port}/{path}");
        }

        /// <summary>
        /// The ID is kept in a file beside the executable (e.g. WUA.id), so it stays the same
        /// across restarts. A missing or unreadable file gets a new ID.
        /// </summary>
        public static Guid GetOrCreateAgentGuid(AgentType agentType)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{agentType}.id");

            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var id))
                return id;

            id = Guid.NewGuid();
            File.WriteAllText(path, id.ToString());

            return id;
        }
    }
}
