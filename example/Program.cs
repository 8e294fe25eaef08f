/*
 * Runs each registry and identity call once against fixed sample names and writes every result to
 * the console. The SID found by the name lookup is fed into the reverse lookup.
 */
using System;
using midaTix.Identity;
using midaTix.Registry;

namespace midaTix.Example
{
    /// <summary>
    /// Calls each public job of the two libraries once, on the values of stubs/sample.txt, and
    /// prints what comes back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // 0x80000002 is above int.MaxValue, so the unchecked cast keeps its bits as a negative
            // int, which is the form the Probe calls take.
            const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
            const string key = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";
            Console.WriteLine("GetValueType: " + Probe.GetValueType(HKEY_LOCAL_MACHINE, key, "ComputerName"));
            // BitConverter.ToString shows the raw value bytes as dash-separated hex pairs, e.g.
            // 41-00.
            Console.WriteLine("GetValueData: " + BitConverter.ToString(Probe.GetValueData(HKEY_LOCAL_MACHINE, key, "ComputerName")));
            Console.WriteLine("GetServiceSid: " + Utility.GetServiceSid("TrustedInstaller"));
            PrincipalInfo byName = Utility.GetPrincipalFromName(@"CONTOSO\alice");
            Console.WriteLine($"GetPrincipalFromName: {byName.Domain}\\{byName.Name} {byName.Sid} {byName.Use}");
            // Uses the SID returned by the name lookup, so this reverse lookup has to run after
            // it.
            PrincipalInfo bySid = Utility.GetPrincipalFromSid(byName.Sid);
            Console.WriteLine($"GetPrincipalFromSid: {bySid.Domain}\\{bySid.Name} {bySid.Sid} {bySid.Use}");
            Console.WriteLine("GetDomainUserLocalGroups: " + string.Join(", ", Utility.GetDomainUserLocalGroups(@"CONTOSO\alice")));
            Utility.DOMAIN_CONTROLLER_INFO controller = Utility.GetDomainInfo("CONTOSO");
            Console.WriteLine($"GetDomainInfo: {controller.DomainControllerName} {controller.DomainControllerAddress} {controller.DomainName} {controller.DnsForestName} {controller.DcSiteName}");
        }
    }
}
