using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ConfigWizard.Core.Services
{
    /// <summary>
    /// Grants a user right (e.g. SeServiceLogonRight) to an account through advapi32's LSA policy calls.
    /// </summary>
    public class LsaWrapper
    {
        /// <summary>
        /// These are the rights asked of the local policy: creating an account entry for a SID that
        /// has none, and looking up names.
        /// </summary>
        private const int POLICY_CREATE_ACCOUNT = 0x10;
        private const int POLICY_LOOKUP_NAMES = 0x800;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        public void SetRight(string account, string privilege)
        {
            // An account name that does not resolve throws here, before any policy handle is
            // opened.
            var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            byte[] sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            // Only Length is set; the other fields stay zero.
            var attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
            // A zero system name opens the local machine's policy.
            uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out IntPtr policy);
            // The NTSTATUS is turned into a Win32 code so the exception carries a readable
            // message.
            if (status != 0) throw new Win32Exception(LsaNtStatusToWinError(status));

            // Lengths are in bytes, and Length leaves out the terminator. For example,
            // "SeServiceLogonRight" has 19 characters, giving Length 38 and MaximumLength 40.
            var right = new LSA_UNICODE_STRING
            {
                Buffer = Marshal.StringToHGlobalUni(privilege),
                Length = (ushort)(privilege.Length * 2),
                MaximumLength = (ushort)((privilege.Length + 1) * 2)
            };
            try
            {
                status = LsaAddAccountRights(policy, sidBytes, new[] { right }, 1);
                if (status != 0) throw new Win32Exception(LsaNtStatusToWinError(status));
            }
            finally
            {
                // This runs whether or not the grant succeeds, so the string buffer and the policy
                // handle are always released.
                Marshal.FreeHGlobal(right.Buffer);
                LsaClose(policy);
            }
        }
    }
}
