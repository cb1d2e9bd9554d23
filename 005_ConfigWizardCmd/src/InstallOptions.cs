/*
 * Declares the install verb's arguments, which the CommandLine parser fills from short or long
 * flags; parsing fails without org and agent, while key, user and password stay null if omitted.
 */
using CommandLine;

namespace ConfigWizardCmd
{
    [Verb("install", HelpText = "Installs and starts a CyraVan agent.")]
    class InstallOptions
    {
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; }

        [Option('a', "agent", Required = true, HelpText = "Agent name")]
        public string AgentName { get; set; }

        [Option('k', "key", Required = false, HelpText = "Organization key")]
        public string Key { get; set; }

        [Option('u', "user", Required = false, HelpText = "Service user")]
        public string User { get; set; }

        /// <summary>
        /// Hidden only keeps this option out of the generated help text; it is still parsed.
        /// </summary>
        [Option('p', "password", Required = false, HelpText = "User password", Hidden = true)]
        public string Password { get; set; }
    }
}
