using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
    [Register("dlg2Buttons")]
    public class dlg2Buttons : NSWindow
    {
        #region Constructors

        // Called when created from unmanaged code
        public dlg2Buttons(IntPtr handle) : base(handle)
        {
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public dlg2Buttons(NSCoder coder) : base(coder)
        {
        }
        #endregion
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
