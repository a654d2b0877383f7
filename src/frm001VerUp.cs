using System;
using AppKit;
using Foundation;

namespace mapUpdate
{
    /// <summary>
    /// 機能概要
    /// 情報表示画面
    /// 
    /// 備考
    /// ・最新版が存在する場合などに使用する。
    /// </summary>
    [Register("frm001VerUp")]
    public class frm001VerUp : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public frm001VerUp(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public frm001VerUp(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }
        #endregion
    }
}
