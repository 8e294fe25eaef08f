/*
 * Checks Utility's identity calls against account and domain rows, written to a data file whose
 * path goes in WIN32_STUB_DATA before each test. Lookups by name, SID and domain must return the
 * stored fields, and unknown names or domains must throw.
 */
using System;
using System.ComponentModel;
using System.IO;
using midaTix.Identity;
using Xunit;

namespace midaTix.Tests
{
    [Collection("stub data")]
    public class UtilityTests
    {
        const string AliceSid = "S-1-5-21-1004336348-1177238915-682003330-1104";

        public UtilityTests()
        {
            string file = Path.Combine(Path.GetTempPath(), "midaTix.Utility.stub");
            // Account rows hold domain, name, SID, use code and comma-separated local groups. The
            // domain row holds name, controller name, address, DNS forest and site.
            File.WriteAllLines(file, new[]
            {
                "account\tCONTOSO\talice\t" + AliceSid + "\t1\tAdministrators,Remote Desktop Users",
                "account\tCONTOSO\tbob\tS-1-5-21-1004336348-1177238915-682003330-1105\t1\t",
                "account\tBUILTIN\tAdministrators\tS-1-5-32-544\t4\t",
                "domain\tCONTOSO\t\\\\DC01\t\\\\192.0.2.10\tcontoso.com\tHQ",
            });
            Environment.SetEnvironmentVariable("WIN32_STUB_DATA", file);
        }

        [Fact]
        public void GetServiceSid_HashesTheUpperCasedName()
        {
            const string trustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
            Assert.Equal(trustedInstaller, Utility.GetServiceSid("TrustedInstaller"));
            // The lower-case spelling must give the same SID, so the casing of the input has no
            // effect on the result.
            Assert.Equal(trustedInstaller, Utility.GetServiceSid("trustedinstaller"));
        }

        [Fact]
        public void GetPrincipalFromName_TakesDomainQualifiedAndBareNames()
        {
            PrincipalInfo alice = Utility.GetPrincipalFromName(@"CONTOSO\alice");
            Assert.Equal(("CONTOSO", "alice", AliceSid, SID_NAME_USE.SidTypeUser), (alice.Domain, alice.Name, alice.Sid, alice.Use));
            // A bare name with no domain part is expected to resolve to the domain stored in its
            // row.
            PrincipalInfo bob = Utility.GetPrincipalFromName("bob");
            Assert.Equal(("CONTOSO", "bob", "S-1-5-21-1004336348-1177238915-682003330-1105"), (bob.Domain, bob.Name, bob.Sid));
        }

        [Fact]
        public void GetPrincipalFromSid_FindsTheAccount()
        {
            PrincipalInfo admins = Utility.GetPrincipalFromSid("S-1-5-32-544");
            // Use code 4 in the row is expected to come back as SidTypeAlias.
            Assert.Equal(("BUILTIN", "Administrators", "S-1-5-32-544", SID_NAME_USE.SidTypeAlias), (admins.Domain, admins.Name, admins.Sid, admins.Use));
        }

        [Fact]
        public void GetPrincipalFromName_UnknownNameIsNoneMapped()
        {
            // Throws<Exception> matches that exact type only, so a derived exception here fails
            // the test.
            Exception error = Assert.Throws<Exception>(() => Utility.GetPrincipalFromName(@"CONTOSO\nobody"));
            Assert.Equal(@"ERROR_NONE_MAPPED: CONTOSO\nobody", error.Message);
        }

        [Fact]
        public void GetDomainUserLocalGroups_GivesTheGroupsInOrder()
        {
            Assert.Equal(new[] { "Administrators", "Remote Desktop Users" }, Utility.GetDomainUserLocalGroups(@"CONTOSO\alice"));
            // The empty groups column of the second account row gives an empty list.
            Assert.Empty(Utility.GetDomainUserLocalGroups("bob"));
        }

        [Fact]
        public void GetDomainInfo_GivesTheController()
        {
            // Queried in lower case, yet the stored upper-case name comes back, so the domain
            // match ignores case.
            Utility.DOMAIN_CONTROLLER_INFO info = Utility.GetDomainInfo("contoso");
            Assert.Equal((@"\\DC01", @"\\192.0.2.10", "CONTOSO", "contoso.com"),
                (info.DomainControllerName, info.DomainControllerAddress, info.DomainName, info.DnsForestName));
        }

        [Fact]
        public void GetDomainInfo_UnknownDomainIsNoSuchDomain()
        {
            // A domain with no row must surface native code 1355.
            Assert.Equal(1355, Assert.Throws<Win32Exception>(() => Utility.GetDomainInfo("FABRIKAM")).NativeErrorCode);
        }
    }
}
