// A host of the core library: configuration, the registration entry point, one resolved service
// and one call. The call is QPilot's connectivity test, posted to the LLM endpoint that
// QPilotAPI:Url names (here the stand-in in stubs/QPilotLlm, on 127.0.0.1:5190).
using Alnorel.CyraVan.Core.App;
using Alnorel.CyraVan.Core.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddCyraVanCore(builder.Configuration);

using IHost host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();
IQPilotService qpilot = scope.ServiceProvider.GetRequiredService<IQPilotService>();
Console.WriteLine(await qpilot.TestAsync(args.FirstOrDefault() ?? "example-org"));
