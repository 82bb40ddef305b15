using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Views;

namespace IXVEVO.ImageAssistant.ImagePal.Common {
    // Background Worker with progress window
    public abstract class BackgroundJob : IDisposable {
        protected bool _Disposed;

        private BackgroundWorker _BackgroundWorker;
        protected ProgressWindow _ProgressWindow;
        protected ProgressBar _ProgressBar;
        protected TextBlock _TextBlockDescription;
        protected DoWorkEventArgs WorkEventArgs;
        protected AutoResetEvent DoneEvent;

        // Intentionally have a class scope instead of method scrope so other method can return an error code into this varialbe
        public string LastError { get; protected set; }
        public enum ErrorEnum {
            ERROR_NO_ERROR = 0,
            ERROR_UNKNOWN = 1,
            ERROR_FILE_NOT_FOUND = 2,
        }
        public ErrorEnum ErrorCode { get; protected set; }

        /// <summary>
        /// progWnd may be null; completion closes the window only when one was given.
        /// </summary>
        public BackgroundJob(ProgressWindow progWnd) {
            LastError = string.Empty;
            ErrorCode = ErrorEnum.ERROR_NO_ERROR;
            _ProgressWindow = progWnd;
        }

        /// <summary>
        /// The finalizer passes false, which skips disposing the worker and only marks this object
        /// disposed.
        /// </summary>
        ~BackgroundJob() {  // Finalizer.  called when GC runs.
            Dispose(false);
        }

        /// <summary>
        /// Dispose this object.  Force calling the Dispose(bool disposing) below to do the real work.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Dispose(true) has already released the worker, so the finalizer has nothing left to
            // do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose this object.  Derived classes will call this with true so all the members will be diposed.  Finalizer will call this with false so only unmanaged references can be diposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing) {
            // The flag makes repeated Dispose calls harmless.
            if (!_Disposed) {
                if ((disposing) && (_BackgroundWorker != null)) {
                    _BackgroundWorker.Dispose();
                }
                _Disposed = true;
            }
        }

        abstract protected void DoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Start the background worker.
        /// </summary>
        /// <param name="doneEvent"></param>
        public void Start(AutoResetEvent doneEvent = null, bool runAsync=true) {
            DoneEvent = doneEvent;
            // A new worker is created on every Start. IsBusy reads true from here until
            // RunWorkerCompleted clears it.
            _BackgroundWorker = new BackgroundWorker();
            _BackgroundWorker.WorkerReportsProgress = true;
            _BackgroundWorker.WorkerSupportsCancellation = true;

            _BackgroundWorker.DoWork += new DoWorkEventHandler(DoWork);
            _BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            _BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);

            if (runAsync) {
                _BackgroundWorker.RunWorkerAsync();
            } else {
                // The synchronous path runs DoWork on the calling thread, then calls completion
                // directly with the result and Cancel flag. Error is always null, so exceptions
                // from DoWork propagate to the caller.
                DoWorkEventArgs args = new DoWorkEventArgs(null);
                DoWork(this, args);
                RunWorkerCompleted(this, new RunWorkerCompletedEventArgs(args.Result, null, args.Cancel));
            }
        }

        /// <summary>
        /// Call this from other thread to request to terminate the work being done.  Derive class should terminate the work being done upon request, in time.
        /// </summary>
        public void Cancel() {
            if (_BackgroundWorker != null) {
                _BackgroundWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Static, so the throttle state is shared by every job in the process, not kept per
        /// instance.
        /// </summary>
        static DateTime CurrentComponentLastUpdated = DateTime.Now;
        private static object ReportProgressSync = new object(); // be threadsafe
        protected void ReportProgress(int percent, object state, string component) {      // throttle updates from the back ground thread to avoid flooding
            lock (ReportProgressSync) {
                bool wantUpdate = true; // default to update
                // Updates from the current component always pass. Another component takes over
                // only once 2 s have passed since the last switch: A takes over at t=0, B is
                // dropped at t=1.5, B takes over at t=2.1.
                if (CurrentComponent != component) {

                    if ((DateTime.Now - CurrentComponentLastUpdated).TotalSeconds >= 2) {
                        //a new component may take over once 2 seconds have passed since the last switch
                        CurrentComponent = component;
                        CurrentComponentLastUpdated = DateTime.Now;
                    } else {
                        wantUpdate = false; // else we are not, so reject this update
                    }
                }
                if (wantUpdate) {
                    ReportProgress(percent, state);
                }
            }
        }

        private static string CurrentComponent;
        protected void ReportProgress(int percent, object state) {
            // Shares the lock with the throttle. Monitor locks are reentrant, so the call made
            // while the throttle holds the lock doesn't deadlock.
            lock (ReportProgressSync) { // since we are sporning our own background thread this method may be called from different thread.
                if (_BackgroundWorker != null) {
                    // Report Progress is not synchronous.  It will allow forground thread to read whenever it processes Windows message.
                    try {
                        // Failures here are logged and never thrown into the work being done.
                        _BackgroundWorker.ReportProgress(percent, state);
                    } catch (Exception e) {
                        Logger.Default.WriteLine($"ReportProgress exception at {percent}% : {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Controls are set here directly, so this must be reached on the UI thread.
        /// </summary>
        protected virtual void ProgressChanged(object sender, ProgressChangedEventArgs e) {
            if (_ProgressBar != null) {
                _ProgressBar.Value = e.ProgressPercentage;
            }
            if ((_TextBlockDescription != null) && (e.UserState != null)) {
                _TextBlockDescription.Text = e.UserState.ToString();
            }
        }

        virtual protected void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            _BackgroundWorker.Dispose();
            // Once null, IsBusy and CancellationPending read false, and Cancel and ReportProgress
            // do nothing.
            _BackgroundWorker = null;   // Indicate that we are done, in case caller want to check BusyStatus
            if (_ProgressWindow != null) {
                _ProgressWindow.Close();
            }
            // Set last, so a thread waiting on the event sees the worker cleared and the window
            // closed.
            if (DoneEvent != null) {
                DoneEvent.Set();
            }
        }

        public bool IsBusy {
            get {
                return (_BackgroundWorker != null);
            }
        }

        public bool CancellationPending {
            get {
                if (_BackgroundWorker == null) {
                    return false;
                } else {
                    return _BackgroundWorker.CancellationPending;
                }
            }
        }
    }
}
