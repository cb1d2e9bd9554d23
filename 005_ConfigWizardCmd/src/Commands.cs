/*
 * Declares the subcommands of the command-line tool as option classes for the CommandLineParser
 * library, where each Verb class is one subcommand and its Option properties are its flags. Verbs
 * without properties take no arguments. Start, stop, restart and logs inherit their required org
 * and agent options from ServiceRefOptions, while uninstall and set-service-user declare identical
 * ones themselves. Two records give the shapes of the enrollment API responses.
 */
using ConfigWizard.Core;
using CommandLine;
using CommandLine.Text;
using NLog;
using System.Net.Http.Json;



namespace ConfigWizardCmd
{
    [Verb("help", HelpText = "Displays detailed help with usage and examples.")]
    class HelpOptions
    {
    }

    [Verb("network-check", HelpText = "Test for connection with CyraVan Api.")]
    class NetworkCheckOptions
    {
    }

    [Verb("enroll", HelpText = "Enrolls this machine with the CyraVan portal.")]
    class EnrollOptions
    {
        /// <summary>
        /// Nullable with no default, so an omitted option leaves null and can be told apart from a
        /// supplied value.
        /// </summary>
        [Option("server", Required = false, HelpText = "Server (API) base URL, e.g. https://api.agentportal.example (defaults to value in CWConfig.json).")]
        public string? Server { get; set; }

        [Option("service-user", Required = false, HelpText = "Service account (defaults to NT SERVICE\\qmonitoragent_<org>_<agent> on Windows).")]
        public string? ServiceUser { get; set; }

        /// <summary>
        /// A switch: it takes no value, and giving it on the command line sets it to true.
        /// </summary>
        [Option("no-browser", Required = false, Default = false, HelpText = "Do not open the browser automatically.")]
        public bool NoBrowser { get; set; }

        [Option("container", Required = false, Default = false, HelpText = "Enroll a containerized agent.")]
        public bool Container { get; set; }
    }

    [Verb("uninstall", HelpText = "Uninstalls a CyraVan agent.")]
    class UninstallOptions
    {
        /// <summary>
        /// Required makes parsing fail when the option is missing; the empty-string initializer
        /// only keeps the non-nullable property set before parsing.
        /// </summary>
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; } = string.Empty;

        [Option('a', "agent", Required = true, HelpText = "Agent name")]
        public string AgentName { get; set; } = string.Empty;
    }

    [Verb("set-service-user", HelpText = "Changes the logon (service) account of an already-installed agent.")]
    class SetServiceUserOptions
    {
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; } = string.Empty;

        [Option('a', "agent", Required = true, HelpText = "Agent name")]
        public string AgentName { get; set; } = string.Empty;

        /// <summary>
        /// Required here, unlike the optional service-user option of enroll, because this verb
        /// exists only to change that account.
        /// </summary>
        [Option("service-user", Required = true, HelpText = "New service account (e.g. \"DOMAIN\\svc\", \"DOMAIN\\svc$\" for gMSA, \"LocalSystem\", \"NT AUTHORITY\\NetworkService\").")]
        public string ServiceUser { get; set; } = string.Empty;
    }

    [Verb("list", HelpText = "Lists the CyraVan agents installed on this machine (service, state, loopback port, org/agent).")]
    class ListOptions
    {
    }

    // Base for lifecycle verbs that address one agent on this machine.
    class ServiceRefOptions
    {
        /// <summary>
        /// Derived verbs get these two required options through inheritance, so a new single-agent
        /// verb only needs to subclass this.
        /// </summary>
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; } = string.Empty;

        [Option('a', "agent", Required = true, HelpText = "Agent name")]
        public string AgentName { get; set; } = string.Empty;
    }

    [Verb("start", HelpText = "Starts an installed agent service.")]
    class StartOptions : ServiceRefOptions
    {
    }

    [Verb("stop", HelpText = "Stops an installed agent service.")]
    class StopOptions : ServiceRefOptions
    {
    }

    [Verb("restart", HelpText = "Restarts an installed agent service.")]
    class RestartOptions : ServiceRefOptions
    {
    }

    [Verb("logs", HelpText = "Prints the tail of an agent's log file.")]
    class LogsOptions : ServiceRefOptions
    {
        /// <summary>
        /// The initializer matches the attribute default, so an instance built outside the parser
        /// also holds 50; no range check is made here, so zero or negative values pass through.
        /// </summary>
        [Option("tail", Required = false, Default = 50, HelpText = "Number of trailing lines to print (default 50).")]
        public int Tail { get; set; } = 50;
    }

    // Enrollment API responses: the initiate response carries the one-time
    // enrollment code, and the status response carries the result together
    // with the org/agent names and the API key(s).
    internal record EnrollmentInitiateResponse(string EnrollmentCode);

    /// <summary>
    /// Only Status is non-nullable; the names and the key array may be null, so they must be
    /// checked before use.
    /// </summary>
    internal record EnrollmentStatusResponse(string Status, string? OrganizationName, string? AgentName, string[]? ApiKeys);
}
