/* Stand-in for the native licence library Xdbmgr, which cannot be had here. It exports
 * CheckLicense as Xdbmgr.cs imports it (UTF-16 strings, cdecl) and always refuses: it grants
 * no licence and returns -1. */
int CheckLicense(const unsigned short *prodCode, const unsigned short *prodName, int show)
{
    (void)prodCode;
    (void)prodName;
    (void)show;
    return -1;
}
