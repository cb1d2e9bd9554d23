using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Alnorel.CyraVan.Core;


public static class OSUtil
{
    public static string GetVersion()
    {
        // on windows, get version from file version
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // get version from file version
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule!.FileName);
            // Only major.minor.build is used; the revision part is dropped so both platforms
            // report three parts.
            return $"{fileVersionInfo.FileMajorPart}.{fileVersionInfo.FileMinorPart}.{fileVersionInfo.FileBuildPart}";
        }
        // on linux, get version from assembly version
        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        if (version != null)
        {
            // Build is -1 when the assembly version has only two parts, giving e.g. "1.7.-1".
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
        // fallback to linux
        return "Linux";
    }

    public static string GetUserAgent()
    {
        // The year comes from the current UTC clock, not from the build.
        return $"CyraVan.Agent/{GetVersion()} (CyraVan.Agent; OS:{(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : "Linux")}; copyright alnorel {DateTime.UtcNow.Year})";
    }
}
