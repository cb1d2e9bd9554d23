/*
 * Declares the set-serviceaccount verb's arguments for the CommandLine parser; organization, agent
 * and key are all required, and unlike install this verb takes no user or password options.
 */
using CommandLine;

namespace ConfigWizardCmd
{
    [Verb("set-serviceaccount", HelpText = "Updates Agent's Service Account")]
    class SetServiceAccountOptions
    {
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; }

        [Option('a', "agent", Required = true, HelpText = "Agent name")]
        public string AgentName { get; set; }

        [Option('k', "key", Required = true, HelpText = "Organization key")]
        public string Key { get; set; }
    }
}
