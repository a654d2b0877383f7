/*
 * Window class bound to the Objective-C name dlgResumptionConf so nib-loaded instances map to it;
 * its constructors and AwakeFromNib only defer to NSWindow.
 */
using System;
using Foundation;
using AppKit;
using ObjCRuntime;
using CoreGraphics;
using System.Security.Cryptography;

namespace mapUpdate
{
	[Register("dlgResumptionConf")]
	public class dlgResumptionConf : NSWindow
	{
		public dlgResumptionConf(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public dlgResumptionConf(NSCoder coder) : base(coder)
		{
		}

		#region -= constructors =-

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
		#endregion
	}
}
