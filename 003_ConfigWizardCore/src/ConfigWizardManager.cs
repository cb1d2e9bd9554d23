/*
 * Drives the lifecycle of local agent services (install, start, stop, uninstall) and moves the
 * organization key between the app config, each agent's local HTTP API and the remote server. Each
 * public method finds the agent in config.Agents by case-insensitive name, builds a new
 * platform-specific service object through AgentServiceFactory, and then polls its Status string.
 * Install works out the org key (from config, or read back from an installed agent), checks the
 * server's agent list for an existing host, installs, and then calls StartAgentAsync. Once the
 * service reports "Running", StartAgentAsync writes the key through the agent's API. The AppConfig
 * passed in is shared mutable state: StartAgentAsync may append to config.Agents, and
 * VerifyLicenseAsync replaces it.
 */
using ConfigWizard.Core.Model;
using ConfigWizard.Core.Services;
using Alnorel.CyraVan.API.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ConfigWizard.Core;

public class ConfigWizardManager
{
    /// <summary>
    /// One client talks to the agents' local HTTP API and the other to the remote server; both are
    /// created with the manager and reused by every call.
    /// </summary>
    private readonly AgentApiService _agentApiService = new();
    private readonly CyraVanApiService _cyraVanApiService = new();
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public async Task InstallAgentAsync(
        AppConfig config,
        string agentName,
        CWConfig cwConfig)
    {
        // A null Agents list and a missing name both give null here, so both end in the not-found
        // exception.
        AgentConfig? agentConfig = config.Agents?.Find(a => a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase));
        if (agentConfig == null)
        {
            throw new Exception($"Agent '{agentName}' not found.");
        }

        if (agentConfig.Service == null)
        {
            throw new Exception($"No Service associated to agent '{agentName}'.");
        }

        // The factory returns a new service object on every call; no service state is kept between
        // the manager's methods.
        var service = AgentServiceFactory.Create(agentConfig.Service.Name, agentConfig.Service.Description, agentConfig.Service.Credential, agentConfig.Service.Arguments, agentConfig.Service.Path);

        try
        {
            logger.Info($"[InstallAgent] Installing service '{service.Name}' for agent '{agentName}'...");

            // A key in the config wins. Only when it is null or empty are the installed agents
            // asked, and an empty result from GetOrgLicense is still passed on to the server call
            // below.
            string orgKey = string.Empty;
            if (!string.IsNullOrEmpty(config.OrganizationKey))
            {
                orgKey = config.OrganizationKey;
            }
            else
            {
                // Retrieving org key from an active agent
                orgKey = await GetOrgLicense(config);
            }

            // Load Agent data
            GetAgentsResponseDto agentsResponse = await _cyraVanApiService.LoadAgentsAsync(cwConfig.BaseAddress, config.OrganizationName, orgKey);
            // The match is by agent name only, so any non-empty HostName in the server's list
            // triggers the prompt, whichever host it names.
            AgentDto? hasAgentOnOtherHost = agentsResponse?.Agents?.FirstOrDefault(a => a.Name.Equals(agentName, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(hasAgentOnOtherHost?.HostName))
            {
                try
                {
                    ConsoleKeyInfo keyInfo;
                    char keyChar;
                    // Keys are read without echo and anything other than Y or N (in either case)
                    // is ignored, so the loop repeats. N returns without installing, and the outer
                    // catch does not run because a return is not an exception. If ReadKey throws,
                    // for example on redirected input, the inner catch logs the problem and
                    // installation goes on.
                    do
                    {
                        Console.Write($"This Agent seems already installed on {hasAgentOnOtherHost.HostName}, do you wish to proceed? (Y/N): ");
                        keyInfo = Console.ReadKey(intercept: true);
                        keyChar = keyInfo.KeyChar;
                        if (keyChar == 'Y' || keyChar == 'y')
                        {
                            Console.WriteLine("Y");
                            logger.Info($"User chose to proceed with installation on host '{hasAgentOnOtherHost.HostName}'.");
                            break;
                        }

                        if (keyChar == 'N' || keyChar == 'n')
                        {
                            Console.WriteLine("N");
                            logger.Info($"Installation aborted by user for agent '{agentName}' on host '{hasAgentOnOtherHost.HostName}'.");
                            return;
                        }
                    } while (true);
                }
                catch (Exception ex)
                {
                    // If console is not available (service or redirected stdin), proceed but log
                    logger.Warn($"Unable to prompt console for host confirmation. Proceeding with installation. Details: {ex.Message}");
                }
            }

            // Load Service account if needed
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                service.LoadServiceAccount();
            }

            service.Install();
            logger.Info($"Service '{service.Name}' installed or updated.");

            // Install AutoUpdaterService if not installed yet
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // A missing updater is installed and started, and is then restarted in the
                    // same pass anyway. Any failure here is only logged and does not stop the
                    // agent install.
                    if (!config.AutoUpdaterService.IsInstalled)
                    {
                        logger.Info("AutoUpdater missing, installing KickStarter service...");
                        config.AutoUpdaterService.Install();
                        config.AutoUpdaterService.Start();
                    }
                    config.AutoUpdaterService.Restart();
                }
                catch (Exception ex)
                {
                    logger.Error("AutoUpdater installation failed", ex.Message);
                }
            }

            logger.Info("Service installed successfully, now starting...");
            // An exception thrown inside StartAgentAsync reaches the catch below. That catch logs
            // it with the service name and rethrows it unchanged to the caller.
            await StartAgentAsync(config, agentName, cwConfig);
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Error on Installing Agent Service: {service.Name}");
            throw;
        }
    }

    public async Task StartAgentAsync(
        AppConfig config,
        string agentName,
        CWConfig cwConfig)
    {
        // Unlike in the other methods, an unknown name is not an error: a new AgentConfig is built
        // from the name and appended, so the caller's config changes.
        AgentConfig? agentConfig = config.Agents?.Find(a => a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase));
        if (agentConfig == null)
        {
            agentConfig = new AgentConfig(agentName, config);
            config.Agents.Add(agentConfig);
        }

        var service = AgentServiceFactory.Create(agentConfig.Service.Name, agentConfig.Service.Description, agentConfig.Service.Credential, agentConfig.Service.Arguments, agentConfig.Service.Path);

        // A service that is not installed returns quietly without an exception.
        if (!service.IsInstalled)
        {
            logger.Debug($"Agent '{service.Name}' is not installed, skipping");
            return;
        }
        logger.Info($"[StartAgent] Starting service '{service.Name}'...");

        await service.StartAsync();

        // Wait max 5 seconds for service to start while checking every 500ms
        int elapsedTimeMs = 0;
        const int timeoutMs = 5000;

        // Status is polled every 500 ms for up to 5000 ms, which is at most 10 checks. The values
        // are compared as exact strings, so any status other than "Running" or "Stopped" keeps the
        // loop waiting. Example: "Running" seen at elapsed 1000 ms (the third check) goes straight
        // into the key and mode handling.
        while (elapsedTimeMs < timeoutMs)
        {
            if (service.Status == "Running")
            {
                // The key is pushed only when the config holds one; a key that Install fetched
                // from another agent is not written here.
                if (!string.IsNullOrEmpty(config.OrganizationKey))
                {
                    await UpdateAgentCredentials(agentConfig, config.OrganizationName, config.OrganizationKey);
                }

                // Restart service if in API only mode (Org key wasn't provided a startup by the Service)
                // The port is looked up afresh: UpdateAgentCredentials may already have restarted
                // the service after writing the key, and each start takes a new port.
                await agentConfig.RefreshApiPortAsync();
                // On any failure the status call returns a new, empty DTO, and IsApiOnlyMode is
                // then read from that DTO. After either branch the method returns without polling
                // again.
                var agentStatus = await _agentApiService.GetAgentStatusAsync(agentConfig);
                if (agentStatus.IsApiOnlyMode)
                {
                    logger.Info($"Agent is in API only mode, restarting service...");
                    service.Restart();
                    logger.Info($"Service restarted.");
                }
                else
                {
                    logger.Info($"Agent started successfully.");
                }
                return;
            }

            // A stop ends the method with only a warning and no exception, so InstallAgentAsync
            // still completes normally.
            if (service.Status == "Stopped")
            {
                logger.Warn($"Failed to start Agent Service (stopped immediately).");
                return;
            }

            await Task.Delay(500);
            elapsedTimeMs += 500;
        }

        // Couldn't start within 5s => restart AutoUpdater
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                config.AutoUpdaterService.Restart();
            }
            catch (Exception ex)
            {
                logger.Error("AutoUpdater restart failed", ex.Message);
            }
        }
        logger.Warn($"Failed to start Agent Service (timeout after 5s).");
    }

    public async Task StopAgentAsync(
        AppConfig config,
        string agentName,
        CWConfig cwConfig)
    {
        var agentConfig = config.Agents?.Find(a => a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase));
        if (agentConfig == null)
        {
            throw new Exception($"Agent '{agentName}' not found in config.");
        }

        var service = AgentServiceFactory.Create(agentConfig.Service.Name, agentConfig.Service.Description, agentConfig.Service.Credential, agentConfig.Service.Arguments, agentConfig.Service.Path);

        // As in the timeout case below, this only logs, so callers have to read Status themselves,
        // as UninstallAgentAsync does.
        if (!service.IsInstalled)
        {
            logger.Debug($"Agent '{service.Name}' is not installed, skipping");
            return;
        }

        logger.Info($"[StopAgent] Stopping service '{service.Name}'...");
        await service.StopAsync();

        // Wait max 5 seconds for service to stop, checking every 500ms
        const int timeoutMs = 5000;
        const int pollIntervalMs = 500;

        // Checks happen at elapsed 0, 500, …, 4500 ms. A stop that completes during the final 500
        // ms delay is not seen here and is logged as a timeout.
        for (int elapsedTimeMs = 0; elapsedTimeMs < timeoutMs; elapsedTimeMs += pollIntervalMs)
        {
            if (service.Status == "Stopped")
            {
                logger.Info($"Agent '{service.Name}' stopped successfully.");
                return;
            }

            await Task.Delay(pollIntervalMs);
        }

        // Still not stopped after timeout
        logger.Warn($"Failed to stop Agent Service '{service.Name}' (timeout).");
    }

    /// <summary>
    /// Order: clear the stored key if this is the last agent (through its local API, so while it
    /// still runs), stop, uninstall, then delete on the server. The key may already be cleared
    /// when the not-stopped check throws.
    /// </summary>
    public async Task UninstallAgentAsync(
        AppConfig config,
        string agentName,
        CWConfig cwConfig)
    {
        AgentConfig? agentConfig = config.Agents?.Find(a => a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase));
        if (agentConfig == null)
        {
            throw new Exception($"Agent '{agentName}' not found in config.");
        }

        logger.Info($"Uninstalling Agent '{agentName}'...");

        // Check for agents for that Org before deleting credentials
        if (config.Agents.Where(a => !a.AgentName.Equals(agentName, StringComparison.OrdinalIgnoreCase) && a.ApiPort > 0).ToList().Count > 0)
        {
            logger.Info("Other agents still active for this organization. Credentials will not be removed.");
        }
        else
        {
            logger.Info("No other agents left for this organization, removing stored credentials...");

            // An empty Key is written to the same target that UpdateAgentCredentials writes to.
            // The returned status code is ignored.
            WindowsCredentialDTO credentialDTO = new()
            {
                Target = $"CyraVan_{config.OrganizationName}",
                UserName = config.OrganizationName,
                Key = ""
            };

            await _agentApiService.WriteCredentialAsync(agentConfig, credentialDTO);
        }

        await StopAgentAsync(config, agentName, cwConfig);

        var service = AgentServiceFactory.Create(agentConfig.Service.Name, agentConfig.Service.Description, agentConfig.Service.Credential, agentConfig.Service.Arguments, agentConfig.Service.Path);

        // Status is read from a new service object after the stop attempt. Any value other than
        // "Stopped" throws, which leaves the service installed and the server entry in place.
        if (service.Status == "Stopped")
        {
            service.Uninstall();
        }
        else
        {
            throw new Exception("Unable to stop the Agent Service. Uninstallation cannot proceed. Please stop the service and try again.");
        }

        // Delete item from server
        if (!string.IsNullOrWhiteSpace(cwConfig.BaseAddress))
        {
            await _cyraVanApiService.UninstallAgent(cwConfig.BaseAddress, config.OrganizationName, config.OrganizationKey, agentName);
        }

        logger.Info($"Agent '{agentName}' uninstalled successfully.");
    }

    /// <summary>
    /// Any exception, including the port failure thrown below, ends as a logged warning, so
    /// StartAgentAsync carries on after a failed key update.
    /// </summary>
    private async Task UpdateAgentCredentials(AgentConfig agentConfig, string orgName, string orgKey)
    {
        try
        {
            // Write credential
            WindowsCredentialDTO credentialDTO = new()
            {
                Target = $"CyraVan_{orgName}",
                UserName = orgName,
                Key = orgKey
            };

            string? currentCredential = null;

            // Ensure we have the agent API port
            if (agentConfig.ApiPort <= 0)
            {
                await agentConfig.UpdateApiPortAsync();
            }

            // If still missing, try again after a delay (agent may still be starting)
            if (agentConfig.ApiPort <= 0)
            {
                logger.Info("API port not ready, retrying in 5s...");
                await Task.Delay(5000);
                await agentConfig.UpdateApiPortAsync();
                if (agentConfig.ApiPort <= 0)
                {
                    throw new Exception("Couldn't locate agent port");
                }
            }

            // Now read then write credentials
            currentCredential = await _agentApiService.ReadCredentialAsync(agentConfig, credentialDTO);

            // An empty read also covers a failed read, because ReadCredentialAsync returns "" on
            // any error, so a failed read triggers a write. With an empty current value and a
            // non-empty key, both log lines below fire.
            if (string.IsNullOrEmpty(currentCredential) || currentCredential != orgKey)
            {
                if (string.IsNullOrEmpty(currentCredential)) logger.Info($"No Credentials stored for Org '{orgName}', writing key...");
                if (currentCredential != orgKey) logger.Info($"Credentials for Org '{orgName}' changed, updating key...");

                HttpStatusCode status = await _agentApiService.WriteCredentialAsync(agentConfig, credentialDTO);
                // The restart happens only on 200 OK; every failure comes back from
                // WriteCredentialAsync as a non-OK code.
                if (status == HttpStatusCode.OK)
                {
                    // Restart agent service to apply new credentials
                    logger.Info($"Organization key saved, restarting agent service...");
                    var restartService = AgentServiceFactory.Create(agentConfig.Service.Name, agentConfig.Service.Description, agentConfig.Service.Credential, agentConfig.Service.Arguments, agentConfig.Service.Path);
                    restartService.Restart();
                }
                else
                {
                    // If not OK status...
                    logger.Warn("Trouble writing Credentials...");
                }
            }
            else
            {
                logger.Info($"Organization key already stored for Org '{orgName}'.");
            }
        }
        catch (Exception ex)
        {
            // Report issues
            logger.Warn($"Error during Windows Credential Retrieval/Write: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first non-empty key found among installed agents, in config.Agents order. It
    /// returns an empty string when none has a key or when anything throws.
    /// </summary>
    public async Task<string> GetOrgLicense(AppConfig config)
    {
        try
        {
            logger.Debug($"Trying to retrieve organization from active agents...");

            // We will query each agent to try retrieving the stored organization key
            foreach (AgentConfig agentConfig in config.Agents.Where(x => AgentServiceFactory.Create(x.Service.Name, x.Service.Description, x.Service.Credential, x.Service.Arguments, x.Service.Path).IsInstalled))
            {
                logger.Debug($"Asking agent {agentConfig.AgentName}");

                WindowsCredentialDTO credentialDTO = new()
                {
                    Target = $"CyraVan_{config.OrganizationName}"
                };

                // There is only one port refresh, without the delayed retry used in
                // UpdateAgentCredentials. An agent still without a port is skipped.
                if (agentConfig.ApiPort <= 0)
                {
                    await agentConfig.UpdateApiPortAsync();
                }

                if (agentConfig.ApiPort <= 0)
                {
                    logger.Debug("No API Port retrievable, is the agent running?");
                    continue;
                }

                string currentCredential = await _agentApiService.ReadCredentialAsync(agentConfig, credentialDTO);
                // Only whether a key came back is logged; the value is masked.
                logger.Debug($"Retrieved key: '{(string.IsNullOrEmpty(currentCredential) ? "" : "***")}'");

                if (!string.IsNullOrEmpty(currentCredential))
                {
                    return currentCredential;
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            logger.Warn($"GetOrgLicense Error: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// On success the list is replaced with new AgentConfig objects built from the server's agent
    /// names alone, so per-agent settings held before are dropped. The new list is returned, or an
    /// empty list when the server sends none. On an exception the method returns null.
    /// </summary>
    public async Task<List<AgentConfig>?> VerifyLicenseAsync(AppConfig config, string licenseKey, CWConfig cwConfig)
    {
        try
        {
            // Call API to validate key and retrieve associated agents
            var response = await _cyraVanApiService.LoadAgentsAsync(cwConfig.BaseAddress, config.OrganizationName, licenseKey);

            if (response?.Agents != null)
            {
                // Replace in-memory list with agents from API
                config.Agents = response.Agents
                    .Select(dto => new AgentConfig(dto.Name, config))
                    .ToList();

                logger.Info($"Loaded {config.Agents.Count} agents for organization '{config.OrganizationName}'.");
            }
            else
            {
                config.Agents = new List<AgentConfig>(); // clear or keep empty
                logger.Info($"No agents returned from API for organization '{config.OrganizationName}'.");
            }

            return config.Agents;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error in VerifyLicenseAsync.");
            return null;
        }
    }
}
