/*
 * Saves and reads generic entries in the Windows Credential Manager through Advapi32 calls.
 * SaveCredentials copies the target, user name and password into unmanaged Unicode strings and
 * writes an entry persisted for the local machine. GetCredentials reads the entry for a target,
 * copies its fields into managed strings and then releases the native buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ConfigWizard.Core.Model
{
    public static class WindowsCredentialManager
    {
        /// <summary>
        /// Values match the Win32 credential type constants; only GENERIC is used here.
        /// </summary>
        private enum CredentialType
        {
            GENERIC = 1,
            DOMAIN_PASSWORD = 2,
            DOMAIN_CERTIFICATE = 3,
            DOMAIN_VISIBLE_PASSWORD = 4,
            GENERIC_CERTIFICATE = 5,
            DOMAIN_EXTENDED = 6,
            MAXIMUM = 7,
            MAXIMUM_EX = MAXIMUM + 1000,
        }

        /// <summary>
        /// Field order and types must match the native layout, since CredWrite reads this struct
        /// and CredRead returns a pointer to one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool CredFree([In] IntPtr cred);

        public static void SaveCredentials(string target, string username, string password)
        {
            try
            {
                byte[] passwordBytes = Encoding.Unicode.GetBytes(password);
                // The check caps the password at 512 bytes, that is 256 UTF-16 characters; e.g. a
                // 300-character password is 600 bytes and is rejected before any native call.
                if (passwordBytes.Length > 512)
                {
                    throw new ArgumentOutOfRangeException("The password is too long.");
                }

                // The blob is the UTF-16 password; its size counts bytes without the terminating
                // null that StringToCoTaskMemUni adds, so "abc" gives 6.
                var credential = new CREDENTIAL
                {
                    TargetName = Marshal.StringToCoTaskMemUni(target),
                    UserName = Marshal.StringToCoTaskMemUni(username),
                    CredentialBlob = Marshal.StringToCoTaskMemUni(password),
                    CredentialBlobSize = (uint)passwordBytes.Length,
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    Comment = IntPtr.Zero,
                    TargetAlias = IntPtr.Zero,
                    Type = CredentialType.GENERIC,
                    Persist = (uint)2 // Local machine persistence
                };

                // A false return is turned into an exception carrying the Win32 error code, which
                // SetLastError makes readable here.
                if (!CredWrite(ref credential, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Exception("CredWrite failed with error code " + err);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static (string userName, string password) GetCredentials(string target)
        {
            if (CredRead(target, CredentialType.GENERIC, 0, out IntPtr credPtr))
            {
                try
                {
                    var credential = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    string username = Marshal.PtrToStringUni(credential.UserName) ?? string.Empty;

                    // The blob size is in bytes, so it is halved to get characters: 6 bytes gives
                    // 3 characters.
                    string password = credential.CredentialBlob != IntPtr.Zero && credential.CredentialBlobSize > 0
                        ? Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2) ?? string.Empty
                        : string.Empty;

                    return (username, password);
                }
                finally
                {
                    // Runs after the fields have been copied into managed strings, on every path
                    // through the try.
                    CredFree(credPtr);
                }
            }
            else
            {
                // Any CredRead failure, including no entry for the target, yields empty strings.
                return ("", "");
            }
        }
    }
}
