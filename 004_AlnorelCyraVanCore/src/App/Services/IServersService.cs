/*
 * Declares the asynchronous contract for managing monitored servers, the groups that nest them,
 * the agents they are assigned to, the queries those agents run, and server license views. Servers
 * and queries can be read in full or filtered by agent name. Groups take an optional parent, so
 * they can form a tree. Most lookups go by Guid; some go by name or by organization plus name.
 */
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
    {
    public interface IServersService
        {
        Task<IEnumerable<Entities.Server>> GetServersAsync();
        /// <summary>
        /// Unlike GetServersAsync, this takes an organization string and returns servers together
        /// with their check data collection.
        /// </summary>
        Task<IEnumerable<Entities.Server>> GetServersWithCheckDataCollectionAsync(string organization);
        Task<IEnumerable<Entities.Server>> GetServersByAgentAsync(string agentName);
        Task<Entities.Server> GetServerAsync(Guid serverId);
        Task<Entities.Server> GetServerByNameAsync(string serverName);
        Task InsertServerAsync(Entities.Server server);
        Task UpdateServerAsync(Entities.Server server);
        /// <summary>
        /// Takes ServerUpdateModel values rather than Server entities, so a batch of servers can be
        /// updated in one call.
        /// </summary>
        Task UpdateServersAsync(IEnumerable<ServerUpdateModel> servers);
        Task DeleteServerAsync(Guid serverId);

        Task<IEnumerable<ServerGroup>> GetGroupsAsync();
        /// <summary>
        /// The parent id is nullable, so a group can be created without a parent.
        /// </summary>
        Task CreateGroupAsync(string groupName, Guid? parentGroupId);
        Task DeleteGroupAsync(Guid groupId);
        Task UpdateGroupAsync(ServerGroup group);
        /// <summary>
        /// Returns a bool for a group and a proposed parent id, which may be null, so a parent
        /// change can be checked before UpdateGroupAsync is called.
        /// </summary>
        Task<bool> CheckGroupLoopAsync(Guid GroupId, Guid? parentGroupId);

        Task<IEnumerable<ServerAgent>> GetAgentsAsync();
        /// <summary>
        /// The same name is overloaded for lookup by agent name and by agent Guid.
        /// </summary>
        Task<Entities.ServerAgent> GetAgentAsync(string name);
        Task<ServerAgent> GetAgentAsync(Guid agentId);
        Task<ServerAgent> GetAgentByServerNameAsync(string organization, string serverName);
        /// <summary>
        /// Acts on two agents at once, a source and a target, both identified by Guid.
        /// </summary>
        Task MoveServersToAgentAsync(Guid fromAgentId, Guid toAgentId);
        /// <summary>
        /// Like DeleteAgentAsync, this needs the organization string as well as the agent id.
        /// </summary>
        Task ReEnrollAgentAsync(Guid agentId, string organization);
        Task CreateAgentAsync(string agentName);
        Task DeleteAgentAsync(Guid agentId , string organization);
        Task UpdateAgentAsync(ServerAgent agent);
        Task UpdateAgentHostNameAsync(string agentName, string newHostName);

        Task<IEnumerable<Query>> GetQueriesAsync();
        Task<IEnumerable<Query>> GetQueriesByAgentAsync(string agentName);
        Task<Query> GetQueryAsync(Guid queryId);
        Task InsertQueryAsync(Query query);
        Task AssignQueriesToAgentAsync(List<Query> queries, Guid agentId);
        Task UpdateQueryAsync(Query query);
        Task DeleteQueryAsync(Guid queryId);

        Task<IEnumerable<ServerWithLicenseInfo>> GetServersWithLicenseInfoByAgentAsync(string agentName);
        Task<IEnumerable<ServerWithLicenseInfo>> GetServersWithLicenseInfoAsync();
        }
    }
