// Stands in for the core NetOffice library: the proxy base class with its live-object count
// (Factory.ProxyCount), child disposal and OnDispose event, and the late-bound Invoker.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace NetOffice
{
    public delegate void OnDisposeEventHandler(OnDisposeEventArgs eventArgs);

    public class OnDisposeEventArgs : EventArgs
    {
        public OnDisposeEventArgs(COMObject sender) => Sender = sender;

        public COMObject Sender { get; private set; }
        public bool Cancel { get; set; }
    }

    public static class Factory
    {
        private static int count;

        /// <summary>Stand-in objects made and not yet disposed.</summary>
        public static int ProxyCount => count;

        internal static void Add(int n) => Interlocked.Add(ref count, n);
    }

    public static class Invoker
    {
        public static object SingleMethodReturn(object comObject, string name, object[] paramsArray)
        {
            try
            {
                return comObject.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                    null, comObject, paramsArray);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    /// <summary>
    /// Base of every object the stand-in hands out. Each one counts in Factory.ProxyCount until it
    /// is disposed, and is a child of the object it was reached from. A disposed object keeps
    /// working on the same in-memory data; it is only no longer counted or handed out again.
    /// </summary>
    public abstract class COMObject : IDisposable
    {
        private readonly List<COMObject> children = new List<COMObject>();
        private readonly COMObject parent;
        internal readonly object Data;

        protected COMObject(COMObject parent, object data)
        {
            this.parent = parent;
            Data = data;
            if (parent != null)
                parent.children.Add(this);
            Factory.Add(1);
        }

        public event OnDisposeEventHandler OnDispose;

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            OnDisposeEventHandler handler = OnDispose;
            if (handler != null)
            {
                OnDisposeEventArgs args = new OnDisposeEventArgs(this);
                handler(args);
                if (args.Cancel)
                    return;
            }
            DisposeChildInstances();
            IsDisposed = true;
            Factory.Add(-1);
            if (parent != null)
                parent.children.Remove(this);
        }

        public void DisposeChildInstances() => DisposeChildInstances(true);

        public void DisposeChildInstances(bool disposeEventBinding)
        {
            foreach (COMObject child in children.ToArray())
                child.Dispose();
        }

        /// <summary>The live child of type T over the same data, else a new one.</summary>
        internal T Child<T>(object data, Func<T> make) where T : COMObject
        {
            foreach (COMObject child in children)
            {
                if (child is T && !child.IsDisposed && child.Data == data)
                    return (T)child;
            }
            return make();
        }

        /// <summary>Two objects over the same workbook, sheet or chart are equal.</summary>
        public override bool Equals(object obj)
        {
            COMObject other = obj as COMObject;
            return other != null && (ReferenceEquals(other, this) || (Data != null && other.Data == Data && other.GetType() == GetType()));
        }

        public override int GetHashCode() => Data != null ? Data.GetHashCode() : base.GetHashCode();
    }
}
