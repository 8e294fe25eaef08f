/*
 * Reads a value's type code or raw bytes from the Windows registry through P/Invoke calls into
 * Advapi32. Each public method opens the key under the given hive handle with the KEYREAD access
 * mask, queries the named value, and closes the key in a finally block. The Reg* functions return
 * their error code directly, so any nonzero result is turned into a Win32Exception carrying that
 * code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace midaTix.Registry
{

	public class Probe
	{
        public const int KEYQUERYVALUE = 0x0001,
            KEYREAD = 0x19,
            KEYALLACCESS = 0x3F;


        // Open registry
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(int hKey, string subKey, int ulOptions,
             int samDesired, ref UIntPtr hkResult);

        // Close Registry
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        // Query value
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern Int32 RegQueryValueEx(UIntPtr hKey, string lpValueName, Int32 lpReserved, out UInt32 lpType, IntPtr lpData, ref Int32 lpcbData);

        /// <summary>
        /// Returns the type code Windows reports for the value, without reading its data.
        /// </summary>
        public static uint GetValueType(int hive, string subkey, string valueName)
        {
            UIntPtr hkResult = UIntPtr.Zero;
            int result;

            result = RegOpenKeyEx(hive,
                subkey,
                0,
                KEYREAD,
                ref hkResult);
            // The throw comes before the try, so RegCloseKey is never called on a key that failed
            // to open.
            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            try {
                UInt32 type = 0;
                Int32 cbData = 0;

                // A zero data pointer with cbData of 0 asks only for the type and size; no data is
                // copied.
                result = RegQueryValueEx(
                    hkResult,
                    valueName,
                    0,
                    out type,
                    IntPtr.Zero,
                    ref cbData);

                if (result != 0) {
                    throw new Win32Exception(result);
                }

                return type;
            }
            finally {
                // Runs on both return and exception, releasing the handle opened above.
                RegCloseKey(hkResult);
            }
        }

            
        /// <summary>
        /// Returns the value's raw bytes exactly as stored, whatever the type.
        /// </summary>
        public static byte[] GetValueData(int hive, string subkey, string valueName)
        {

            UIntPtr hkResult = UIntPtr.Zero;
            int result;

            result = RegOpenKeyEx(hive,
                subkey,
                 0,
                 KEYREAD,
                 ref hkResult);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            try 
            {

                UInt32 type = 0;
                Int32 cbData = 0;

                IntPtr pData = IntPtr.Zero;
                byte[] data = null;
 
                // This first call only learns the data size, which is written into cbData.
                result = RegQueryValueEx(
                    hkResult,
                    valueName,
                    0,
                    out type,
                    IntPtr.Zero, 
                    ref cbData);
                if (result != 0) {

                    throw new Win32Exception(result);
                }

                pData = Marshal.AllocHGlobal(cbData);
                // The second call fills the buffer and sets cbData to the byte count actually
                // written, which the copy below uses.
                result = RegQueryValueEx(
                    hkResult,
                    valueName,
                    0,
                    out type,
                    pData, 
                    ref cbData);
                if (result != 0) {
                    // Freed here because the inner try that also frees it has not started yet.
                    Marshal.FreeHGlobal(pData);
                    throw new Win32Exception(result);
                }

                try
                {
                    data = new byte[cbData];
                    Marshal.Copy(pData, data, 0, cbData);
                    return data;
                }
                finally
                {
                    Marshal.FreeHGlobal(pData);
                }
            }	
	        finally 
            {
                RegCloseKey(hkResult);
            }	
        }
    }
}
