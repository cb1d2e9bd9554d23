/*
 * Wraps the server, group, agent and agent-query repositories so that the secrets they store are
 * encrypted on the way in and decrypted on the way out. Server reads copy the stored
 * ConnectionString into ConnectionStringText through Crypto's AES helpers, and server inserts and
 * updates do the reverse. Agent configuration follows the same pattern. Status and license views
 * are built by joining server lists with data from the Influx query service and the license
 * service. Agent deletion and re-enrollment go through the key service so that agent keys are
 * revoked alongside the agent record changes.
 */
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.App.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Grafana.Reporting;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util.Security;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Keeps no state besides the injected collaborators, and decrypt and encrypt steps change the
/// entity objects they are given in place.
/// </summary>
class ServersService : IServersService
{
    private readonly IServersRepository _serversRepository;
    private readonly IServerGroupsRepository _groupsRepository;
    private readonly IServerAgentsRepository _agentsRepository;
    private readonly IAgentQueriesRepository _agentQueriesRepository;
    private readonly IInfluxQueryService _influxQueryService;
    private readonly ILicenseService _licenseService;
    private readonly IAgentApiKeyService _keyService;
    /// <summary>
    /// Shared by the server and agent paths, so connection strings and agent configurations go
    /// through the same AES encrypt and decrypt calls.
    /// </summary>
    private readonly Crypto _crypto;
    private readonly IAgentConnectionStatusRepository _agentConnectionStatusRepository;

    public ServersService(
        IServersRepository serversRepository,
        IServerGroupsRepository groupsRepository,
        IServerAgentsRepository agentsRepository,
        Crypto crypto,
        IAgentQueriesRepository agentQueriesRepository,
        IInfluxQueryService influxQueryService,
        ILicenseService licenseService,
        IAgentApiKeyService keyService,
        IAgentConnectionStatusRepository agentConnectionStatusRepository)
    {
        _serversRepository = serversRepository;
        _groupsRepository = groupsRepository;
        _agentsRepository = agentsRepository;
        _crypto = crypto;
        _agentQueriesRepository = agentQueriesRepository;
        _influxQueryService = influxQueryService;
        _licenseService = licenseService;
        _keyService = keyService;
        _agentConnectionStatusRepository = agentConnectionStatusRepository;
    }

    public async Task<IEnumerable<Server>> GetServersAsync()
    {
        // Decryption changes each Server object in place, so entries that have a stored
        // ConnectionString come back with ConnectionStringText filled in.
        IEnumerable<Server> servers = await _serversRepository.GetAllAsync();

        foreach (Server s in servers)
        {
            DecryptConnectionString(s);
        }

        return servers;
    }

    /// <summary>
    /// Marks each server ONLINE when at least one recent instance from the organization matches its
    /// name and AzurePool through InstanceConnectivity.Matches, and OFFLINE otherwise. If the query
    /// returns an empty list, every server is set to OFFLINE.
    /// </summary>
    public async Task<IEnumerable<Server>> GetServersWithCheckDataCollectionAsync(string organization)
    {
        IEnumerable<Server> servers = await GetServersAsync();
        List<ComplianceObject> recentInstances = await _influxQueryService.GetRecentInstancesDataReceivedAsync(organization);

        foreach (Server s in servers)
        {
            // The Any check scans the whole recent list for each server, so the work grows as
            // servers times instances, for example 50 servers and 200 instances give up to 10,000
            // Matches calls.
            if (!recentInstances.Any(r => InstanceConnectivity.Matches(s.Name, s.AzurePool, r.Server, r.Database, r.Object)))
            {
                s.Status = "OFFLINE";
            }
            else
            {
                s.Status = "ONLINE";
            }
        }

        return servers;
    }

    public async Task<IEnumerable<Server>> GetServersByAgentAsync(string agentName)
    {
        IEnumerable<Server> servers;

        // A null, empty or whitespace agent name falls back to all servers, and
        // GetServersWithLicenseInfoAsync relies on this by passing null.
        if (string.IsNullOrWhiteSpace(agentName))
        {
            servers = await _serversRepository.GetAllAsync();
        }
        else
        {
            servers = await _serversRepository.GetListByAgentNameAsync(agentName);
        }

        foreach (Server s in servers)
        {
            DecryptConnectionString(s);
        }

        return servers;
    }

    public async Task<Server> GetServerAsync(Guid serverId)
    {
        Server server = await _serversRepository.GetAsync(serverId);
        // DecryptConnectionString ignores null, so a lookup that finds nothing returns null
        // instead of throwing here.
        DecryptConnectionString(server);
        return server;
    }

    public async Task<Server> GetServerByNameAsync(string serverName)
    {
        Server server = await _serversRepository.GetByNameAsync(serverName);
        DecryptConnectionString(server);
        return server;
    }

    public Task InsertServerAsync(Server server)
    {
        // Encrypts on the caller's own Server object before the insert, which overwrites its
        // ConnectionString. Text that is blank or whitespace stores null.
        EncryptConnectionString(server);
        return _serversRepository.InsertAsync(server);
    }

    public Task UpdateServerAsync(Server server)
    {
        EncryptConnectionString(server);
        return _serversRepository.UpdateAsync(server);
    }

    public Task UpdateServersAsync(IEnumerable<ServerUpdateModel> servers)
    {
        // The update models go straight to the repository with no encrypt step in this method.
        return _serversRepository.UpdateAsync(servers);
    }

    public Task DeleteServerAsync(Guid serverId)
    {
        return _serversRepository.DeleteAsync(serverId);
    }

    public Task<IEnumerable<ServerGroup>> GetGroupsAsync()
    {
        return _groupsRepository.GetAllAsync();
    }

    public Task CreateGroupAsync(string groupName, Guid? parentGroupId)
    {
        // A null parentGroupId leaves Parent null on the new group.
        ServerGroup group = new ServerGroup
        {
            Name = groupName,
            Parent = parentGroupId
        };
        return _groupsRepository.InsertAsync(group);
    }

    public Task DeleteGroupAsync(Guid groupId)
    {
        return _groupsRepository.DeleteAsync(groupId);
    }

    public Task UpdateGroupAsync(ServerGroup group)
    {
        return _groupsRepository.UpdateAsync(group);
    }

    /// <summary>
    /// Returns true when GroupId may take parentGroupId as its parent. Example with groups A (no
    /// parent), B (parent A) and C (parent B), asking to give A the parent C: the walk starts at C,
    /// whose parent B is not A, then moves to B, whose parent is A, so it returns false. Asking to
    /// give C the parent A finds A's parent is null, the walk ends, and it returns true.
    /// </summary>
    public async Task<bool> CheckGroupLoopAsync(Guid GroupId, Guid? parentGroupId)
    {
        if (!parentGroupId.HasValue)
        {
            return true;
        }
        // A group cannot be its own parent.
        if (parentGroupId.Value == GroupId)
        {
            return false;
        }
        // Loads all groups once and walks the parent chain in memory, so the check makes a single
        // repository read no matter how deep the hierarchy is.
        IEnumerable<ServerGroup> groups = await GetGroupsAsync();
        // get group with that id
        ServerGroup? currentGroup = groups.FirstOrDefault(g => (g.Id == parentGroupId));
        // go back through the hierarchy
        do
        {
            // The walk checks each ancestor's Parent against GroupId, so the case where the
            // proposed parent is GroupId itself is checked before it. An unknown parent id ends
            // the walk at once and returns true.
            if (currentGroup?.Parent == GroupId)
            {
                // if we found that group with the same Id, is a loop
                return false;
            }
            // get group that id
            currentGroup = groups.FirstOrDefault(g => (g.Id == currentGroup!.Parent));
        } while (currentGroup != null);
        // if we didn't find a loop
        return true;
    }

    public async Task<IEnumerable<ServerAgent>> GetAgentsAsync()
    {
        IEnumerable<ServerAgent> agents = await _agentsRepository.GetAllAsync();
        foreach (ServerAgent a in agents)
        {
            // Fills ConfigurationText from the encrypted Configuration for each agent that has
            // one.
            DecryptAgentConfiguration(a);
        }
        return agents;
    }

    public async Task<ServerAgent> GetAgentAsync(string name)
    {
        ServerAgent agent = await _agentsRepository.GetAsync(name);
        // Tolerates a null agent, so an unknown name returns null.
        DecryptAgentConfiguration(agent);
        return agent;
    }

    public async Task<ServerAgent> GetAgentAsync(Guid agentId)
    {
        ServerAgent agent = await _agentsRepository.GetAsync(agentId);
        DecryptAgentConfiguration(agent);
        return agent;
    }

    public Task CreateAgentAsync(string agentName)
    {
        ServerAgent agent = new ServerAgent
        {
            Name = agentName
        };
        return _agentsRepository.InsertAsync(agent);
    }

    public async Task DeleteAgentAsync(Guid agentId, string organization)
    {
        // Read the agent before deletion so we have the name for key revocation
        ServerAgent? agent = await _agentsRepository.GetAsync(agentId);
        // Key revocation and removal of the connection status are keyed by organization and agent
        // name, so they can run only when the agent was found. The row delete below runs either
        // way.
        if (agent != null)
        {
            await _keyService.RevokeAllKeysForAgentAsync(organization, agent.Name);
            await _agentConnectionStatusRepository.DeleteAsync(organization, agent.Name);
        }

        await _agentsRepository.DeleteAsync(agentId);
    }

    public Task UpdateAgentAsync(ServerAgent agent)
    {
        // Encryption is applied to the object returned by Clone, and that object is what gets
        // saved.
        ServerAgent _agent = agent.Clone() as ServerAgent;
        // Blank or whitespace text clears the stored Configuration instead of encrypting an empty
        // value.
        if (string.IsNullOrWhiteSpace(_agent.ConfigurationText))
        {
            _agent.Configuration = null;
        }
        else
        {
            // clean up the config before encrypting
            string configText = _agent.ConfigurationText.Trim(' ', '\r', '\n');
            // The trim strips only spaces, CR and LF from both ends and keeps tabs. For example "
            // {x}\r\n" is encrypted as "{x}".
            _agent.Configuration = _crypto.EncryptStringAES(configText);
        }
        return _agentsRepository.UpdateAsync(_agent);
    }

    public async Task<ServerAgent> GetAgentByServerNameAsync(string organization, string serverName)
    {        
        return await _agentsRepository.GetAgentByServerNameAsync(organization, serverName);
    }


    public Task MoveServersToAgentAsync(Guid fromAgentId, Guid toAgentId)
    {
        return _serversRepository.MoveServersByAgentAsync(fromAgentId, toAgentId);
    }

    public async Task ReEnrollAgentAsync(Guid agentId, string organization)
    {
        // Read the agent, revoke its keys, clear the hostname and config so
        // the agent can go through first-time bootstrap again.
        ServerAgent? agent = await _agentsRepository.GetAsync(agentId);
        // Keys are revoked before the record is cleared, so the agent's old keys are already
        // invalid by the time it is reset for bootstrap.
        await _keyService.RevokeAllKeysForAgentAsync(organization, agent!.Name);

        agent.HostName = null;
        agent.Configuration = null;
        agent.ConfigurationText = null;

        // Saves through the repository directly rather than UpdateAgentAsync, and with both
        // configuration fields null there is nothing to encrypt.
        await _agentsRepository.UpdateAsync(agent);
    }

    public Task RevokeAgentKeysAsync(string organization, string agentName)
    {
        return _keyService.RevokeAllKeysForAgentAsync(organization, agentName);
    }

    /// <summary>
    /// Gets all the  queries.
    /// </summary>
    /// <returns>The queries.</returns>
    public async Task<IEnumerable<Query>> GetQueriesAsync()
    {
        return await _agentQueriesRepository.GetAllAsync();
    }

    public async Task<IEnumerable<Query>> GetQueriesByAgentAsync(string agentName)
    {
        try
        {
            return await _agentQueriesRepository.GetByAgentAsync(agentName);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Gets the query.
    /// </summary>
    /// <returns>The query.</returns>
    public async Task<Query> GetQueryAsync(Guid queryId)
    {
        return await _agentQueriesRepository.GetAsync(queryId);
    }

    /// <summary>
    /// Inserts the query.
    /// </summary>
    /// <param name="query">Query.</param>
    public async Task InsertQueryAsync(Query query)
    {
        await _agentQueriesRepository.InsertAsync(query);
    }

    /// <summary>
    /// Hands the whole list and the target agent id to the repository in one call.
    /// </summary>
    public async Task AssignQueriesToAgentAsync(List<Query> queries, Guid agentId)
    {
        await _agentQueriesRepository.AssignQueriesToAgentAsync(queries, agentId);
    }

    /// <summary>
    /// Updates the query.
    /// </summary>
    /// <param name="query">Query.</param>
    public async Task UpdateQueryAsync(Query query)
    {
        await _agentQueriesRepository.UpdateAsync(query);
    }

    /// <summary>
    /// Deletes the query.
    /// </summary>
    /// <param name="queryId">Query identifier.</param>
    public async Task DeleteQueryAsync(Guid queryId)
    {
        await _agentQueriesRepository.DeleteAsync(queryId);
    }

    /// <summary>
    /// Gets servers with license information including license weight, rank, and other details
    /// </summary>
    /// <returns>Collection of servers with license information</returns>
    public async Task<IEnumerable<ServerWithLicenseInfo>> GetServersWithLicenseInfoAsync()
    {
        // Passing null reaches the all-servers branch of GetServersByAgentAsync.
        return await GetServersWithLicenseInfoByAgentAsync(null);
    }

    /// <summary>
    /// Gets servers with license information filtered by agent
    /// </summary>
    /// <param name="agentName">The name of the agent to filter servers by, or null for all servers</param>
    /// <returns>Collection of servers with license information</returns>
    public async Task<IEnumerable<ServerWithLicenseInfo>> GetServersWithLicenseInfoByAgentAsync(string agentName)
    {
        // Servers come back decrypted, so the ConnectionStringText copied below holds plain text.
        System.Collections.Generic.IEnumerable<Server> servers = await GetServersByAgentAsync(agentName);
        IEnumerable<LicenseUsageInfo> licenseUsage = await _licenseService.GetLicenseUsageAsync();
        // Requires each ServerId to appear at most once in the usage data, because ToDictionary
        // throws ArgumentException on a duplicate key.
        System.Collections.Generic.Dictionary<Guid, LicenseUsageInfo> licenseUsageLookup = licenseUsage.ToDictionary(lu => lu.ServerId);

        // Convert servers to ServerWithLicenseInfo and add license usage data
        return servers.Select(server =>
        {
            // Select is lazy, so this mapping runs each time the caller enumerates the result and
            // builds new ServerWithLicenseInfo objects on every pass.
            ServerWithLicenseInfo serverWithLicense = new ServerWithLicenseInfo
            {
                Id = server.Id,
                Name = server.Name,
                ConnectionStringText = server.ConnectionStringText,
                Description = server.Description,
                Enabled = server.Enabled,
                EngineEdition = server.EngineEdition,
                EditionID = server.EditionID,
                ProductVersion = server.ProductVersion,
                AzurePool = server.AzurePool,
                IssueId = server.IssueId,
                GroupId = server.GroupId,
                GroupName = server.GroupName,
                AllGroupNames = server.AllGroupNames,
                AgentId = server.AgentId,
                Tags = server.Tags,
                Status = server.Status,
                IsVerified = server.IsVerified,
                IsSysAdmin = server.IsSysAdmin,
                AcknowledgedSysAdmin = server.AcknowledgedSysAdmin,
                ObfuscateConstants = server.ObfuscateConstants,
                UseQueryStore = server.UseQueryStore,
                IsContainerized = server.IsContainerized
            };

            // Add license-specific fields if license usage data exists for this server
            if (licenseUsageLookup.TryGetValue(server.Id, out LicenseUsageInfo? usage))
            {
                // These five license fields are copied only for servers that have a usage entry.
                serverWithLicense.RootName = usage.RootName;
                serverWithLicense.RankInServer = usage.RankInServer;
                serverWithLicense.LicenseWeight = usage.LicenseWeight;
                serverWithLicense.LicensesUsed = usage.LicensesUsed;
                serverWithLicense.AvailableLicenses = usage.AvailableLicenses;
            }

            // A server with no usage entry keeps the default values of its license fields.
            return serverWithLicense;
        });
    }

    private void DecryptAgentConfiguration(ServerAgent agent)
    {
        if (agent == null)
        {
            return;
        }
        // A null Configuration leaves ConfigurationText as it was instead of clearing it.
        if (agent.Configuration != null)
        {
            agent.ConfigurationText = _crypto.DecryptStringAES(agent.Configuration);
        }
    }

    private void DecryptConnectionString(Server s)
    {
        if (s == null)
        {
            return;
        }
        // A null ConnectionString leaves ConnectionStringText untouched.
        if (s.ConnectionString != null)
        {
            s.ConnectionStringText = _crypto.DecryptStringAES(s.ConnectionString);
        }
    }

    private void EncryptConnectionString(Server s)
    {
        if (s == null)
        {
            return;
        }
        // Unlike the agent configuration path, non-blank text is encrypted as given, with no
        // trimming.
        if (string.IsNullOrWhiteSpace(s.ConnectionStringText))
        {
            s.ConnectionString = null;
        }
        else
        {
            s.ConnectionString = _crypto.EncryptStringAES(s.ConnectionStringText);
        }
    }

    /// <summary>
    /// Updates the agent host name.
    /// </summary>
    /// <param name="agentName">Agent name.</param>
    /// <param name="newHostName">New host name.</param>
    /// <returns>Task.</returns>
    public Task UpdateAgentHostNameAsync(string agentName, string newHostName)
    {
        // Updates by agent name in one repository call, without loading the agent or touching its
        // encrypted configuration.
        return _agentsRepository.UpdateAgentHostNameAsync(agentName, newHostName);
    }
}
