// 代替macOS: .xib と .storyboard (Interface Builder XML) の読み込み。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    static class Nib
    {
        static string ResourcePath(string name, string ext) => NSBundle.MainBundle.BundlePath + "/Contents/Resources/" + name + ext;

        /// <summary>customClass の型 ([Register] 名かクラス名)</summary>
        static Type FindType(string name)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in asm.GetTypes())
                {
                    var reg = t.GetCustomAttribute<RegisterAttribute>(false);
                    if ((reg != null && reg.Name == name) || (reg == null && t.Name == name && t.IsSubclassOf(typeof(NSObject)))) return t;
                }
            }
            throw new TypeLoadException("customClass " + name);
        }

        static object Create(XElement e, Type fallback)
        {
            string cls = (string)e.Attribute("customClass");
            Type t = cls == null ? fallback : FindType(cls);
            ConstructorInfo ctor = t.GetConstructor(new[] { typeof(IntPtr) });
            return ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t);
        }

        static CGRect Rect(XElement e, string key)
        {
            XElement r = e.Elements("rect").FirstOrDefault(x => (string)x.Attribute("key") == key);
            double d(string a) => r == null ? 0 : double.Parse((string)r.Attribute(a) ?? "0", CultureInfo.InvariantCulture);
            return new CGRect(0, 0, d("width"), d("height"));
        }

        static readonly Dictionary<string, Type> controls = new Dictionary<string, Type>
        {
            { "textField", typeof(NSTextField) }, { "button", typeof(NSButton) },
            { "progressIndicator", typeof(NSProgressIndicator) }, { "customView", typeof(NSView) }, { "view", typeof(NSView) },
        };

        /// <summary>ビューとサブビュー (コントロールのタイトルとアクション)</summary>
        static NSView View(XElement e, Dictionary<string, object> ids, List<NSObject> created, List<(NSButton, XElement)> actions)
        {
            var v = (NSView)Create(e, controls[e.Name.LocalName]);
            ids[(string)e.Attribute("id")] = v;
            created.Add(v);
            v.Frame = Rect(e, "frame");
            v.Hidden = (string)e.Attribute("hidden") == "YES";
            string title = (string)e.Elements().FirstOrDefault(c => c.Name.LocalName.EndsWith("Cell"))?.Attribute("title");
            if (v is NSButton b)
            {
                b.Title = title ?? "";
                XElement action = e.Element("connections")?.Element("action");
                if (action != null) actions.Add((b, action));
            }
            else if (v is NSControl c) c.StringValue = title ?? "";
            if (v is NSProgressIndicator p) p.MaxValue = double.Parse((string)e.Attribute("maxValue") ?? "100", CultureInfo.InvariantCulture);
            foreach (XElement s in e.Element("subviews")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                NSView sv = View(s, ids, created, actions);
                sv.Superview = v;
                v.Subviews.Add(sv);
            }
            return v;
        }

        static NSWindow Window(XElement e, Dictionary<string, object> ids, List<NSObject> created, List<(NSButton, XElement)> actions)
        {
            var w = (NSWindow)Create(e, typeof(NSWindow));
            ids[(string)e.Attribute("id")] = w;
            created.Add(w);
            w.Title = (string)e.Attribute("title") ?? "";
            XElement content = e.Elements("view").FirstOrDefault();
            if (content != null) w.ContentView = View(content, ids, created, actions);
            return w;
        }

        /// <summary>xib を読み、File's Owner のアウトレットとアクションをつなぎ、AwakeFromNib / ViewDidLoad を呼ぶ</summary>
        internal static void Load(NSObject owner, string name)
        {
            XElement objects = XDocument.Load(ResourcePath(name, ".xib")).Root.Element("objects");
            var ids = new Dictionary<string, object> { { "-2", owner } };
            var created = new List<NSObject>();
            var actions = new List<(NSButton, XElement)>();
            foreach (XElement e in objects.Elements())
            {
                if (e.Name == "window") NSApplication.SharedApplication.OpenWindows.Add(Window(e, ids, created, actions));
                else if (e.Name == "customView") View(e, ids, created, actions);
            }
            foreach (var (button, action) in actions)
            {
                button.Action = (string)action.Attribute("selector");
                button.Target = (NSObject)ids[(string)action.Attribute("target")];
            }
            XElement ownerElement = objects.Elements("customObject").First(e => (string)e.Attribute("id") == "-2");
            foreach (XElement outlet in ownerElement.Element("connections")?.Elements("outlet") ?? Enumerable.Empty<XElement>())
            {
                object target = ids[(string)outlet.Attribute("destination")];
                string property = (string)outlet.Attribute("property");
                if (owner is NSViewController vc && property == "view")
                {
                    vc.view = (NSView)target;
                    vc.view.Controller = vc;
                }
                else if (owner is NSWindowController wc && property == "window") wc.window = (NSWindow)target;
                else
                {
                    SetOutlet(owner, property, target);
                    if (target is NSView v) v.OutletName = property;
                }
            }
            created.ForEach(o => o.AwakeFromNib());
            owner.AwakeFromNib();
            (owner as NSViewController)?.ViewDidLoad();
        }

        static void SetOutlet(object owner, string property, object value)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (p != null && p.GetCustomAttribute<OutletAttribute>() != null)
                {
                    p.SetValue(owner, value);
                    return;
                }
            }
            throw new MissingMemberException(owner.GetType().Name, property);
        }

        /// <summary>ストーリーボード: アプリのデリゲート、ウィンドウコントローラーのウィンドウと内容のビューコントローラー</summary>
        internal static NSWindow LoadStoryboard(string name, out NSApplicationDelegate appDelegate)
        {
            XElement root = XDocument.Load(ResourcePath(name, ".storyboard")).Root;
            var all = root.Descendants().Where(e => e.Attribute("id") != null).ToDictionary(e => (string)e.Attribute("id"));
            string delegateId = (string)root.Descendants("application").First().Descendants("outlet").First(o => (string)o.Attribute("property") == "delegate").Attribute("destination");
            appDelegate = (NSApplicationDelegate)Create(all[delegateId], typeof(NSApplicationDelegate));

            XElement wc = root.Descendants("windowController").First();
            var ids = new Dictionary<string, object>();
            var created = new List<NSObject>();
            var actions = new List<(NSButton, XElement)>();
            NSWindow window = Window(wc.Element("window"), ids, created, actions);
            string vcId = (string)wc.Descendants("segue").First().Attribute("destination");
            var vc = (NSViewController)Create(all[vcId], typeof(NSViewController));
            vc.view = View(all[vcId].Element("view"), ids, created, actions);
            vc.view.Controller = vc;
            created.ForEach(o => o.AwakeFromNib());
            vc.AwakeFromNib();
            vc.ViewDidLoad();
            window.ContentView = vc.view;
            return window;
        }
    }
}
