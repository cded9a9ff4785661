/*
 * Flag values for registry key access masks. Members combine with bitwise OR; WOW64Res is the
 * union of the two WOW64 flags, and Read equals Execute.
 */
namespace InstallUpgradeHelper
{
    public enum RegSAM
    {
        QueryValue = 0x00000001,
        SetValue = 0x00000002,
        CreateSubKey = 0x00000004,
        EnumerateSubKeys = 0x00000008,
        Notify = 0x00000010,
        CreateLink = 0x00000020,
        WOW6432Key = 0x00000200,
        WOW6464Key = 0x00000100,
        WOW64Res = 0x00000300,
        Read = 0x00020019,
        Write = 0x00020006,
        Execute = 0x00020019,
        AllAccess = 0x000f003f
    }
}
