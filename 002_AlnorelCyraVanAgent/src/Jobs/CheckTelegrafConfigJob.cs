using Alnorel.CyraVan.Agent.Services;

namespace Alnorel.CyraVan.Agent.Jobs
{
    /// <summary>
    /// Runs every minute: TelegrafService compares the server's configuration hash with the one
    /// running and restarts Telegraf when it changed or when the process died.
    /// </summary>
    public class CheckTelegrafConfigJob
    {
        private readonly ILogger<CheckTelegrafConfigJob> _logger;
        private readonly TelegrafService _telegrafService;

        public CheckTelegrafConfigJob(ILogger<CheckTelegrafConfigJob> logger, TelegrafService telegrafService)
        {
            _logger = logger;
            _telegrafService = telegrafService;
        }

        public async Task ExecuteAsync()
        {
            var (success, message) = await _telegrafService.StartTelegrafAsync();
            if (success)
                _logger.LogDebug("Telegraf configuration check: " + message);
            else
                _logger.LogWarning("Telegraf configuration check failed: " + message);
        }
    }
}
