using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Alnorel.CyraVan.Agent.Services;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.API.DTO.JobParameters;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Data.SqlClient;

namespace Alnorel.CyraVan.Agent.Jobs
{
    /// <summary>
    /// Runs one CyraVan job, scheduled by CyraVanSyncJobs or triggered from the hub, and reports its
    /// status through UpdateJobAsync and each step through WriteLogAsync under one execution id.
    /// </summary>
    public class CyraVanJobs
    {
        private readonly ILogger<CyraVanJobs> _logger;
        private readonly ApiProxyService _apiProxyService;

        public CyraVanJobs(ILogger<CyraVanJobs> logger, ApiProxyService apiProxyService)
        {
            _logger = logger;
            _apiProxyService = apiProxyService;
        }

        public async Task ExecuteAsync(JobDto job)
        {
            // A new id per run keeps this run's start, step and end log entries apart from earlier
            // runs of the same job.
            var executionId = Guid.NewGuid();
            _logger.LogInformation($"[{job.Id}] {job.Name}: starting {job.JobType} job (execution {executionId})");

            // Started is reported before the parameters are read, so even an unsupported or
            // malformed job shows as started and then failed. An exception from this update or log
            // leaves the method before the job runs.
            job.Status = JobStatusEnum.Started;
            await _apiProxyService.UpdateJobAsync(job);
            await _apiProxyService.WriteLogAsync(job, executionId, null, JobStatusEnum.Started, $"Job {job.Name} started");

            bool success;
            try
            {
                switch (job.JobType)
                {
                    case JobTypeEnum.ExecuteCommand:
                        // A Parameters value of JSON null gives null parameters. The exception
                        // that follows is caught below, and the job ends in Error.
                        var commandParameters = JsonSerializer.Deserialize<ExecuteCommandParameters>(job.Parameters);
                        success = await ExecuteCommandAsync(job, executionId, commandParameters.Command);
                        break;

                    // A backup job carries its BACKUP statement as the query text.
                    case JobTypeEnum.ExecuteQuery:
                    case JobTypeEnum.Backup:
                        var queryParameters = JsonSerializer.Deserialize<ExecuteQueryParameters>(job.Parameters);
                        success = await ExecuteQueryAsync(job, executionId, queryParameters.Query);
                        break;

                    default:
                        throw new NotSupportedException($"Job type {job.JobType} is not supported.");
                }
            }
            catch (Exception ex)
            {
                // Any exception here becomes one LogError entry and an Error status. This covers
                // deserializing, an unsupported type and the step itself.
                _logger.LogError(ex, $"[{job.Id}] {job.Name} failed");
                await _apiProxyService.WriteLogAsync(job, executionId, null, JobStatusEnum.LogError, ex.Message);
                success = false;
            }

            // The final log entry is written before the status update, in both outcomes.
            job.Status = success ? JobStatusEnum.Completed : JobStatusEnum.Error;
            await _apiProxyService.WriteLogAsync(job, executionId, null, job.Status, $"Job {job.Name} {(success ? "completed" : "failed")}");
            await _apiProxyService.UpdateJobAsync(job);
            _logger.LogInformation($"[{job.Id}] {job.Name}: {job.Status}");
        }

        private async Task<bool> ExecuteCommandAsync(JobDto job, Guid executionId, string command)
        {
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var psi = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The command goes to the shell as a single argument, so pipes, redirections and
            // quoting in it follow the shell's rules.
            psi.ArgumentList.Add(windows ? "/c" : "-c");
            psi.ArgumentList.Add(command);

            using var process = Process.Start(psi);
            // Both streams are read concurrently before waiting for exit. This way a child that
            // fills one pipe cannot block while the other pipe is unread.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            // Output is logged once after exit, with trailing newlines trimmed. Whitespace-only
            // output writes no entry.
            if (!string.IsNullOrWhiteSpace(await output))
                await _apiProxyService.WriteLogAsync(job, executionId, null, JobStatusEnum.LogInfo, (await output).TrimEnd());
            if (!string.IsNullOrWhiteSpace(await error))
                await _apiProxyService.WriteLogAsync(job, executionId, null, JobStatusEnum.LogError, (await error).TrimEnd());
            if (process.ExitCode != 0)
                await _apiProxyService.WriteLogAsync(job, executionId, null, JobStatusEnum.LogError, $"Command exited with code {process.ExitCode}");

            // Only the exit code decides success. Text on standard error alone does not fail the
            // job.
            return process.ExitCode == 0;
        }

        private async Task<bool> ExecuteQueryAsync(JobDto job, Guid executionId, string query)
        {
            bool success = true;
            // A null server list runs nothing and reports success.
            foreach (var server in job.Servers ?? Enumerable.Empty<JobServerDto>())
            {
                await _apiProxyService.WriteLogAsync(job, executionId, server.Name, JobStatusEnum.ServerStarted, $"Running on {server.Name}");
                try
                {
                    using var cnn = new SqlConnection(new SqlConnectionInfo(server.ConnectionString).ConnectionString);
                    await cnn.OpenAsync();
                    // 0 means no time limit, so long statements such as backups are not cut off.
                    using var cmd = new SqlCommand(query, cnn) { CommandTimeout = 0 };
                    // rows is -1 for statements other than INSERT, UPDATE or DELETE, such as
                    // BACKUP.
                    int rows = await cmd.ExecuteNonQueryAsync();
                    await _apiProxyService.WriteLogAsync(job, executionId, server.Name, JobStatusEnum.ServerCompleted, $"Completed on {server.Name} ({rows} rows affected)");
                }
                catch (Exception ex)
                {
                    // A failing server is logged against its name and the loop goes on. One
                    // failure makes the whole job fail.
                    success = false;
                    _logger.LogWarning($"[{job.Id}] {job.Name} failed on {server.Name}: {ex.Message}");
                    await _apiProxyService.WriteLogAsync(job, executionId, server.Name, JobStatusEnum.LogError, ex.Message);
                }
            }
            return success;
        }
    }
}
