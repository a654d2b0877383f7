/*
 * A registered Cocoa view controller whose only code is a handle constructor passing the native
 * pointer to its base and an empty outlet-release method; it holds no state.
 */
using System;

using AppKit;
using Foundation;
using CoreAnimation;

namespace mapUpdate
{
    [Register("ViewController")]
    public class ViewController : AppKit.NSViewController
    {

        #region コンストラクタ
        /// <summary>
        /// 作成
        /// </summary>
        #region public ViewController(IntPtr handle) : base(handle)
        public ViewController(IntPtr handle) : base (handle)
        {

        }
        #endregion

        #endregion
        #region 自動メソッド

        void ReleaseDesignerOutlets()
        {
        }

        #endregion
    }
}
