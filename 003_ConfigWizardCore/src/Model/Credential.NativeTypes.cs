/*
 * Interop types mirror the Win32 credential prompt structure, its return codes and its flags, and
 * marshal strings as Unicode for the wide-character prompt function.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace ConfigWizard.Core.Model
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDUI_INFO
    {
        /// <summary>
        /// Must equal the struct's marshalled size; PromptForCredentials sets it right before each
        /// call.
        /// </summary>
        public int cbSize;
        public IntPtr hwndParent;
        public string pszMessageText;
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    /// <summary>
    /// These are Win32 error codes; Credential.Prompt counts only NO_ERROR as success.
    /// </summary>
    public enum CredUIReturnCodes
    {
        NO_ERROR = 0,
        ERROR_CANCELLED = 1223,
        ERROR_NO_SUCH_LOGON_SESSION = 1312,
        ERROR_NOT_FOUND = 1168,
        ERROR_INVALID_ACCOUNT_NAME = 1315,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INVALID_FLAGS = 1004,
        ERROR_BAD_ARGUMENTS = 160,
    }

    /// <summary>
    /// Win32 CREDUI_FLAGS values passed to the prompt call.
    /// </summary>
    [Flags]
    public enum CREDUI_FLAGS
    {
        ALWAYS_SHOW_UI = 0x80,
        EXPECT_CONFIRMATION = 0x20000,
        GENERIC_CREDENTIALS = 0x40000,
    }
}
