/*
 * Holds a target, user name and password as three settable strings with no behavior.
 */
namespace ConfigWizardCmd
{
        class LinuxCredentialItem
        {
            public string Target { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

}
