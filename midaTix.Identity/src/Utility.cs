/*
 * Wraps Win32 account and directory calls so callers get managed results: domain controller
 * details, an account's SID with its domain and name, a user's local group names, and a SID string
 * computed from a service name. A name lookup gets a binary SID from LookupAccountName, turns it
 * into string form and hands that to GetPrincipalFromSid, so both lookups end in a PrincipalInfo
 * built by the SID path. Both lookup methods first call the API with empty buffers to learn the
 * sizes it needs, then call again with buffers of those sizes. Native failures surface as
 * Win32Exception, except an unmapped account, which raises a plain Exception naming the input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography;

namespace midaTix.Identity
{
    /// <summary>
    /// Result of an account lookup; Sid holds the string form of the SID, as GetPrincipalFromSid
    /// received it, not binary SID bytes.
    /// </summary>
    public struct PrincipalInfo
    {
        public String Sid;
        public String Domain;
        public String Name;
        public SID_NAME_USE Use;
    }

    /// <summary>
    /// Numbering starts at 1 and each later member takes the next integer, so these values line up
    /// with the account type codes that LookupAccountSid and LookupAccountName write to their out
    /// parameter.
    /// </summary>
    public enum SID_NAME_USE
    {
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer
    }

    public class Utility
    {
        private const int NO_ERROR = 0;

        private const int LG_INCLUDE_INDIRECT = 1;

        /// <summary>
        /// Expected last error from the first, size-probing lookup call; it is the only error that
        /// leads to a second call.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Last error when a name or SID has no account; it is reported as a plain Exception rather
        /// than a Win32Exception.
        /// </summary>
        private const int ERROR_NONE_MAPPED = 1332;

        /// <summary>
        /// The API allocates the buffer returned in pDOMAIN_CONTROLLER_INFO, and it must be
        /// released with NetApiBufferFree, as GetDomainInfo does.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern int DsGetDcName([MarshalAs(UnmanagedType.LPTStr)] string ComputerName, [MarshalAs(UnmanagedType.LPTStr)] string DomainName, [In] int DomainGuid, [MarshalAs(UnmanagedType.LPTStr)] string SiteName, [MarshalAs(UnmanagedType.U4), In] DSGETDCNAME_FLAGS flags, out IntPtr pDOMAIN_CONTROLLER_INFO);

        [DllImport("Netapi32.dll", SetLastError=true)]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Reports failure through its return value, not the last error, so callers compare the
        /// result with NO_ERROR.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError=true)]
        public static extern int NetUserGetLocalGroups([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string username, int level, int flags, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries);

        [DllImport("advapi32.dll")]
        private static extern IntPtr FreeSid(IntPtr pSid);

        /// <summary>
        /// cbName and cbReferencedDomainName are in-out: when the buffers are too small, they come
        /// back holding the needed sizes, which GetPrincipalFromSid uses for its second call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern bool LookupAccountSid([In, MarshalAs(UnmanagedType.LPTStr)] string systemName, IntPtr sid, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name, ref int cbName, StringBuilder referencedDomainName, ref int cbReferencedDomainName, out SID_NAME_USE use);

        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        public static extern bool LookupAccountName([In, MarshalAs(UnmanagedType.LPTStr)] string systemName, [In, MarshalAs(UnmanagedType.LPTStr)] string accountName, IntPtr sid, ref int cbSid, StringBuilder referencedDomainName, ref int cbReferencedDomainName, out SID_NAME_USE use);

        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        internal static extern bool ConvertSidToStringSid(IntPtr sid, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        internal static extern bool ConvertStringSidToSid([In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid, ref IntPtr sid);

        /// <summary>
        /// Asks for a controller of the named domain that runs directory services and copies the
        /// returned structure into managed memory. The finally block frees the native buffer
        /// whether the call or the copy succeeds or throws.
        /// </summary>
        public static DOMAIN_CONTROLLER_INFO GetDomainInfo(string name)
        {
            DOMAIN_CONTROLLER_INFO domainInfo;
            IntPtr buffer = IntPtr.Zero;
            DSGETDCNAME_FLAGS flags = DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED;
            try
            {
                int result = DsGetDcName(null, name, 0, null, flags, out buffer);
                if (result != NO_ERROR)
                {
                    throw new Win32Exception(result);
                }
                else
                {
                    // PtrToStructure builds managed strings from the native string fields, so the
                    // returned struct stays usable after the buffer is freed below.
                    domainInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(buffer, typeof(DOMAIN_CONTROLLER_INFO));
                }
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
            return domainInfo;
        }

        /// <summary>
        /// Builds a SID from the name alone, with no system lookup. The name is upper-cased with
        /// invariant rules, encoded as UTF-16, and hashed with SHA-1, and the 20-byte digest is
        /// appended to a fixed 12-byte prefix. For example, "abc" becomes the 6 bytes of "ABC", and
        /// the resulting 32 bytes are parsed by SecurityIdentifier into string form. Names that
        /// differ only in case therefore give the same SID.
        /// </summary>
        public static string GetServiceSid(string name)
        {
            byte[] sidPrefix = new byte[] { 1, 6, 0, 0, 0, 0, 0, 5, 80, 0, 0, 0 };
            byte[] hash = HashAlgorithm.Create("SHA1").ComputeHash(Encoding.Unicode.GetBytes(name.ToUpperInvariant()));
            // The array length is the sum of both parts, and the prefix length is also the offset
            // where the digest copy starts.
            byte[] sidBytes = new byte[sidPrefix.Length + hash.Length];
            Array.Copy(sidPrefix, sidBytes, sidPrefix.Length);
            Array.Copy(hash, 0, sidBytes, sidPrefix.Length, hash.Length);
            return new SecurityIdentifier(sidBytes, 0).ToString();
        }

        public static PrincipalInfo GetPrincipalFromName(string name)
        {
            PrincipalInfo principalInfo;
            IntPtr sid = IntPtr.Zero;
            int sidLength = 0;
            int domainLength = 0;
            SID_NAME_USE use;
            StringBuilder domain = new StringBuilder();
            // This probe passes a null SID and zero sizes. For a known name it fails with
            // ERROR_INSUFFICIENT_BUFFER and writes back the needed SID byte count and domain
            // length. Its return value is ignored, and only the last error chooses the branch.
            LookupAccountName(null, name, sid, ref sidLength, domain, ref domainLength, out use);
            int lastWin32Error = Marshal.GetLastWin32Error();
            switch (lastWin32Error)
            {
                case ERROR_INSUFFICIENT_BUFFER:
                {
                    // Grows the builder so the second call can write domainLength characters into
                    // it.
                    domain.EnsureCapacity(domainLength);
                    // The SID buffer is sized from the byte count reported by the probe.
                    sid = Marshal.AllocHGlobal(sidLength);
                    try
                    {
                        if (!LookupAccountName(null, name, sid, ref sidLength, domain, ref domainLength, out use))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        else
                        {
                            string sidString = "";
                            if (!ConvertSidToStringSid(sid, ref sidString))
                            {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            else
                            {
                                // Resolves again from the string form, so the returned
                                // PrincipalInfo carries the name and domain as LookupAccountSid
                                // reports them rather than as the caller typed them.
                                principalInfo = GetPrincipalFromSid(sidString);
                            }
                        }
                    }
                    finally
                    {
                        // Runs on success and on either exception above, so the buffer allocated
                        // before the try is released exactly once.
                        Marshal.FreeHGlobal(sid);
                    }
                    return principalInfo;
                }
                case ERROR_NONE_MAPPED:
                {
                    throw new Exception(string.Concat("ERROR_NONE_MAPPED: ", name));
                }
                default:
                {
                    throw new Win32Exception(lastWin32Error);
                }
            }
        }

        public static PrincipalInfo GetPrincipalFromSid(string sidString)
        {
            SID_NAME_USE use;
            PrincipalInfo principalInfo;
            IntPtr sid = IntPtr.Zero;
            int nameLength = 0;
            int domainLength = 0;
            StringBuilder domain = new StringBuilder();
            StringBuilder accountName = new StringBuilder();
            // Parses the text into a native SID. A malformed string stops here, before any lookup,
            // with the last Win32 error.
            if (!ConvertStringSidToSid(sidString, ref sid))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                // Same two-step pattern as GetPrincipalFromName: empty builders and zero lengths
                // make this call report the sizes the second call needs.
                LookupAccountSid(null, sid, accountName, ref nameLength, domain, ref domainLength, out use);
                int lastWin32Error = Marshal.GetLastWin32Error();
                switch (lastWin32Error)
                {
                    case ERROR_INSUFFICIENT_BUFFER:
                    {
                        domain.EnsureCapacity(domainLength);
                        // Both builders must hold the reported lengths, or the second call fails
                        // with the same buffer error.
                        accountName.EnsureCapacity(nameLength);
                        try
                        {
                            if (!LookupAccountSid(null, sid, accountName, ref nameLength, domain, ref domainLength, out use))
                            {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            else
                            {
                                principalInfo = new PrincipalInfo()
                                {
                                    Domain = domain.ToString(),
                                    Name = accountName.ToString(),
                                    Sid = sidString,
                                    Use = use
                                };
                            }
                        }
                        finally
                        {
                            // Runs after the second lookup whether it succeeds or throws. The
                            // other two branches free the SID themselves before throwing, so each
                            // exit after conversion releases it once.
                            Marshal.FreeHGlobal(sid);
                        }
                        return principalInfo;
                    }
                    case ERROR_NONE_MAPPED:
                    {
                        Marshal.FreeHGlobal(sid);
                        throw new Exception(string.Concat("ERROR_NONE_MAPPED: ", sidString));
                    }
                    default:
                    {
                        Marshal.FreeHGlobal(sid);
                        throw new Win32Exception(lastWin32Error);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the names of local groups the user belongs to, queried with a null server name.
        /// Level 0 makes each returned entry a single group-name pointer. A prefmaxlen of -1 lets
        /// the API size one buffer for all entries, so a single call returns the whole list.
        /// </summary>
        public static List<string> GetDomainUserLocalGroups(string netbiosName)
        {
            int entriesRead;
            int totalEntries;
            int flags = 0;
            IntPtr buffer = IntPtr.Zero;
            int result = NetUserGetLocalGroups(null, netbiosName, 0, flags, out buffer, -1, out entriesRead, out totalEntries);
            if (result == NO_ERROR)
            {
                List<string> groups = new List<string>();
                // With zero entries, the caller gets an empty list and the buffer is still freed
                // in the else branch.
                if (entriesRead > 0)
                {
                    try
                    {
                        for (int i = 0; i < entriesRead; i++)
                        {
                            // Entries sit back to back, so entry i starts at buffer plus i times
                            // the struct size; with 8-byte pointers, entry 2 starts 16 bytes in.
                            IntPtr entryPtr = new IntPtr(buffer.ToInt64() + (long)Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)) * i);
                            LOCALGROUP_USERS_INFO_0 entry = (LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(entryPtr, typeof(LOCALGROUP_USERS_INFO_0));
                            groups.Add(entry.groupname);
                        }
                    }
                    finally
                    {
                        // The buffer is freed only after every entry has been copied, because each
                        // copied name is read from memory inside it.
                        NetApiBufferFree(buffer);
                    }
                }
                else
                {
                    NetApiBufferFree(buffer);
                }
                return groups;
            }
            else
            {
                throw new Win32Exception(result);
            }
        }

        /// <summary>
        /// PtrToStructure reads the fields in this exact order and size, so their order and types
        /// must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        public struct DOMAIN_CONTROLLER_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;

            public uint DomainControllerAddressType;

            public Guid DomainGuid;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;

            public uint Flags;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        /// <summary>
        /// Each member is a distinct single bit, so members can be combined with OR; GetDomainInfo
        /// passes only DS_DIRECTORY_SERVICE_REQUIRED.
        /// </summary>
        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 1,
            DS_DIRECTORY_SERVICE_REQUIRED = 16,
            DS_DIRECTORY_SERVICE_PREFERRED = 32,
            DS_GC_SERVER_REQUIRED = 64,
            DS_PDC_REQUIRED = 128,
            DS_BACKGROUND_ONLY = 256,
            DS_IP_REQUIRED = 512,
            DS_KDC_REQUIRED = 1024,
            DS_TIMESERV_REQUIRED = 2048,
            DS_WRITABLE_REQUIRED = 4096,
            DS_GOOD_TIMESERV_PREFERRED = 8192,
            DS_AVOID_SELF = 16384,
            DS_ONLY_LDAP_NEEDED = 32768,
            DS_IS_FLAT_NAME = 65536,
            DS_IS_DNS_NAME = 131072,
            DS_RETURN_DNS_NAME = 1073741824,
            DS_RETURN_FLAT_NAME = 2147483648
        }

        /// <summary>
        /// Holds one string pointer, so Marshal.SizeOf of this struct is the stride used to step
        /// through the returned array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            public string groupname;
        }
    }
}
