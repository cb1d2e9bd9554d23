/*
 * Declares the set-key verb's arguments for the CommandLine parser; the organization name and key
 * are both required, so parsing fails if either is missing.
 */
using CommandLine;

namespace ConfigWizardCmd
{
    [Verb("set-key", HelpText = "Sets the key for an organization.")]
    class SetKeyOptions
    {
        [Option('o', "org", Required = true, HelpText = "Organization name")]
        public string OrgName { get; set; }

        [Option('k', "key", Required = true, HelpText = "Organization key")]
        public string Key { get; set; }
    }
}
