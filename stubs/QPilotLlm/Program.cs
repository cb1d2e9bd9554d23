// Plain stand-in for the QPilot LLM endpoint (the named clients "qpilot-api" and
// "qpilot-api-internal" of the core's QPilotService). No model runs here: POST api/chat answers
// with a short plain reply built from the request, and counts words as tokens.
// It listens on the "Urls" setting (--urls or ASPNETCORE_URLS), by default http://127.0.0.1:5190.
QPilotLlmStandIn.Create(args).Run();

public static class QPilotLlmStandIn
{
    public record ChatContext(string? OrgName, string? ServiceType, string? ServiceId,
        string? ServerName, string? DatabaseName, bool IsInternal);
    public record ChatRequest(string? Prompt, ChatContext? Context);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5190");
        var app = builder.Build();
        app.MapPost("/api/chat", (ChatRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Prompt))
                return Results.BadRequest("prompt is required");
            string prompt = request.Prompt;
            long inputTokens = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            string firstLine = prompt.Split('\n')[0].Trim();
            string reply = $"QPilot stand-in ({request.Context?.ServiceType ?? "unknown"}" +
                $"{(request.Context?.IsInternal == true ? ", internal" : "")}) for {request.Context?.OrgName ?? "(no org)"}: " +
                $"received {inputTokens} words beginning \"{(firstLine.Length > 60 ? firstLine[..60] : firstLine)}\".";
            long outputTokens = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            return Results.Ok(new { reply, inputTokens, outputTokens });
        });
        return app;
    }
}
