using Newtonsoft.Json;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Builds configuration text returned to agents and gateways.
    /// </summary>
    public interface IConfigurationsService
    {
        /// <summary>
        /// Gets the configurations (used by agents).
        /// </summary>
        /// <param name="agentName">Name of the agent instace.</param>
        /// <param name="organizationName">Organization name.</param>
        /// <param name="uploadPassword">Password for agents to load into the target InfluxDB 3.</param>
        /// <param name="obfuscateCredentials">Whether or not to obfuscate agent in instance connection credentials.</param>
        /// <param name="agentVersion">The version of the Agent requesting the configuration.</param>
        Task<string> GetConfigurations(
            string agentName,
            string organizationName,
            string uploadPassword,
            bool obfuscateCredentials,
            Version? agentVersion);

        /// <summary>
        /// Gateway configuration is requested with a user name and password instead of an agent
        /// identity.
        /// </summary>
        Task<string> GetGatewayConfiguration(string userName, string password);

        /// <summary>
        /// useActualServerNameTokens chooses whether real server names or token placeholders are
        /// written into the configuration.
        /// </summary>
        Task<string> GetXeSmartTargetConfiguration(
            string agentName,
            string organizationName,
            bool obfuscateCredentials,
            bool useActualServerNameTokens);
    }
}
