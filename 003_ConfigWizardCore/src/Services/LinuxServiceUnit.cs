/*
 * Produces the text of an agent's systemd unit and reads the User= value back from a unit that has
 * already been written. Build fills fixed [Unit], [Service] and [Install] sections with the
 * caller's description, command line, working directory and account. It also sets DOTNET_ROOT and
 * PATH, and adds invariant globalization only when IsIcuAvailable finds no ICU library.
 */
using System;
using System.IO;

namespace ConfigWizard.Core.Services
{
    // Erzeugt Inhalt und Bestandteile der Linux-systemd-Unit.
    public static class LinuxServiceUnit
    {
        public const string DotnetRoot = "/usr/share/dotnet";
        /// <summary>
        /// Set explicitly because a systemd service does not inherit a login shell's PATH.
        /// </summary>
        public const string DefaultPath = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";

        // Robustheitshaertung der Unit:
        //  - Restart=on-failure (kein Endlos-Restart bei sauberem Stopp),
        //  - KillMode=control-group + TimeoutStopSec=15 (Agenten-Kind-Prozessbaum wird beim
        //    Unit-Stopp mitbeendet statt als Waisen weiterzulaufen),
        //  - NoNewPrivileges=true (Privilege-Escalation-Schutz).
        public static string Build(string description, string execStart, string workingDirectory, string user)
        {
            bool icuAvailable = IsIcuAvailable();
            // When ICU is present the placeholder is empty, which leaves a blank line before
            // [Install]; systemd ignores blank lines.
            string globalization = icuAvailable ? string.Empty : "Environment=\"DOTNET_SYSTEM_GLOBALIZATION_INVARIANT=1\"\n";

            // In this verbatim interpolated string "" becomes a single quote mark, so the unit
            // gets Environment="DOTNET_ROOT=/usr/share/dotnet".
            return @$"[Unit]
Description={description}
After=network-online.target
Wants=network-online.target

[Service]
Type=simple
ExecStart={execStart}
WorkingDirectory={workingDirectory}
User={user}
Restart=on-failure
RestartSec=5
KillMode=control-group
TimeoutStopSec=15
NoNewPrivileges=true
Environment=""DOTNET_ROOT={DotnetRoot}""
Environment=""PATH={DefaultPath}""
{globalization}
[Install]
WantedBy=multi-user.target
";
        }

        // Liest die effektive User=-Zeichenkette aus einer bereits geschriebenen Unit-Datei.
        public static string ReadUser(string unitPath)
        {
            // Returns null for a missing file, no User= line, an empty value, or an I/O or access
            // error. The prefix test ignores case and the first match wins, e.g. " user= svc "
            // gives "svc".
            try
            {
                if (!File.Exists(unitPath)) return null;

                foreach (string rawLine in File.ReadAllLines(unitPath))
                {
                    string l = rawLine.Trim();
                    if (l.StartsWith("User=", StringComparison.OrdinalIgnoreCase))
                    {
                        string v = l.Substring("User=".Length).Trim();
                        return v.Length > 0 ? v : null;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            return null;
        }

        // ICU ist die native i18n-Bibliothek, ohne die .NET nur im Invariant-Globalization-Modus startet.
        private static bool IsIcuAvailable()
        {
            string[] dirs = new[]
            {
                "/usr/lib", "/usr/lib64", "/lib", "/lib64",
                "/usr/lib/x86_64-linux-gnu", "/lib/x86_64-linux-gnu", "/usr/lib/aarch64-linux-gnu"
            };
            foreach (string d in dirs)
            {
                try
                {
                    // The pattern also matches versioned names such as libicuuc.so.70; a directory
                    // that cannot be read is skipped and the next one tried.
                    if (Directory.Exists(d) && Directory.GetFiles(d, "libicuuc.so*").Length > 0)
                        return true;
                }
                catch (Exception) { }
            }

            return false;
        }
    }
}
