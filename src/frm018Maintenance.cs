/*
 * Registers an NSWindow subclass with the Objective-C runtime; its constructors and AwakeFromNib
 * only defer to the base class.
 */
using System;

using AppKit;
using Foundation;

namespace mapUpdate
{
	[Register("frm018Maintenance")]
	public class frm018Maintenance : NSWindow
	{
		public frm018Maintenance(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public frm018Maintenance(NSCoder coder) : base(coder)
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
