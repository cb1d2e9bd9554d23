/*
 * Stores a snapshot of agent entries (name, organization, last-seen time) as indented camelCase
 * JSON in one file inside a "cache" folder next to the application binaries. The constructor
 * creates that folder and fixes the file path, and loading and saving then read or overwrite that
 * single file. Both operations catch and log every exception. A missing, unreadable or corrupt
 * file therefore gives an empty snapshot, and a failed save is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class CachedAgentInfo
    {
        public string Name { get; set; }
        public string Organization { get; set; }

        public DateTime LastSeenUtc { get; set; }
    }

    // -------------------------
    // Agent cache snapshot
    // -------------------------
    public class AgentCacheSnapshot
    {
        /// <summary>
        /// Defaults to the time of creation, so an empty snapshot returned by a load carries the
        /// load time rather than a minimum date.
        /// </summary>
        public DateTime LastUpdateUtc { get; set; } = DateTime.UtcNow;

        public List<CachedAgentInfo> Agents { get; set; } = new();
    }

    // -------------------------
    // Interface
    // -------------------------
    public interface IAgentConnectionCacheService
    {
        Task<AgentCacheSnapshot> LoadCacheAsync();
        Task SaveCacheAsync(AgentCacheSnapshot snapshot);
    }

    // -------------------------
    // Implementation
    // -------------------------
    public class AgentConnectionCacheService : IAgentConnectionCacheService
    {
        private readonly ILogger<AgentConnectionCacheService> _logger;
        private readonly string _cacheFilePath;
        private readonly JsonSerializerOptions _jsonOptions;

        public AgentConnectionCacheService(ILogger<AgentConnectionCacheService> logger)
        {
            _logger = logger;

            var baseDir = Path.Combine(AppContext.BaseDirectory, "cache");
            // Does nothing if the folder already exists; it sits outside any try block, so a
            // failure here is thrown from the constructor.
            Directory.CreateDirectory(baseDir);

            _cacheFilePath = Path.Combine(baseDir, "connected_agents_cache.json");

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }


        public async Task<AgentCacheSnapshot> LoadCacheAsync()
        {
            try
            {
                if (!File.Exists(_cacheFilePath))
                {
                    return new AgentCacheSnapshot();
                }

                var json = await File.ReadAllTextAsync(_cacheFilePath);
                // A file whose content is the JSON literal null deserializes to null, and the
                // fallback means callers never receive null.
                return JsonSerializer.Deserialize<AgentCacheSnapshot>(json, _jsonOptions) ?? new AgentCacheSnapshot();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading agent cache file");
                return new AgentCacheSnapshot();
            }
        }

        public async Task SaveCacheAsync(AgentCacheSnapshot snapshot)
        {
            try
            {
                // Stamps the caller's own object before serializing, so the caller sees the new
                // time even if the write then fails.
                snapshot.LastUpdateUtc = DateTime.UtcNow;
                string json = JsonSerializer.Serialize(snapshot, _jsonOptions);
                await File.WriteAllTextAsync(_cacheFilePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving agent cache file");
            }
        }
    }
}
