// 代替macOS: メインスレッドのキュー(ランループ)、NSObject と属性。
// 画面はコンソール: アイドル時に表示中のウィンドウを出力し、標準入力の1行を1コマンドとして実行する。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector) { }
    }

    public class NSCoder { }

    public class NSObject : IDisposable
    {
        public NSObject() { }
        public NSObject(IntPtr handle) { }
        public NSObject(NSCoder coder) { }

        public virtual void AwakeFromNib() { }

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public void Dispose() { }

        /// <summary>セレクタ名で [Export]/[Action] のメソッドを呼ぶ</summary>
        internal static bool Invoke(object target, string selector, object arg)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.GetCustomAttributes<ExportAttribute>().Any(a => a.Selector == selector))
                    {
                        m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>メインスレッドのランループ</summary>
    internal static class MainLoop
    {
        class Item { public long Id; public Action Action; public bool DefaultMode; }

        static readonly BlockingCollection<Item> queue = new BlockingCollection<Item>();
        static readonly Queue<Item> deferred = new Queue<Item>();
        static readonly object sync = new object();
        static long lastId, takenId, idleMark = -1;
        static bool idle;
        internal static int ModalDepth;

        /// <summary>メインスレッドへ投入(DefaultMode: モーダル中は配送しない、NSURLConnection と同じ)</summary>
        internal static long Post(Action action, bool defaultMode = false)
        {
            long id = Interlocked.Increment(ref lastId);
            queue.Add(new Item { Id = id, Action = action, DefaultMode = defaultMode });
            return id;
        }

        internal static void Run(Func<bool> stop)
        {
            while (!stop())
            {
                Item item;
                if (ModalDepth == 0 && deferred.Count > 0)
                {
                    item = deferred.Dequeue();
                }
                else if (!queue.TryTake(out item))
                {
                    AppKit.Screen.Show(false);
                    lock (sync) { idle = true; idleMark = takenId; Monitor.PulseAll(sync); }
                    item = queue.Take();
                    lock (sync) { idle = false; }
                }
                takenId = Math.Max(takenId, item.Id);
                if (item.DefaultMode && ModalDepth > 0)
                {
                    deferred.Enqueue(item);
                    continue;
                }
                try
                {
                    item.Action();
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
            }
        }

        /// <summary>投入した処理が終わり、メインスレッドがアイドルになるまで待つ</summary>
        internal static void WaitIdle(long id)
        {
            lock (sync)
            {
                while (!(idle && idleMark >= id)) Monitor.Wait(sync);
            }
        }
    }
}
