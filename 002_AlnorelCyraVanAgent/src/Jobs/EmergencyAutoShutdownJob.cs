namespace Alnorel.CyraVan.Agent.Jobs
{
    /// <summary>
    /// Scheduled in both modes: an agent in API-only mode is stopped, as Program's own 30 s timer
    /// does, should that timer not have done it.
    /// </summary>
    public class EmergencyAutoShutdownJob
    {
        private readonly ILogger<EmergencyAutoShutdownJob> _logger;
        private readonly IHostApplicationLifetime _lifetime;

        public EmergencyAutoShutdownJob(ILogger<EmergencyAutoShutdownJob> logger, IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _lifetime = lifetime;
        }

        public Task ExecuteAsync()
        {
            if (Program.IsApiOnlyMode)
            {
                _logger.LogWarning("API ONLY MODE: emergency shutdown requested.");
                _lifetime.StopApplication();
            }
            return Task.CompletedTask;
        }
    }
}
