// Stand-in for the central CyraVan API, hub and licence server, which are not in this repository.
// It listens on 127.0.0.1 (appsettings.json "Urls", or --urls). As the licence server it refuses
// every request carrying an organization key, licence key or API key with 401, keys it handed out
// included. Routes: WizardRoutes.cs (config wizard) and AgentRoutes.cs (agent).

var app = WebApplication.CreateBuilder(args).Build();

app.Use(async (context, next) =>
{
    var request = context.Request;
    bool carriesKey = request.Headers.Authorization.Count > 0
        || request.Headers.Keys.Any(h => h.Contains("key", StringComparison.OrdinalIgnoreCase))
        || request.Query.Keys.Any(q => q.Contains("key", StringComparison.OrdinalIgnoreCase));
    if (carriesKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsync("Key refused by the licence server stand-in.");
        return;
    }
    await next();
});

app.MapGet("/", () => "CyraVan central API stand-in");
app.MapWizardRoutes();
app.MapAgentRoutes();

app.Run();
