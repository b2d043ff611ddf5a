// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;
using System.Threading;

namespace GenLib.Utils
{
    /// <summary>
    /// Raises events on the main (UI) thread. Without a <see cref="MainThreadContext"/>
    /// (tests, background use) the handler is called directly.
    /// </summary>
    public static class ThreadMarshaller
    {
        private static SynchronizationContext s_context;
        private static int s_mainThreadId = -1;

        /// <summary>The UI thread's context; the program sets it at start, on that thread.</summary>
        public static SynchronizationContext MainThreadContext
        {
            get { return s_context; }
            set
            {
                s_context = value;
                s_mainThreadId = value == null ? -1 : Thread.CurrentThread.ManagedThreadId;
            }
        }

        public static void InvokeOnMainThread(this EventHandler handler, object sender, EventArgs e)
        {
            if (handler == null)
                return;

            Run(() => handler(sender, e));
        }

        public static void InvokeOnMainThread<T>(this EventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
                return;

            Run(() => handler(sender, e));
        }

        private static void Run(Action call)
        {
            var context = s_context;
            if (context == null || IsOnMainThread(context))
                call();
            else
                context.Post(_ => call(), null);
        }

        private static bool IsOnMainThread(SynchronizationContext context)
        {
            return SynchronizationContext.Current == context
                || Thread.CurrentThread.ManagedThreadId == s_mainThreadId;
        }
    }
}
