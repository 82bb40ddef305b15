/*
 * Base window that runs a BackgroundJob while it is shown. The job starts when the content
 * renders, closing while it runs cancels the job and keeps the window open, and the job's error
 * state is copied out on close. Subclasses must assign _BGJob before display. In silent mode the
 * window stays hidden and the UI dispatcher is pumped until the job finishes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    public class ProgressWindow : Window, IDisposable
    {
        private bool _Disposed = false;
        protected Common.BackgroundJob _BGJob;


        public String LastError { get; protected set; }
        public Common.BackgroundJob.ErrorEnum ErrorCode { get; protected set; }
        public bool Cancelled { get; protected set; }

        ~ProgressWindow() { Dispose(false); }
        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The job is disposed only on an explicit Dispose; the finalizer path only sets the flag,
        /// and repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources...
                    if (_BGJob != null)
                        _BGJob.Dispose();
                }
                _Disposed = true;
            }
        }

        public void Window_ContentRendered(Object sender, EventArgs e)
        {
            _BGJob.Start(null, true);
        }
        protected virtual void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_BGJob.IsBusy)
            {
                Cancelled = true;
                _BGJob.Cancel();
                e.Cancel = true;
            }

            // Copied on every closing attempt, including the ones that are cancelled.
            LastError = _BGJob.LastError;
            ErrorCode = _BGJob.ErrorCode;
        }

        public new void ShowDialog()    //shadow the base function to support Silent Mode
        {
            if (Common.PopupMsg.IsSilent)
            {
                Visibility = System.Windows.Visibility.Hidden;
                _BGJob.Start(null, true);
                while (_BGJob.IsBusy)
                {
                    System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
                    // Each pass queues a Background-priority callback that ends the frame, so
                    // PushFrame processes pending higher-priority dispatcher work and then returns
                    // to recheck IsBusy.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((f) => { ((System.Windows.Threading.DispatcherFrame)f).Continue = false; return null; }), frame);
                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                }
            }
            else
            {
                base.ShowDialog();
            }
        }
    }   // end class
}   // end namespace
