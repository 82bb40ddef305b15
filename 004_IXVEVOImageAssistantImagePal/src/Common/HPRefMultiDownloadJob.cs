/*
 * Runs the single-reference download once for each TR key, in order. It reuses the base DoWork by
 * swapping ReferenceKey and widening ProgressMax on each round. Without a handler, results are
 * gathered into lists. With a handler, each result is passed to it from ProgressChanged while the
 * worker blocks on an AutoResetEvent until the handler has returned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    internal class HPRefMultiDownloadJob : HPRefDownloadJob
    {
        #region ** Members and Properties
        private TR.TRKey[] ReferenceKeys;

        List<StringBuilder> OutXMLs = new List<StringBuilder>();

        List<StringBuilder> OutXMLCDSs = new List<StringBuilder>();

        /// <summary>
        /// The builders are passed by ref, so a handler can replace or clear OutXML and OutXMLCDS
        /// before the next key's download.
        /// </summary>
        internal delegate void DownloadCompletedHandler(ref StringBuilder xmlOut, ref StringBuilder xmlOutCDS, int index, bool isLast);

        private readonly DownloadCompletedHandler _downloadCompletedHandler;

        private AutoResetEvent DownloadCompletedEvent = new AutoResetEvent(false);

        private int _currentIndex;

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public HPRefMultiDownloadJob(Views.ProgressWindow progWnd, TR.TRKey[] trKeys, WebRequestParam requestParam, DownloadCompletedHandler downloadCompletedHandler = null)
            : base(progWnd, trKeys[0], requestParam)
        {
            // trKeys needs at least one element, because the base constructor reads trKeys[0].
            ReferenceKeys = trKeys;
            _downloadCompletedHandler = downloadCompletedHandler;
        }

        protected override void OnDownloadCompleted(int percent)
        {
            // Completion is reported only for the final key, so earlier rounds do not push the bar
            // to a finished state.
            if (_currentIndex + 1 < ReferenceKeys.Length)
                return;

            base.OnDownloadCompleted(percent);
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            if (ReferenceKeys.Length <= 0)
                return;

            // divide the progress bar into several sections for multiple downloads. 
            int progressMaxPerJob = (int.MaxValue) / ReferenceKeys.Length;

            _currentIndex = 0;
            while (_currentIndex < ReferenceKeys.Length)
            {
                ReferenceKey = ReferenceKeys[_currentIndex];

                ProgressMax += progressMaxPerJob;

                base.DoWork(sender, e);

                if (CancellationPending)
                {
                    // The message is logged only when the base DoWork has not already flagged the
                    // cancel.
                    if (!e.Cancel)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                    }
                    e.Cancel = true;
                    return;
                }

                if (_downloadCompletedHandler != null)
                {
                    // The job itself is sent as UserState; ProgressChanged uses that to tell this
                    // signal apart from ordinary progress.
                    ReportProgress(0, this); // raise ProgressChanged event on main thread and pass job info
                    // The worker blocks here until ProgressChanged has run the handler and set the
                    // event.
                    DownloadCompletedEvent.WaitOne();
                }
                else
                {
                    // Without a handler, the builders are stored by reference in download order,
                    // matching the key order.
                    OutXMLs.Add(XMLOut);
                    OutXMLCDSs.Add(XMLOutCDS);
                }

                _currentIndex++;
            }
        }

        protected override void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is HPRefMultiDownloadJob dlJob)
            {
                // isLast is true only for the final index, for example index 3 of 4 keys.
                _downloadCompletedHandler(ref OutXML, ref OutXMLCDS, _currentIndex, _currentIndex + 1 >= ReferenceKeys.Length);
                DownloadCompletedEvent.Set();
            }
            else
            {
                base.ProgressChanged(sender, e);
            }
        }

        /// <summary>
        /// ref xml stringbuilder
        /// </summary>
        public StringBuilder[] XMLOutList => OutXMLs.ToArray();

        /// <summary>
        /// ref xml stringbuilder
        /// </summary>
        public StringBuilder[] XMLOutCDSList => OutXMLCDSs.ToArray();
    }
}
