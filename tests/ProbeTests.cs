/*
 * Checks Probe's registry reads against a tab-separated data file that the constructor writes and
 * names through WIN32_STUB_DATA. The tests cover type codes, raw bytes, an empty value, and the
 * error for a missing value or key.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using midaTix.Registry;
using Xunit;

namespace midaTix.Tests
{
    /// <summary>
    /// Both test classes set the same process-wide variable, so sharing one xUnit collection keeps
    /// them from running in parallel.
    /// </summary>
    [Collection("stub data")]
    public class ProbeTests
    {
        const int HKEY_CURRENT_USER = unchecked((int)0x80000001);
        const string Key = @"Software\midaTix";
        /// <summary>
        /// UTF-16LE bytes of the name plus a trailing null, 16 bytes in all.
        /// </summary>
        static readonly byte[] Text = Encoding.Unicode.GetBytes("midaTix\0");

        public ProbeTests()
        {
            string file = Path.Combine(Path.GetTempPath(), "midaTix.Probe.stub");
            // Each row holds the root in hex without 0x, the key, the value name, the type code
            // and the data as undashed hex. The key is upper-cased here but not in Key, so lookups
            // are expected to ignore case.
            File.WriteAllLines(file, new[]
            {
                "reg\t80000001\tSOFTWARE\\midaTix\tName\t1\t" + BitConverter.ToString(Text).Replace("-", ""),
                "reg\t80000001\tSOFTWARE\\midaTix\tCount\t4\t2A000000",
                "reg\t80000001\tSOFTWARE\\midaTix\tEmpty\t3\t",
            });
            Environment.SetEnvironmentVariable("WIN32_STUB_DATA", file);
        }

        [Fact]
        public void GetValueType_GivesTheStoredTypeCode()
        {
            Assert.Equal(1u, Probe.GetValueType(HKEY_CURRENT_USER, Key, "Name"));
            Assert.Equal(4u, Probe.GetValueType(HKEY_CURRENT_USER, Key, "Count"));
        }

        [Fact]
        public void GetValueData_GivesTheStoredBytes()
        {
            Assert.Equal(Text, Probe.GetValueData(HKEY_CURRENT_USER, Key, "Name"));
            // The row's 2A000000 is read byte by byte, so 0x2A gives 42, followed by three zeros.
            Assert.Equal(new byte[] { 42, 0, 0, 0 }, Probe.GetValueData(HKEY_CURRENT_USER, Key, "Count"));
            Assert.Empty(Probe.GetValueData(HKEY_CURRENT_USER, Key, "Empty"));
        }

        [Theory]
        [InlineData(Key, "Missing")]
        [InlineData(@"Software\Missing", "Name")]
        public void MissingValueOrKey_ThrowsFileNotFound(string key, string value)
        {
            // Both cases, an absent value in an existing key and an absent key, must surface
            // native code 2.
            Assert.Equal(2, Assert.Throws<Win32Exception>(() => Probe.GetValueType(HKEY_CURRENT_USER, key, value)).NativeErrorCode);
            Assert.Equal(2, Assert.Throws<Win32Exception>(() => Probe.GetValueData(HKEY_CURRENT_USER, key, value)).NativeErrorCode);
        }
    }
}
