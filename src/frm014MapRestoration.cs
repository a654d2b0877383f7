using System;

using AppKit;
using Foundation;

namespace mapUpdate
{
	[Register("frm014MapRestoration")]
	public class frm014MapRestoration : NSView
	{
		// Called when created from unmanaged code
		public frm014MapRestoration(IntPtr handle) : base(handle)
		{
			// Both constructors call Initialize, so shared setup runs whichever way the view is
			// created.
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public frm014MapRestoration(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Shared initialization code
		void Initialize()
		{
		}
	}
}
