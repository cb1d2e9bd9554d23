/*
 * Shows the Windows credential dialog and carries a user name and password pair; the password is
 * left out of JSON, so only the user name is serialized. Prompt fills the native info struct,
 * PromptForCredentials sizes it and supplies 100-character buffers, and the native call writes the
 * entered values into those buffers.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Newtonsoft.Json;

namespace ConfigWizard.Core.Model
{
    public class Credential
    {

        /// <summary>
        /// Capacities in characters, used both as StringBuilder capacity and as the maximum lengths
        /// passed to the native call.
        /// </summary>
        const int MAX_USER_NAME = 100;
        const int MAX_PASSWORD = 100;
        const int MAX_DOMAIN = 100;

        [DllImport("credui", CharSet = CharSet.Unicode)]
        private static extern CredUIReturnCodes
        CredUIPromptForCredentialsW(
        ref CREDUI_INFO creditUR,
        string targetName,
        IntPtr reserved1,
        int iError,
        StringBuilder userName,
        int maxUserName,
        StringBuilder password,
        int maxPassword,
        [MarshalAs(UnmanagedType.Bool)] ref bool pfSave,
        CREDUI_FLAGS flags);
        private static CredUIReturnCodes PromptForCredentials(
            ref CREDUI_INFO creditUI,
            string targetName,
            int netError,
            ref string userName,
            ref string password,
            ref bool save,
            CREDUI_FLAGS flags)
        {
            StringBuilder usrName = new StringBuilder(MAX_USER_NAME);
            StringBuilder passWord = new StringBuilder(MAX_PASSWORD);
            // The native API requires cbSize to hold the struct's size before it accepts the
            // struct.
            creditUI.cbSize = Marshal.SizeOf(creditUI);
            CredUIReturnCodes returnCode = CredUIPromptForCredentialsW(
                ref creditUI,
                targetName,
                IntPtr.Zero,
                netError,
                usrName,
                MAX_USER_NAME,
                passWord,
                MAX_PASSWORD,
                ref save,
            flags);

            // Buffers are read whatever the return code; Prompt uses them only on NO_ERROR.
            userName = usrName.ToString();
            password = passWord.ToString();

            return returnCode;
        }

        public static Credential Prompt(string title, string message)
        {

            string caption = title;
            CREDUI_INFO credui = new CREDUI_INFO();
            credui.pszCaptionText = caption;
            credui.pszMessageText = message;

            // Always shows the dialog, expects a later confirmation, and treats the input as
            // generic credentials.
            CREDUI_FLAGS flags =
                CREDUI_FLAGS.ALWAYS_SHOW_UI |
                CREDUI_FLAGS.EXPECT_CONFIRMATION |
                CREDUI_FLAGS.GENERIC_CREDENTIALS;
            bool save = false;
            var creds = new Credential();
            string username = null;
            string password = null;
            // The caption doubles as the target name. Any other return code, including cancel
            // (1223), yields null.
            if (CredUIReturnCodes.NO_ERROR == PromptForCredentials(ref credui, caption, 0, ref username, ref password, ref save, flags))
            {
                creds.UserName = username;
                creds.Password = password;
                return creds;
            }

            return null;
        }

        /// <summary>
        /// Private setters mean values come only from the constructor or Prompt; JsonProperty lets
        /// the deserializer set UserName anyway.
        /// </summary>
        [JsonProperty] public string UserName { get; private set; }

        [JsonIgnore]
        public string Password { get; private set; }

        public Credential()
        {

        }
        public Credential(string username, string password)
        {
            UserName = username;
            Password = password;
        }

    }
}
