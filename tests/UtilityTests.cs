using midaTix.Identity;
using Xunit;

namespace midaTix.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void GetServiceSid_HashesTheUpperCasedName()
        {
            const string trustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
            Assert.Equal(trustedInstaller, Utility.GetServiceSid("TrustedInstaller"));
            Assert.Equal(trustedInstaller, Utility.GetServiceSid("trustedinstaller"));
        }
    }
}
