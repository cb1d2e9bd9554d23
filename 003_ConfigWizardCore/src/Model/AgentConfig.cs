/*
 * Describes one scheduler agent and finds the local HTTP port on which its running process
 * answers. The constructor builds the service definition from the organization and agent name.
 * UpdateApiPortAsync lists the listening TCP ports of every process with the agent's executable
 * name, using netstat on Windows and ss elsewhere, queries /agentapi/status on each port, and
 * keeps the first reply whose organization and name rebuild Service.Name. ApiPort and ApiPID hold
 * that result, with -1 meaning not found, and RefreshApiPortAsync clears the port before searching
 * again. DiscoverAgentsAsync probes the same ports but lists every answering agent without
 * matching.
 */
using ConfigWizard.Core.Services;
using Newtonsoft.Json;
using NLog;
using Alnorel.CyraVan.API.DTO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ConfigWizard.Core.Model
{
    public class AgentConfig
    {
        #region ...variables...

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region ...properties...

        public string AgentName { get; set; }

        [JsonIgnore]
        public List<Server> Servers { get; set; }

        public WindowsService Service { get; set; }

        /// <summary>
        /// -1 means not found yet; UpdateApiPortAsync returns at once once it is set. Like Servers,
        /// not kept in AppConfig.json: each start of the agent takes a new port.
        /// </summary>
        [JsonIgnore]
        public int ApiPort { get; set; } = -1;

        /// <summary>
        /// Taken from the PID field of the matched status reply, not from the scanned process; -1
        /// until a match.
        /// </summary>
        [JsonIgnore]
        public int ApiPID { get; set; } = -1;

        #endregion

        #region ...code...

        /// <summary>
        /// Leaves Servers and Service null, so a caller must set Service before UpdateApiPortAsync,
        /// which dereferences it.
        /// </summary>
        public AgentConfig()
        { }

        public AgentConfig(string AgentName, AppConfig config)
        {
            this.AgentName = AgentName;
            // AppContext.BaseDirectory ends in a separator, so GetParent returns the application
            // directory itself; the agent executable is expected in a subfolder of it, with the
            // separator chosen per platform.
            string strAgentDirectory = Directory.GetParent(AppContext.BaseDirectory).FullName;

            Servers = new List<Server>();
            // The service name joins a fixed prefix, the organization name and the agent name with
            // underscores, e.g. organization Org and agent A1 give prefix_Org_A1.
            // UpdateApiPortAsync rebuilds the same string from each status reply to recognise this
            // agent. The service runs under the account in AppConfig.LOCALIZED_NETWORK_SERVICE
            // with an empty password.
            Service = new WindowsService()
            {
                Name = $"cyravanagent_{config.OrganizationName}_{AgentName}",
                Description = $"CyraVan Scheduler Agent [{config.OrganizationName}_{AgentName}]",
                Path = Path.Combine(strAgentDirectory, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"CyraVan.Agent\\Alnorel.CyraVan.Agent.exe" : $"CyraVan.Agent/Alnorel.CyraVan.Agent.exe"),
                Arguments = new string[] { $"/CyraVan:AgentName={AgentName}", $"/CyraVan:Api:Organization={config.OrganizationName}" },
                Credential = new Credential(AppConfig.LOCALIZED_NETWORK_SERVICE, "")
            };

        }

        public async Task UpdateApiPortAsync()
        {
            if (ApiPort != -1)
                return; //bereits gesetzt

            var processes = Process.GetProcessesByName("Alnorel.CyraVan.Agent");
            if (processes.Length == 0)
            {
                logger.Debug("No process 'Alnorel.CyraVan.Agent' found.");
                return;
            }

            // The 2-second timeout caps each probe, so a port that accepts a connection but never
            // answers costs at most 2 s.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

            foreach (var p in processes)
            {
                int pid = p.Id;
                logger.Debug($"Listening to PID {pid}");

                // Ports are tracked per process: a port that answered stays in the set and is not
                // queried again on later passes, while a port whose request failed is removed so
                // the next pass retries it.
                var checkedPorts = new HashSet<int>();
                bool otherAgent = false;
                // Each process is polled for about 3 s, in passes 250 ms apart, because a freshly
                // started agent may not have opened its port yet; the condition is tested only
                // after a pass, so at least one pass always runs.
                var sw = Stopwatch.StartNew();
                do
                {
                    var ports = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? GetPortsWindows(pid) : GetPortsLinux(pid);

                    // The same port can appear on several lines, for example as IPv4 and IPv6
                    // listeners, so duplicates are dropped; ascending order keeps the probing
                    // order repeatable.
                    foreach (var port in ports.Distinct().OrderBy(x => x))
                    {
                        if (checkedPorts.Contains(port)) continue;
                        checkedPorts.Add(port);

                        logger.Debug($"PID {pid}: checking port {port}");
                        try
                        {
                            var response = await http.GetAsync($"http://127.0.0.1:{port}/agentapi/status");
                            response.EnsureSuccessStatusCode();
                            var dto = await response.Content.ReadFromJsonAsync<AgentDetailsDto>();
                            if (dto == null) continue;

                            logger.Debug("Porta {0}: DTO Organization='{1}', Name='{2}', PID={3}", port, dto.Organization, dto.Name, dto.PID);
                            // E.g. a reply with Organization Org and Name A1 gives prefix_Org_A1,
                            // which is compared with Service.Name ignoring case.
                            string expectedServiceName = $"cyravanagent_{dto.Organization}_{dto.Name}";
                            // A mismatch means this process is a different agent: its remaining
                            // ports are skipped and the search moves to the next process instead
                            // of polling for 3 s.
                            if (!string.Equals(expectedServiceName, Service.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                otherAgent = true;
                                break;
                            }

                            // Wenn alle Werte übereinstimmen, sind wir am Ziel
                            ApiPort = port;
                            ApiPID = dto.PID;

                            logger.Info($"Found port {port}");
                            return;
                        }
                        catch (Exception e)
                        {
                            // Timeouts, refused connections, non-success statuses thrown by
                            // EnsureSuccessStatusCode and unreadable JSON all end up here.
                            logger.Debug($"Port {port}: {e.Message}");
                            checkedPorts.Remove(port); //wird vielleicht einem andere Agent zugewiesen -> erneut versuchen
                        }
                    }

                    // Leaves the polling loop early; the break above only left the port loop.
                    if (otherAgent) break;

                    // Kurz warten und dann nach neuen Ports suchen
                    await Task.Delay(250);

                // 3 Sekunden lang nach neuen Ports suchen
                } while (sw.Elapsed.TotalSeconds < 3);
            }

            logger.Warn("UpdateApiPortAsync: no port found.");
        }

        /// <summary>
        /// Looks the running agent's port up afresh, and once more after 5 s when the agent is
        /// still starting.
        /// </summary>
        public async Task RefreshApiPortAsync()
        {
            ApiPort = -1;
            await UpdateApiPortAsync();
            // If the first search leaves -1, one more search runs after 5 s. The worst case is
            // about 3 s per agent process, then 5 s of waiting, then another full round.
            if (ApiPort <= 0)
            {
                await Task.Delay(5000);
                await UpdateApiPortAsync();
            }
        }

        /// <summary>
        /// Alle lauschenden Ports der laufenden CyraVan-Agent-Prozesse abfragen
        /// und die über /agentapi/status gemeldeten Agenten auflisten.
        /// </summary>
        public static async Task<List<(int Port, string Organization, string Name)>> DiscoverAgentsAsync()
        {
            // Unlike UpdateApiPortAsync, this makes a single pass with no retry, no name matching
            // and no sorting. Replies without an organization are skipped, a missing name becomes
            // "", and an agent appears once for each of its ports that answers.
            var found = new List<(int Port, string Organization, string Name)>();

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

            foreach (var p in Process.GetProcessesByName("Alnorel.CyraVan.Agent"))
            {
                var ports = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? GetPortsWindows(p.Id) : GetPortsLinux(p.Id);

                foreach (var port in ports.Distinct())
                {
                    try
                    {
                        var response = await http.GetAsync($"http://127.0.0.1:{port}/agentapi/status");
                        if (!response.IsSuccessStatusCode) continue;

                        var dto = await response.Content.ReadFromJsonAsync<AgentDetailsDto>();
                        if (dto is null || string.IsNullOrEmpty(dto.Organization)) continue;

                        found.Add((port, dto.Organization, dto.Name ?? ""));
                    }
                    catch (Exception e)
                    {
                        logger.Debug($"Port {port}: {e.Message}");
                    }
                }
            }

            return found;
        }

        // Lauschende Ports eines Prozesses unter Windows ermitteln (netstat)
        private static List<int> GetPortsWindows(int pid)
        {
            var ports = new List<int>();
            try
            {
                // findstr matches the PID text anywhere in a line, so a port or address containing
                // the same digits also passes; the column check below keeps only lines whose PID
                // column equals pid.
                var psi = new ProcessStartInfo("cmd.exe", $"/c netstat -aon | findstr {pid} | findstr LISTENING")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                string output;
                using (var p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }

                foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length >= 5 && cols[4] == pid.ToString())
                    {
                        if (int.TryParse(cols[1].Split(':')[1], out int port))
                            ports.Add(port);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("GetPortsWindows " + e.Message);
            }
            return ports;
        }

        // Lauschende Ports eines Prozesses unter Linux ermitteln (ss -ltnp)
        private static List<int> GetPortsLinux(int pid)
        {
            var ports = new List<int>();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"ss -ltnp | grep LISTEN\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                string output;
                using (var p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }

                // Beispielzeilen:
                // LISTEN 0      4096       127.0.0.1:5100      0.0.0.0:*     users:(("Alnorel.CyraVan.Agent",pid=1234,fd=65))
                // LISTEN 0      4096       [::1]:5100           [::]:*        users:(("Alnorel.CyraVan.Agent",pid=1234,fd=65))

                var re = new System.Text.RegularExpressions.Regex(@"LISTEN\s+\d+\s+\d+\s+(?<local>\S+):(?<port>\d+)\s+.*pid=" + pid + @",", System.Text.RegularExpressions.RegexOptions.Compiled);
                var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var m = re.Match(line.Trim());
                    if (m.Success && int.TryParse(m.Groups["port"].Value, out int port))
                        ports.Add(port);
                }
            }
            catch (Exception e)
            {
                logger.Error("GetPortsLinux " + e.Message);
            }
            return ports;
        }
        #endregion
    }
}
