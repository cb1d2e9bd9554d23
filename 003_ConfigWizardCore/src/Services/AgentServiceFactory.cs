/*
 * Picks the service implementation for the running OS. On Windows the settings pass through
 * unchanged. Elsewhere a LinuxService gets the path with backslashes turned into slashes and a
 * trailing ".exe" removed; for example, "agents\run.exe" becomes "agents/run".
 */
using System;
using System.Runtime.InteropServices;
using ConfigWizard.Core.Model;

namespace ConfigWizard.Core.Services;

public static class AgentServiceFactory
{
    public static IAgentService Create(string serviceName, string description, Credential credential, string[] arguments, string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new WindowsService
            {
                Name = serviceName,
                Description = description,
                Credential = credential,
                Arguments = arguments,
                Path = path
            };
        }

        // Linux / Unix path handling
        string linuxPath = path;
        linuxPath = linuxPath.Replace("\\", "/");

        // Trim ".exe" if present (unlikely on Linux, but keep logic consistent)
        if (linuxPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // The suffix match ignores case, so ".EXE" is dropped too; exactly the last four
            // characters are cut.
            linuxPath = linuxPath.Substring(0, linuxPath.Length - 4);
        }

        return new LinuxService
        {
            Name = serviceName,
            Description = description,
            Credential = credential,
            Arguments = arguments,
            Path = linuxPath
        };
    }
}
