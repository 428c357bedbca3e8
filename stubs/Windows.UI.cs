// Stand-in for the Windows Runtime's UI framework (Windows.UI.Xaml.Controls.TextBox and ScrollViewer,
// Windows.UI.Core.CoreDispatcher), which does not run here: a plain TextBox holding its text, whose dispatcher runs
// each handler in turn on the calling thread, as the UI thread would, queueing the handlers a handler dispatches.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1
    }

    public delegate void DispatchedHandler();

    public class CoreDispatcher
    {
        private readonly Queue<DispatchedHandler> m_Queue = new Queue<DispatchedHandler>();
        private bool m_Running;

        public Task RunAsync(CoreDispatcherPriority _priority, DispatchedHandler _agileCallback)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(_agileCallback);
                if (m_Running)
                    return Task.CompletedTask;
                m_Running = true;
            }
            while (true)
            {
                DispatchedHandler next;
                lock (m_Queue)
                {
                    if (m_Queue.Count == 0)
                    {
                        m_Running = false;
                        return Task.CompletedTask;
                    }
                    next = m_Queue.Dequeue();
                }
                next();
            }
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum ScrollBarVisibility
    {
        Disabled,
        Auto,
        Hidden,
        Visible
    }

    public class TextBox
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();

        public string Text { get; set; } = string.Empty;

        public bool AcceptsReturn { get; set; }

        public int SelectionStart { get; set; }
    }

    public static class ScrollViewer
    {
        public static void SetVerticalScrollBarVisibility(TextBox _element, ScrollBarVisibility _visibility)
        {
        }

        public static void SetHorizontalScrollBarVisibility(TextBox _element, ScrollBarVisibility _visibility)
        {
        }
    }
}
