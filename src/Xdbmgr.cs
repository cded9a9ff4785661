/*
 * Calls CheckLicense in the native Xdbmgr library using Unicode strings and cdecl.
 * GetLicenseStatus passes an empty product name and show=0, and discards the returned int.
 */
using System.Runtime.InteropServices;

namespace InstallUpgradeHelper
{
    class Xdbmgr
    {
        [DllImport("Xdbmgr", EntryPoint = "CheckLicense", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int CheckLicense([MarshalAs(UnmanagedType.LPWStr)] string pProdCode, [MarshalAs(UnmanagedType.LPWStr)] string pProdName, int show);
   
        public void GetLicenseStatus(string productCode)
        {
            CheckLicense(productCode, "", 0);
        }
    }
}
