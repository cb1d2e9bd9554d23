/*
 * Controls an agent as a systemd unit stored in /etc/systemd/system/<Name>.service, with the same
 * members as WindowsService. IsInstalled only tests whether that file exists, and each control
 * method returns silently when it is missing. Install writes the unit text from
 * LinuxServiceUnit.Build, reloads systemd and enables the unit. Uninstall stops, disables, deletes
 * the file and reloads. The other calls run systemctl and wait for it to exit without reading its
 * exit code.
 */
using ConfigWizard.Core.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ConfigWizard.Core.Services
{
    public class LinuxService : IAgentService
    {

        #region ...properties...
        public string Name { get; set; }
        public string Description { get; set; }
        public Credential Credential { get; set; }
        public string[] Arguments { get; set; }
        public string Path { get; set; }
        [JsonIgnore]
        public bool IsInstalled
        {
            get
            {
                return File.Exists("/etc/systemd/system/" + Name + ".service");
            }
        }
        [JsonIgnore]
        public string Status
        {
            // Maps systemctl is-active output: active, inactive and failed become Running, Stopped
            // and Failed, any other word passes through unchanged, and a failure to run systemctl
            // gives "Unknown".
            get
            {
                if (!IsInstalled) return "Not Installed";

                ProcessStartInfo startInfo = new ProcessStartInfo("systemctl", $"is-active \"{Name}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                try
                {
                    using var p = Process.Start(startInfo);
                    string output = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit();

                    if (output == "active") return "Running";
                    if (output == "inactive") return "Stopped";
                    if (output == "failed") return "Failed";
                    return output; // z. B. "activating" oder "deactivating"
                }
                catch
                {
                    return "Unknown";
                }
            }
        }
        #endregion

        #region ...methods...

        /// <summary>
        /// Reads the account from the first line that starts with User= after leading spaces. A
        /// missing line, an empty value or a read error falls back to root, which is what systemd
        /// uses when User= is absent. When there is no unit file, the credential is empty.
        /// </summary>
        public void LoadServiceAccount()
        {
            if (!IsInstalled)
            {
                Credential = new Credential("", "");
                return;
            }

            string servicePath = $"/etc/systemd/system/{Name}.service";
            try
            {
                string userLine = File.ReadAllLines(servicePath)
                       .FirstOrDefault(l => l.TrimStart().StartsWith("User="));
                if (userLine != null)
                {
                    // Split('=')[1] keeps the text up to any second '=', e.g. "User=agent" gives
                    // "agent".
                    string uname = userLine.Split('=')[1].Trim();
                    if (!string.IsNullOrEmpty(uname))
                    {
                        Credential = new Credential(uname, "");
                        return;
                    }
                }
            }
            catch (Exception)
            { }

            Credential = new Credential("root", "");
        }

        public void Install()
        {

            try
            {
                // Arguments im Linux-Stil: keine Windows-Quoting/Escape-Regeln (\") - jedes Element
                // wird ohnehin einzeln in die ExecStart-Zeile eingesetzt.
                string execStart = $"{Path} {string.Join(" ", Arguments ?? Array.Empty<string>())}".TrimEnd();

                // The working directory is the folder of Path, or "/" when GetDirectoryName
                // returns null; a null Credential runs the unit as root.
                string unitContent = LinuxServiceUnit.Build(
                    description: Description,
                    execStart: execStart,
                    workingDirectory: System.IO.Path.GetDirectoryName(Path) ?? "/",
                    user: Credential?.UserName ?? "root");

                File.WriteAllText($"/etc/systemd/system/{Name}.service", unitContent);
                Process.Start("systemctl", "daemon-reload")?.WaitForExit();
                Process.Start("systemctl", $"enable \"{Name}\"")?.WaitForExit();

            }
            catch (Exception ex)
            {
                // Only the inner message survives the wrap; the original exception type and stack
                // trace are not kept.
                throw new Exception($"[ERROR] LinuxService Failed to install service {Name}: {ex.Message}");
            }
        }


        public void Uninstall()
        {
            if (!IsInstalled) return;

            // The unit is stopped before its file is removed.
            Stop();

            string unitPath = $"/etc/systemd/system/{Name}.service";

            try
            {
                // disable runs while the unit file still exists, because systemctl reads its
                // [Install] section to remove the links that enable created.
                Process.Start("systemctl", $"disable \"{Name}\"")?.WaitForExit();
                if (File.Exists(unitPath)) File.Delete(unitPath);
                Process.Start("systemctl", "daemon-reload")?.WaitForExit();
            }
            catch
            { }
        }

        public void Start()

        {
            if (!IsInstalled) return;

            Process.Start("systemctl", $"start \"{Name}\"")?.WaitForExit();
        }

        /// <summary>
        /// The blocking systemctl call runs on a thread-pool thread so the caller's thread stays
        /// free; StopAsync does the same.
        /// </summary>
        public async Task StartAsync()
        {
            if (!IsInstalled) return;

            await Task.Run(() =>
            {
                Process.Start("systemctl", $"start \"{Name}\"")?.WaitForExit();
            });
        }

        public void Stop()
        {
            if (!IsInstalled) return;

            Process.Start("systemctl", $"stop \"{Name}\"")?.WaitForExit();
        }

        public async Task StopAsync()
        {
            if (!IsInstalled) return;

            await Task.Run(() =>
            {
                Process.Start("systemctl", $"stop \"{Name}\"")?.WaitForExit();
            });
        }

        public void Restart()
        {
            if (!IsInstalled) return;

            // systemctl restart also starts a unit that is not running.
            Process.Start("systemctl", $"restart \"{Name}\"")?.WaitForExit();
        }
        #endregion
    }
}
