/*
 * Exposes two functions from the native libNavCX library to managed code; each returns an int.
 */
using System.Runtime.InteropServices;

namespace mapUpdate
{
	public class libNavCX
	{
        [DllImport("libNavCX")]
        public static extern int fs_nav_SDCpyGrdInitChk(byte[] code);

        [DllImport("libNavCX")]
        public static extern int fs_nav_SDCpyGrdMak(byte[] cid, string map_ver, byte[] code);
    }

}
