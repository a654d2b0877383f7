/*
 * An AppKit view subclass registered with the Objective-C runtime, whose two constructors both run
 * the same setup method.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
    [Register("frm010MapUpdate")]
    public class frm010MapUpdate : NSView
    {
        public frm010MapUpdate(IntPtr handle) 
            : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// The export binds this constructor to initWithCoder:, which runs when the view is loaded
        /// from an interface file.
        /// </summary>
        [Export("initWithCoder:")]
        public frm010MapUpdate(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
    }
}
