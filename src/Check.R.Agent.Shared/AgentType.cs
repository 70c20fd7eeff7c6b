/*
 * The kinds of agent, each mapped to its own port and ID file.
 */
namespace Check.R.Agent.Shared
{
    public enum AgentType
    {
        WUA
    }
}
