// Stand-in for the RazorEngine package (not served): compiles and runs templates through
// RazorLight, keeping compiled templates under the caller's key.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using RazorEngine.Configuration;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using RazorLight;
using RazorLight.Compilation;
using RazorLight.Extensions;
using RazorLight.Razor;

namespace RazorEngine.Templating
{
    public interface IRazorEngineService : IDisposable
    {
        bool IsTemplateCached(string name, Type? modelType);
        string Run(string name, Type? modelType = null, object? model = null);
        string RunCompile(string templateSource, string name, Type? modelType = null, object? model = null);
    }

    public static class RazorEngineService
    {
        /// <summary>Templates compile against the calling assembly and the assemblies it references.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IRazorEngineService Create(TemplateServiceConfiguration config) => new RazorLightEngineService(config, Assembly.GetCallingAssembly());
    }

    internal sealed class RazorLightEngineService : IRazorEngineService
    {
        private readonly IRazorLightEngine _engine;
        private readonly string _usings;

        public RazorLightEngineService(TemplateServiceConfiguration config, Assembly operatingAssembly)
        {
            var services = new ServiceCollection();
            services.AddRazorLight()
                .UseMemoryCachingProvider()
                .SetOperatingAssembly(operatingAssembly);
            services.AddSingleton<RazorLightProject, NoRazorProject>();
            // Templates compile against the assemblies the running application was started with.
            services.AddSingleton<IMetadataReferenceManager, ApplicationReferences>();
            _engine = services.BuildServiceProvider().GetRequiredService<IRazorLightEngine>();
            // RazorLight leaves its default namespaces out of string templates, so each template
            // starts with them.
            _usings = string.Concat(config.Namespaces.Select(ns => $"@using {ns}\n"));
        }

        public bool IsTemplateCached(string name, Type? modelType) => _engine.Handler.Cache.RetrieveTemplate(Key(name)).Success;

        public string Run(string name, Type? modelType = null, object? model = null)
        {
            var cached = _engine.Handler.Cache.RetrieveTemplate(Key(name));
            if (!cached.Success)
                throw new InvalidOperationException($"No template with the key '{name}' is compiled.");
            return _engine.RenderTemplateAsync(cached.Template.TemplatePageFactory(), model).GetAwaiter().GetResult();
        }

        public string RunCompile(string templateSource, string name, Type? modelType = null, object? model = null) =>
            _engine.CompileRenderStringAsync(Key(name), _usings + templateSource, model).GetAwaiter().GetResult();

        public void Dispose() { }

        // RazorLight writes the key into the generated source, so any text the caller uses as a key
        // is stored under its hash.
        private static string Key(string name) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

        private sealed class ApplicationReferences : IMetadataReferenceManager
        {
            public HashSet<MetadataReference> AdditionalMetadataReferences { get; } = new();

            public IReadOnlyList<MetadataReference> Resolve(Assembly assembly) =>
                ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Append(assembly.Location)
                    .Distinct()
                    .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
                    .Concat(AdditionalMetadataReferences)
                    .ToList();
        }
    }
}
