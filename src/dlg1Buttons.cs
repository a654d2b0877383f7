using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
    /// <summary>
    /// ボタン１つのダイアログNSWindow
    /// </summary>
    [Register("dlg1Buttons")]
    public class dlg1Buttons : NSWindow
    {
        /// <summary>
        /// 生成処理
        /// </summary>
        /// <param name="handle">ハンドル</param>
        #region Constructors

        // Called when created from unmanaged code
        public dlg1Buttons(IntPtr handle) : base(handle)
        {
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public dlg1Buttons(NSCoder coder) : base(coder)
        {
        }
        #endregion

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
