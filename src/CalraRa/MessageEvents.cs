/*
 * Turns chosen window messages into a .NET event. The first use starts a background thread that
 * creates a hidden form and runs its message loop, and WatchMessage adds message numbers to that
 * form's set. When the form's WndProc sees a watched message, it posts MessageReceived to the
 * synchronization context captured at start-up, so handlers run there and not on the loop thread.
 * A message that arrives while no handler is subscribed raises nothing.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
namespace CalraRa
{
  partial class Program
  {
    private static class MessageEvents
    {
      private static object _lock = new object();

      public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

      public static void WatchMessage(int message)
      {
        EnsureInitialized();
        _window.RegisterEventForMessage(message);
      }

      private static MessageWindow _window;
      private static IntPtr _windowHandle;
      private static SynchronizationContext _context;

      public static IntPtr WindowHandle
      {
        get
        {
          EnsureInitialized();
          return _windowHandle;
        }
      }

      /// <summary>
      /// The body runs once, under _lock; later calls find _window set and return. WaitOne holds
      /// the first caller until the loop thread has stored _window and _windowHandle, so no caller
      /// reads them unset.
      /// </summary>
      private static void EnsureInitialized()
      {
        lock (_lock)
        {
          if (_window == null)
          {
            // Captured on the first caller's thread; if that thread has no context,
            // AsyncOperationManager supplies a default one.
            _context = AsyncOperationManager.SynchronizationContext;
            using (ManualResetEvent mre = new ManualResetEvent(false))
            {
              Thread thread = new Thread(delegate ()
                  {
                  // Reading Handle creates the window on this thread, which ties its messages to
                  // the Application.Run loop started below.
                  _window = new MessageWindow();
                  _windowHandle = _window.Handle;
                  mre.Set();
                  Application.Run();
                  });
              thread.Name = "MessageEvents message loop";
              thread.IsBackground = true;
              thread.Start();
              mre.WaitOne();
            }
          }
        }
      }

      private class MessageWindow : Form
      {
        private ReaderWriterLock _lock = new ReaderWriterLock();
        private Dictionary<int, bool> _messageSet = new Dictionary<int, bool>();

        public void RegisterEventForMessage(int messageID)
        {
          this._lock.AcquireWriterLock(Timeout.Infinite);
          this._messageSet[messageID] = true;
          this._lock.ReleaseWriterLock();
        }

        /// <summary>
        /// The set is read under a reader lock because WatchMessage writes it from other threads.
        /// The Message struct is boxed as the post state, so the handler gets a copy. base.WndProc
        /// runs for every message, watched or not.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
          bool invokeEvent;
          this._lock.AcquireReaderLock(Timeout.Infinite);
          invokeEvent = this._messageSet.ContainsKey(m.Msg);
          this._lock.ReleaseReaderLock();

          if (invokeEvent)
          {
            MessageEvents._context.Post(delegate(object state)
                {
                Message message = (Message)state;
                var handler = MessageEvents.MessageReceived;
                if (handler != null)
                {
                handler(null, new MessageReceivedEventArgs(message));
                }
                }, m);
          }
          base.WndProc(ref m);
        }
      }
    }

    private class MessageReceivedEventArgs : EventArgs
    {
      private readonly Message _message;

      public MessageReceivedEventArgs(Message message)
      {
        _message = message;
      }

      public Message Message
      {
        get { return _message; }
      }
    }
  }
}
