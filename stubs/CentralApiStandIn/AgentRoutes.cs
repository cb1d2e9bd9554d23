// Routes of the central API stand-in that the agent (002) calls.
// The stand-in refuses every request carrying a key (see Program.cs).
public static class AgentRoutes
{
    public static void MapAgentRoutes(this WebApplication app)
    {
    }
}
