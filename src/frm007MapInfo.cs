/*
 * Registers a custom Cocoa view class for use in a nib; both constructors, one wrapping an
 * existing native handle and one unarchiving from a coder, end in an empty Initialize hook.
 */
using AppKit;
using Foundation;
using System;

namespace mapUpdate
{
    [Register("frm007MapInfo")]
    public class frm007MapInfo : NSView
    {
        #region コンストラクタ
        /// <summary>
        /// 作成
        /// </summary>
        #region public frm007MapInfo(IntPtr handle) : base(handle)
        public frm007MapInfo(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        #endregion

        /// <summary>
        /// 準備
        /// </summary>
        #region public frm007MapInfo(NSCoder coder) : base(coder)
        [Export("initWithCoder:")]
        public frm007MapInfo(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        #endregion

        private void Initialize()
        {
        }
        #endregion

    }
}
