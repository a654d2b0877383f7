/*
 * Declares native entry points in the libRdCIDinfo library as static methods that each return a
 * 32-bit integer.
 */
using System;
using System.Runtime.InteropServices;

namespace mapUpdate
{
    /// <summary>
    /// SDカード枚数取得,CID取得モジュールラップクラス
    /// </summary>
    public class  libRdCIDinfo
    {
        [DllImport("libRdCIDinfo")]
        public static extern Int32 scan_ATPCards(byte[] ATPCardsPath);
        /// <summary>
        /// Arrays are passed as pointers to their elements, so the caller allocates cid, retryCnt
        /// and cotroller before the call.
        /// </summary>
        [DllImport("libRdCIDinfo")]
        public static extern Int32 ATPSDCid(Int32 disknum, byte[] cid, uint[] retryCnt, byte[] cotroller);
        [DllImport("libRdCIDinfo")]
        public static extern Int32 mountATPCid(Int32 disknum, byte[] cid, uint[] retryCnt, byte[] cotroller);
    }
}
