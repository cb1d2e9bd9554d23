// Routes of the central API stand-in that the config wizard (005) calls: enrollment.
// Enrollment answers "pending" until a test's own call approves the code; the keys it then hands
// out are refused like any other key (see Program.cs).
using System.Collections.Concurrent;

public static class WizardRoutes
{
    record Enrollment(string Status, string? OrganizationName, string? AgentName, string[]? ApiKeys);

    static readonly ConcurrentDictionary<string, Enrollment> Enrollments = new();

    public static void MapWizardRoutes(this WebApplication app)
    {
        app.MapPost("/api/v1/enrollment/initiate", () =>
        {
            string code = Guid.NewGuid().ToString();
            Enrollments[code] = new Enrollment("pending", null, null, null);
            return Results.Ok(new { EnrollmentCode = code });
        });

        app.MapGet("/api/v1/enrollment/status/{code}", (string code) =>
            Enrollments.TryGetValue(code, out var e) ? Results.Ok(e) : Results.NotFound());

        // Test-only: approves a pending code for an organization and agent.
        app.MapPost("/test/enrollment/{code}/approve", (string code, string org, string agent) =>
        {
            if (!Enrollments.ContainsKey(code)) return Results.NotFound();
            Enrollments[code] = new Enrollment("approved", org, agent, new[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") });
            return Results.Ok();
        });
    }
}
