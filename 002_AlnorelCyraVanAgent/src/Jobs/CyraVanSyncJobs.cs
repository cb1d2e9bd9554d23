/*
 * Synchronizes the agent's Hangfire schedule with the enabled jobs returned by the API. A JSON
 * cache file maps each CyraVan job id to its Hangfire id and a hash of its settings. The cache is
 * loaded in the constructor and saved at the end of each successful ExecuteAsync run, so unchanged
 * jobs are skipped across restarts. Each run creates or replaces recurring or one-time jobs for
 * new or changed entries, then removes Hangfire jobs and cache entries for jobs that are no longer
 * enabled. Consecutive 401 responses are counted in static fields; at the limit the sync disables
 * itself and removes its own recurring job.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Agent.Services;
using Alnorel.CyraVan.API.DTO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnorel.CyraVan.Agent.Jobs
{
    public class CyraVanSyncJobs
    {
        private readonly ILogger<CyraVanSyncJobs> _logger;
        private readonly ApiProxyService _apiProxyService;
        /// <summary>
        /// Loaded once per instance in the constructor; it becomes an empty list when the file is
        /// missing or unreadable.
        /// </summary>
        private List<JobCacheElement> _scheduleCache;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// A relative file name, so it resolves against the current working directory; different
        /// organization or agent names give different files.
        /// </summary>
        private string CacheFilePath;

        /// <summary>
        /// The number of consecutive 401 responses after which synchronization is disabled.
        /// </summary>
        private const int APICONNECTION_MAX_ATTEMPTS = 10;
        /// <summary>
        /// Static, so every instance in the process shares the count; it is reset to 0 after any
        /// successful job fetch.
        /// </summary>
        private static int _consecutive401s = 0;
        /// <summary>
        /// Once set, it stays set for the life of the process, because nothing in this class clears
        /// it.
        /// </summary>
        private static bool _disabledDueToUnauthorized = false;

        public CyraVanSyncJobs(ILogger<CyraVanSyncJobs> logger, ApiProxyService apiProxyService, IConfiguration configuration)
        {
            _logger = logger;
            _apiProxyService = apiProxyService;
            _configuration = configuration;
            // Example: organization "org1" and agent "a1" give scheduleCache_org1_a1.json.
            CacheFilePath = $"scheduleCache_{_configuration.GetValue<string>("CyraVan:Api:Organization")}_{_configuration.GetValue<string>("CyraVan:AgentName")}.json";

            LoadCache();
        }

        /// <summary>
        /// Hangfire runs only one execution of this method at a time and waits up to 3600 seconds
        /// for the lock.
        /// </summary>
        [DisableConcurrentExecution(3600)]
        public async Task ExecuteAsync()
        {
            _logger.LogDebug("START ExecuteAsync - Jobs Syncronization");

            try
            {
                IEnumerable<JobDto> jobs = null;

                // If the agent has been disabled because API returned 401 persistently, skip the job
                if (_disabledDueToUnauthorized)
                {
                    _logger.LogWarning("Jobs synchronization disabled: API returned 401 too many times (set-key necessary or organization likely deleted).");
                    return;
                }

                try
                {
                    jobs = await _apiProxyService.GetJobsAsync();

                    // successful call -> reset counter
                    _consecutive401s = 0;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Example: the tenth consecutive 401 reaches APICONNECTION_MAX_ATTEMPTS and
                    // disables the sync; a single successful fetch in between resets the count to
                    // 0.
                    _consecutive401s++;
                    _logger.LogWarning($"401 Unauthorized while retrieving jobs. Attempt {_consecutive401s}/{APICONNECTION_MAX_ATTEMPTS}.");

                    if (_consecutive401s >= APICONNECTION_MAX_ATTEMPTS)
                    {
                        _disabledDueToUnauthorized = true;
                        _logger.LogError("Disabling jobs synchronization: received 401 Unauthorized too many times (set-key necessary or organization likely deleted).");

                        // Remove recurring job so Hangfire no longer executes it
                        RecurringJob.RemoveIfExists("alnorel.cyravan.sync");
                    }

                    // Don't rethrow to avoid Hangfire marking the job as failed repeatedly; just skip this run
                    return;
                }

                // Disabled jobs are dropped here, so the stale-entry cleanup below also treats
                // them as absent.
                jobs = jobs.Where(j => j.Enabled);

                foreach (var job in jobs)
                {
                    // Retrieve the cached job and compute the input settings hash
                    var cachedElement = _scheduleCache.FirstOrDefault(x => x.CyraVanJobId == job.Id);
                    // A change to any serialized property of the DTO, including its schedule,
                    // produces a different hash.
                    string jobHash = GetJobHash(job);

                    if (cachedElement == null)
                    {
                        _logger.LogDebug($"Job with id {job.Id} not found in cache");
                        // A new element has a null HangfireJobId, so the skip check below fails
                        // and the job is scheduled.
                        cachedElement = new JobCacheElement
                        {
                            CyraVanJobId = job.Id,
                            JobHash = jobHash
                        };
                    }
                    // If the job's input settings haven't changed and it still exists in Hangfire, skip scheduling it
                    if (!string.IsNullOrEmpty(cachedElement.HangfireJobId) && cachedElement.JobHash == jobHash)
                    {
                        // Only recurring jobs are looked up, so a one-time entry yields null here
                        // and is skipped by its schedule type instead.
                        DateTime? jobnextexec = GetNextJobExecution(cachedElement.HangfireJobId);

                        if (jobnextexec != null || job.Schedule.ScheduleType == ScheduleTypeEnum.OneTime)
                        {
                            _logger.LogDebug($"Job with id {job.Id} found unchanged in cache. Skipping.");
                            continue;
                        }

                        // Execution falls through and reschedules the job with its existing hash.
                        _logger.LogDebug($"Job with id {job.Id} found unchanged in cache but job not scheduled in Hangfire. <-- SHOULD NOT HAPPEN.");
                    }
                    else
                    {
                        _logger.LogDebug($"Job with id {job.Id} changed or added. Passing the schedule to Hangfire");
                        cachedElement.JobHash = jobHash;
                    }

                    // A schedule type other than Recurring or OneTime matches no case, yet the
                    // element is still stored in the cache below.
                    switch (job.Schedule.ScheduleType)
                    {
                        case ScheduleTypeEnum.Recurring:
                            _logger.LogDebug($"Job with id {job.Id} is a recurring Job");

                            // The recurring id is the CyraVan job id as text, so it stays the
                            // same across runs and restarts.
                            cachedElement.HangfireJobId = cachedElement.CyraVanJobId.ToString();
                            // Removing first drops any earlier registration under this id before
                            // AddOrUpdate registers the new one.
                            RecurringJob.RemoveIfExists(cachedElement.HangfireJobId);
                            // The cron expression comes from the schedule's ToString and is
                            // evaluated in the agent's local time zone.
                            RecurringJob.AddOrUpdate<CyraVanJobs>(cachedElement.HangfireJobId, x => x.ExecuteAsync(job), job.Schedule.ToString(), new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                            break;

                        case ScheduleTypeEnum.OneTime:
                            _logger.LogDebug($"Job with id {job.Id} is a one-time Job");
                            // If there was a one-time job associated to this job, I delete it and re-schedule it

                            if (!string.IsNullOrEmpty(cachedElement.HangfireJobId))
                            {
                                // The previous one-time run is deleted so that a changed job does
                                // not fire twice.
                                BackgroundJob.Delete(cachedElement.HangfireJobId);
                            }

                            // Schedule returns the new background job id, which replaces the
                            // cached one; the start date is converted to local time first.
                            cachedElement.HangfireJobId = BackgroundJob.Schedule<CyraVanJobs>(x => x.ExecuteAsync(job), job.Schedule.StartDate.ToLocalTime());
                            break;
                    }
                    _logger.LogDebug("Updating cache");

                    // Replaces any existing entry so each CyraVan job has at most one cache
                    // element.
                    _scheduleCache.RemoveAll(x => x.CyraVanJobId == cachedElement.CyraVanJobId);
                    _scheduleCache.Add(cachedElement);

                    if (job.Schedule.ScheduleType == ScheduleTypeEnum.OneTime)
                    {
                        _logger.LogDebug($"[{job.Id}] {job.Name} scheduled for execution at {job.Schedule.StartDate.ToLocalTime()} (Agent Local Time)");
                    }
                    else
                    {
                        // Looks up the recurring job again only to log its next run; a null result
                        // prints as empty text.
                        _logger.LogDebug($"[{job.Id}] {job.Name} scheduled for execution. Next execution at {GetNextJobExecution(cachedElement.HangfireJobId)?.ToLocalTime()} (Agent Local Time)");
                    }
                }

                var jobList = jobs.ToList();
                // Only stale entries that have a Hangfire id need removing from Hangfire; the next
                // statement drops every stale entry from the cache.
                foreach (var stale in _scheduleCache.Where(x => !jobList.Any(y => y.Id == x.CyraVanJobId) && !string.IsNullOrEmpty(x.HangfireJobId)))
                {
                    // A recurring job's Hangfire id is its CyraVan id; a one-time job has a
                    // background job id instead.
                    if (stale.HangfireJobId == stale.CyraVanJobId.ToString())
                        RecurringJob.RemoveIfExists(stale.HangfireJobId);
                    else
                        BackgroundJob.Delete(stale.HangfireJobId);
                }
                _scheduleCache.RemoveAll(x => !jobList.Any(y => y.Id == x.CyraVanJobId));

                // Saved only when the whole run succeeds; an exception skips the save and is
                // rethrown so Hangfire records the failure.
                SaveCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on Jobs Syncronization");
                throw;
            }
        }

        /// <summary>
        /// Reads every recurring job from storage and returns the next execution of the one with
        /// the given id. Returns null when that job is absent or has no next run.
        /// </summary>
        private DateTime? GetNextJobExecution(string HangfireJobId)
        {
            var connection = JobStorage.Current.GetConnection();
            var recurringJobs = connection.GetRecurringJobs();
            if (recurringJobs == null) return null;
            return recurringJobs.FirstOrDefault(r => r.Id == HangfireJobId)?.NextExecution;
        }

        /// <summary>
        /// Any read or parse failure, or a JSON null, leaves an empty cache, so the next sync
        /// schedules every enabled job again.
        /// </summary>
        private void LoadCache()
        {
            try
            {
                _logger.LogDebug("Looking for cache file in " + Directory.GetCurrentDirectory());
                _logger.LogDebug("Cache file name " + CacheFilePath);

                if (File.Exists(CacheFilePath))
                {
                    string jsonString = File.ReadAllText(CacheFilePath);
                    _scheduleCache = JsonSerializer.Deserialize<List<JobCacheElement>>(jsonString) ?? new List<JobCacheElement>();
                    _logger.LogDebug("Cache file loaded successfully");
                }
                else
                {
                    _logger.LogDebug("File does not exist. Proceeding without cache.");
                    _scheduleCache = new List<JobCacheElement>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load the cache file. Proceeding without cache.");
                _scheduleCache = new List<JobCacheElement>();
            }
        }

        /// <summary>
        /// Write errors are logged and swallowed, so the in-memory cache stays current while the
        /// file may fall behind it.
        /// </summary>
        private void SaveCache()
        {
            _logger.LogDebug("Attempting save cache file in " + Directory.GetCurrentDirectory());
            _logger.LogDebug("Cache file name " + CacheFilePath);
            try
            {
                string jsonString = JsonSerializer.Serialize(_scheduleCache);
                File.WriteAllText(CacheFilePath, jsonString);
                _logger.LogDebug("Cache file saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save the cache file. Continuing without saving cache.");
            }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the job's JSON: 32 bytes become a 64-character
        /// string. Identical property values serialize to identical text and therefore hash the
        /// same.
        /// </summary>
        private string GetJobHash(JobDto job)
        {
            if (job == null) return null;

            // Serialize the DTO in JSON canonical
            string jsonString = JsonSerializer.Serialize(job);

            // Calculate SHA256 hash on JSON
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(jsonString));
                StringBuilder sb = new StringBuilder();
                foreach (var b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// One cache entry per CyraVan job, holding its Hangfire id (a recurring id or a background job
    /// id) and the settings hash last scheduled.
    /// </summary>
    internal class JobCacheElement
    {
        public Guid CyraVanJobId { get; set; }
        /// <summary>
        /// Null until the job has been scheduled at least once.
        /// </summary>
        public string? HangfireJobId { get; set; }
        public string? JobHash { get; set; }
    }
}
