/*
 * Declares the iphlpapi GetBestInterface import that Computer uses to find the outbound interface
 * index.
 */
using System.Runtime.InteropServices; // DllImport, CharSet

namespace ZalneVan
{
    public static class Win32ApiCalls
    {
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        public static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);
    }
}
