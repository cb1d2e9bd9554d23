// Routes of the central API stand-in that the agent (002) calls.
// The stand-in refuses every request carrying a key (see Program.cs). Every agent route sits behind
// the licence, so a request without a credential is refused as well: the licence check
// (GET api/v1/servers/{agent}), jobs, job logs, Telegraf configuration and the hub connection.
public static class AgentRoutes
{
    public static void MapAgentRoutes(this WebApplication app)
    {
        IResult Refuse() => Results.Text("No credential: refused by the licence server stand-in.", statusCode: StatusCodes.Status401Unauthorized);

        app.MapGet("/api/v1/servers/{agentName}", (string agentName) => Refuse());
        app.MapPost("/api/v1/servers", () => Refuse());
        app.MapGet("/api/v1/jobs/{agentName}", (string agentName) => Refuse());
        app.MapPost("/api/v1/jobs/WriteLog", () => Refuse());
        app.MapPost("/api/v1/jobs/{jobId:guid}", (Guid jobId) => Refuse());
        app.MapGet("/api/v1/configuration/{agentName}", (string agentName) => Refuse());
        app.MapGet("/api/v1/configuration/hash/{agentName}", (string agentName) => Refuse());
        app.MapPost("/api/v1/agentcommand", () => Refuse());
        app.Map("/ws/agent", () => Refuse());
    }
}
