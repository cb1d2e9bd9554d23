/*
 * Hosts a minimal ASP.NET Core app on a free loopback port that answers the agent's central
 * endpoints from settable lists and records what the agent sends in concurrent queues. Server-list
 * requests are split by User-Agent into licence calls and ordinary calls, and one agent WebSocket
 * stays open so SendAsync can play the hub.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Alnorel.CyraVan.API.DTO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests;

/// <summary>
/// The central API and hub, played by the test itself on 127.0.0.1 for the agent's jobs that sit
/// behind the licence check. The licence check itself (User-Agent "CyraVan-Agent") only ever gets
/// the statuses a test queues, never a success.
/// </summary>
public sealed class CentralPlay : IAsyncDisposable
{
    readonly WebApplication _app;
    public string BaseUrl { get; }

    /// <summary>
    /// Status codes handed out in order to licence calls; once the queue is empty, each licence
    /// call gets 401.
    /// </summary>
    public ConcurrentQueue<int> LicenceStatuses { get; } = new();
    public ConcurrentQueue<string> LicenceCalls { get; } = new();
    public List<ServerDto> Servers { get; set; } = new();
    public List<JobDto> Jobs { get; set; } = new();
    public int JobsStatus { get; set; } = 200;
    public string ConfigHash { get; set; } = "hash-1";
    public string Config { get; set; } = "";
    public ConcurrentQueue<WriteLogRequestDto> Logs { get; } = new();
    public ConcurrentQueue<JobDto> JobUpdates { get; } = new();
    public ConcurrentQueue<string> HubQueries { get; } = new();
    /// <summary>
    /// The counters are public fields, not properties, so the handlers can increment them with
    /// Interlocked, which needs a ref.
    /// </summary>
    public int ServerListCalls;
    public ConcurrentQueue<string> ApiKeysSent { get; } = new();
    public int JobListCalls;

    WebSocket? _hub;
    readonly SemaphoreSlim _hubLock = new(1, 1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the task, such as the socket-accepting request.
    /// </summary>
    readonly TaskCompletionSource _hubConnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource _closing = new(TaskCreationOptions.RunContinuationsAsynchronously);

    CentralPlay()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the one actually bound is read back into BaseUrl
        // after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.MapGet("/api/v1/servers/{agent}", (HttpContext c) =>
        {
            if (c.Request.Headers.UserAgent.ToString() != "CyraVan-Agent")
            {
                Interlocked.Increment(ref ServerListCalls);
                ApiKeysSent.Enqueue(c.Request.Headers["X-Api-Key"].ToString());
                return Results.Json(new GetServersResponseDto { Servers = Servers });
            }
            LicenceCalls.Enqueue(c.Request.Path);
            return Results.StatusCode(LicenceStatuses.TryDequeue(out var s) ? s : 401);
        });
        _app.MapPost("/api/v1/servers", () => Results.Json(new UpdateServersResponseDto { Result = true }));
        // The increment always yields a value above zero, so only JobsStatus decides: 200 sends
        // the job list, and any other value sends "refused" with that status.
        _app.MapGet("/api/v1/jobs/{agent}", () => Interlocked.Increment(ref JobListCalls) > 0 && JobsStatus == 200
            ? Results.Json(new GetJobsResponseDto { Jobs = Jobs, Result = true })
            : Results.Text("refused", statusCode: JobsStatus));
        _app.MapPost("/api/v1/jobs/WriteLog", (WriteLogRequestDto r) => { Logs.Enqueue(r); return Results.Json(new WriteLogResponseDto { Result = true }); });
        _app.MapPost("/api/v1/jobs/{id:guid}", (Guid id, JobDto j) => { JobUpdates.Enqueue(j); return Results.Json(new UpdateJobResponseDto { Result = true }); });
        _app.MapGet("/api/v1/configuration/hash/{agent}", () => ConfigHash);
        _app.MapGet("/api/v1/configuration/{agent}", () => Config);
        _app.Map("/ws/agent", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) return;
            HubQueries.Enqueue(c.Request.QueryString.Value!);
            _hub = await c.WebSockets.AcceptWebSocketAsync();
            _hubConnected.TrySetResult();
            // The request is held open until DisposeAsync completes _closing, because returning
            // would end the request and close the socket that SendAsync uses.
            await _closing.Task;
        });
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public static CentralPlay Start() => new();

    /// <summary>Plays the hub: sends one command to the connected agent and returns its reply.</summary>
    public async Task<JsonElement> SendAsync(object command)
    {
        await _hubConnected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await _hubLock.WaitAsync();
        try
        {
            await _hub!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(command, command.GetType()), WebSocketMessageType.Text, true, default);
            // Replies are gathered in one 1 MiB buffer (1 << 20 = 1,048,576 bytes), each frame
            // appended at count until EndOfMessage.
            var buffer = new byte[1 << 20];
            int count = 0;
            WebSocketReceiveResult r;
            do
            {
                // Each frame read gets its own 60-second token, so a slow reply fails with
                // cancellation instead of hanging.
                r = await _hub.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
                count += r.Count;
            } while (!r.EndOfMessage);
            return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count)).RootElement;
        }
        finally { _hubLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing _closing first lets the held /ws/agent request return, so StopAsync does not
        // wait on it.
        _closing.TrySetResult();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
