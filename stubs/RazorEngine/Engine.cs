// Stand-in for the RazorEngine package (not served): only the members the core calls.
// The template work is handed to RazorLight (RazorEngineService.cs).
using RazorEngine.Templating;

namespace RazorEngine
{
    /// <summary>The process-wide engine that callers set once and then use.</summary>
    public static class Engine
    {
        public static IRazorEngineService Razor { get; set; } = RazorEngineService.Create(new Configuration.TemplateServiceConfiguration());
    }
}

namespace RazorEngine.Configuration
{
    /// <summary>Engine settings: the namespaces every template imports.</summary>
    public class TemplateServiceConfiguration
    {
        public ISet<string> Namespaces { get; set; } = new HashSet<string>();
    }
}
