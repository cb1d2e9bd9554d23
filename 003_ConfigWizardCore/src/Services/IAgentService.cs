/*
 * Contract for an installable service agent: its name, description, launch path, arguments and
 * run-as credential, with install, removal and start, stop and restart control in sync and async
 * forms.
 */
using ConfigWizard.Core.Model;

namespace ConfigWizard.Core.Services
{
    public interface IAgentService
    {
        string Name { get; set; }
        string Description { get; set; }
        Credential Credential { get; set; }
        string[] Arguments { get; set; }
        string Path { get; set; }
        bool IsInstalled { get; }
        string Status { get; }
        void LoadServiceAccount();
        void Install();
        void Uninstall();
        void Start();
        Task StartAsync();
        void Stop();
        Task StopAsync();
        void Restart();
    }
}
