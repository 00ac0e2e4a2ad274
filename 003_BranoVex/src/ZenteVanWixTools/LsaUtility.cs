using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Dalvabex.Common.Infrastructure.InstallationTracking;

namespace BranoVex
{
    /// <summary>
    /// P/Invoke wrapper that grants an LSA account right or privilege to an account on the local
    /// machine.
    /// </summary>
    public class LsaUtility
    {
        #region Native structs

        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        private struct LSA_OBJECT_ATTRIBUTES
        {
            public Int32 Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public UInt32 Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        #endregion

        #region Retrieve Flags

        /// <summary>
        /// The enum is backed by long, but every flag fits in 32 bits, so the cast to int for
        /// DesiredAccess loses nothing.
        /// </summary>
        [Flags]
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        #endregion

        #region import

        /// <summary>
        /// The NTSTATUS is returned raw instead of throwing. Callers convert it with
        /// LsaNtStatusToWinError.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int DesiredAccess,
            out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr psid,
            ref int cbsid,
            StringBuilder domainName,
            ref int cbdomainLength,
            ref int use);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern UInt32 LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            UInt32 CountOfRights
        );

        [DllImport("advapi32")]
        private static extern void FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll")]
        private static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll")]
        private static extern UInt32 LsaNtStatusToWinError(UInt32 status);

        #endregion

        /// <summary>
        /// Returns 0 on success, otherwise the Win32 error code of the last step that ran.
        /// Exceptions are logged and tracked instead of rethrown.
        /// </summary>
        public static long SetRight(string msiLogFileLocation, CustomActionData customData, String accountName, String privilegeName)
        {
            using (MethodLogging mLog = new MethodLogging(msiLogFileLocation, nameof(SetRight)))
            {
                mLog.Log($"AccountName: {accountName}");
                mLog.Log($"Privilege: {privilegeName}");

                int winErrorCode = 0;

                try
                {
                    IntPtr sid = IntPtr.Zero;
                    int cbSid = 0;
                    StringBuilder domainName = new StringBuilder();
                    int cbDomainLength = 0;
                    int use = 0;

                    // This sizing call passes a null SID and zero lengths, so it only fills cbSid
                    // and cbDomainLength. Its return value is ignored.
                    LookupAccountName(String.Empty, accountName, sid, ref cbSid, domainName, ref cbDomainLength, ref use);
                    domainName = new StringBuilder(cbDomainLength);
                    sid = Marshal.AllocHGlobal(cbSid);
                    // If the sizing call found no account, cbSid stays 0 and this second call
                    // fails. Its error code is then captured below.
                    bool result = LookupAccountName(String.Empty, accountName, sid, ref cbSid, domainName, ref cbDomainLength, ref use);

                    mLog.Log($"LookupAccountName result: {result}");
                    mLog.Log($"IsValidSid: {IsValidSid(sid)}");
                    mLog.Log($"LookupAccountName domainName: {domainName}");

                    if (result == false)
                    {
                        winErrorCode = Marshal.GetLastWin32Error();
                        mLog.Log($"LookupAccountName failed: {winErrorCode}");
                    }
                    else
                    {
                        // A zeroed LSA_UNICODE_STRING has a null Buffer, which makes LsaOpenPolicy
                        // open the local system's policy.
                        LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
                        // All 13 flags are combined, giving a mask of 0x1FFF.
                        uint LSA_Access = (uint)(
                                            LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |                                  // The privileges required to retrieve and clear the security event audit log.
                                            LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |                                   // The privileges required to create an account.
                                            LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |                          // The privileges required to retrieve private data. That is, the private data stored in a policy object is protected and can be queried.
                                            LSA_AccessPolicy.POLICY_LOOKUP_NAMES |                                     // The privileges required to translate between names and SIDs.
                                            LSA_AccessPolicy.POLICY_NOTIFICATION |                                     // Introduced in Windows 2000, the privileges required to receive notifications when policy changes.
                                            LSA_AccessPolicy.POLICY_SERVER_ADMIN |                                     // Introduced in Windows XP, the privileges required to query the server state, enable/disable a server, and configure the name and SID of a server.
                                            LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |                           // The privileges required to change the auditing policy.
                                            LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |                         // The privileges required to set default quota limits for new user accounts.
                                            LSA_AccessPolicy.POLICY_TRUST_ADMIN |                                      // The privileges required to manage a trust relationship with another domain (create, delete, configure, and enumerate the trust between the local domain and a foreign domain).
                                            LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |                           // Te privileges required to query the system audit event log.
                                            LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION |                           // Policy information such as default quota, auditing mode, SID, and domain name will be returned.
                                            LSA_AccessPolicy.POLICY_CREATE_SECRET |                                    // The privileges required to create a secret.  This is required to add user rights to an account.
                                            LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE);                                 // The rights required to create a privilege.
                        IntPtr hPolicy;

                        LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES();
                        // The object attributes must stay zeroed. LsaOpenPolicy takes the
                        // structure but uses none of its fields.
                        objAttrs.Length = 0;
                        objAttrs.RootDirectory = IntPtr.Zero;
                        objAttrs.Attributes = 0;
                        objAttrs.SecurityDescriptor = IntPtr.Zero;
                        objAttrs.SecurityQualityOfService = IntPtr.Zero;

                        winErrorCode = (int)LsaNtStatusToWinError(LsaOpenPolicy(ref systemName, ref objAttrs, (int)LSA_Access, out hPolicy));

                        // When the policy fails to open, hPolicy is not used or closed. Only the
                        // SID buffer is freed below.
                        if (winErrorCode != 0)
                        {
                            mLog.Log($"OpenPolicy failed: {winErrorCode}");
                        }
                        else
                        {
                            LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                            userRights[0] = new LSA_UNICODE_STRING();
                            userRights[0].Buffer = Marshal.StringToHGlobalUni(privilegeName);
                            // Lengths are in bytes, and Length excludes the terminator. For
                            // example, a 10-character name gives Length 20 and MaximumLength 22.
                            // Names longer than 32766 characters overflow the UInt16.
                            userRights[0].Length = (UInt16)(privilegeName.Length * 2);
                            userRights[0].MaximumLength = (UInt16)((privilegeName.Length + 1) * 2);

                            // 0 means the right was added. Rights the account already holds are
                            // not reported as an error.
                            winErrorCode = (int)LsaNtStatusToWinError(LsaAddAccountRights(hPolicy, sid, userRights, 1));
                            if (winErrorCode != 0)
                            {
                                mLog.Log($"LsaAddAccountRights for privilege '{privilegeName}' failed: {winErrorCode}");
                            }
                            else
                            {
                                mLog.Log($"LsaAddAccountRights for privilege '{privilegeName}' succeeded");
                            }

                            // The name buffer and the policy handle are released whatever
                            // LsaAddAccountRights returned.
                            Marshal.FreeHGlobal(userRights[0].Buffer);
                            LsaClose(hPolicy);
                        }
                    }
                    // Reached on both lookup outcomes, because the SID buffer is allocated before
                    // the second lookup.
                    Marshal.FreeHGlobal(sid);
                }
                catch (Exception exc)
                {
                    mLog.LogAndTrack(msiLogFileLocation, customData, $"SetRight for privilege '{privilegeName}' threw an exception with winErrorCode '{winErrorCode}'", 
                        exc, DeviceInstallationStateReason.RightSettingFailure);
                }
                // If an exception was thrown, this holds the code from the last step that
                // completed, which can be 0.
                return winErrorCode;
            }
        }
    }
}
