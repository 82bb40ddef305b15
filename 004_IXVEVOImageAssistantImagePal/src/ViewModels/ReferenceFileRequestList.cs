/*
 * Groups several reference file requests so their reference XML can be fetched together. In local
 * mode each request reads its own files one by one; otherwise a single download dialog gets all
 * their keys. Keys are collected in list order, so result index i belongs to request i. One
 * overload returns every document at once in a dictionary keyed by request object; the other
 * passes each document to a caller's handler and disposes that request right afterwards. Disposing
 * the list disposes every request.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Xml;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Class that encapsulates a list of reference file requests.
    /// </summary>
    public class ReferenceFileRequestList : List<ReferenceFileRequest>, IDisposable
    {
        /// <summary>
        /// isFirst and isLast mark the first and last request handled; with three requests, only
        /// index 0 is first and only index 2 is last.
        /// </summary>
        public delegate void DownloadCompletedHandler(ReferenceFileRequest r, XmlDocument doc, bool isFirst, bool isLast);
        /// <summary>
        /// Stored so OnDownloadCompletedXmls, which the dialog calls, can reach the caller's
        /// handler.
        /// </summary>
        private DownloadCompletedHandler _downloadCompletedHandler;
        private bool _Disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    // Requests already disposed by the callback path ignore this second call
                    // through their own _Disposed flag.
                    ForEach(r => r.Dispose());
                }
                _Disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        public Dictionary<ReferenceFileRequest, XmlDocument> GetReferenceFiles(WorkFlowType workflow)
        {
            var webRequestParameter = new WebRequestParam(workflow);
            string statusMsg = Strings.RETRIEVING_IMAGE_CONFIG_HP;
            Dictionary<ReferenceFileRequest, XmlDocument> docs = new Dictionary<ReferenceFileRequest, XmlDocument>();
            using (new WaitCursor())
            {
                if (Settings.Default.UseLocalRef)
                {
                    // Local mode always returns a dictionary, with one entry per request.
                    ForEach(r => { docs[r] = r.GetReferenceFile(workflow); });
                    return docs;
                }
                else
                {
                    List<TRKey> trKeys = new List<TRKey>();
                    ForEach(r => { trKeys.Add(r.ReferenceKey); });

                    // An empty list or a cancelled download ends with null instead of a
                    // dictionary.
                    if (trKeys.Count > 0)
                    {
                        using (HPRefDownloadProgressWnd dlg = new HPRefDownloadProgressWnd(statusMsg,
                            trKeys.ToArray(), webRequestParameter, null))
                        {
                            dlg.Owner = Application.Current.MainWindow;
                            dlg.ShowDialog();
                            if (!dlg.Cancelled)
                            {
                                var sbRefList = dlg.XMLOutList;
                                var sbCDSList = dlg.XMLOutCDSList;
                                for (int i = 0; i < Count; i++)
                                {
                                    var r = this[i];
                                    // Init copes with result arrays shorter than the list, leaving
                                    // those requests without reference XML.
                                    docs[r] = r.Init(i, sbRefList, sbCDSList);
                                }
                                return docs;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public void GetReferenceFiles(WorkFlowType workflow, DownloadCompletedHandler downloadCompletedHandler)
        {
            var webRequestParameter = new WebRequestParam(workflow);
            string statusMsg = Strings.RETRIEVING_IMAGE_CONFIG_HP;
            _downloadCompletedHandler = downloadCompletedHandler;
            if (Settings.Default.UseLocalRef)
            {
                using (new WaitCursor())
                {
                    for (int i = 0; i < Count; i++)
                    {
                        // Each request is disposed as soon as its handler returns, so the handler
                        // must finish with the request's readers before returning.
                        using (var r = this[i])
                        {
                            // We are calling on the same thread because we dont process XML in separate threads.
                            downloadCompletedHandler(r, r.GetReferenceFile(workflow), i == 0, i + 1 >= Count);
                        }
                    }
                }
            }
            else
            {
                List<TRKey> trKeys = new List<TRKey>();
                ForEach(r => { trKeys.Add(r.ReferenceKey); });

                if (trKeys.Count > 0)
                {
                    // Nothing is returned here; the dialog is given OnDownloadCompletedXmls as its
                    // callback, which receives each item's XML and its index.
                    using (HPRefDownloadProgressWnd dlg = new HPRefDownloadProgressWnd(statusMsg,
                        trKeys.ToArray(), webRequestParameter, OnDownloadCompletedXmls))
                    {
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                    }
                }
            }
        }

        private void OnDownloadCompletedXmls(ref StringBuilder xmlOut, ref StringBuilder xmlOutCDS, int index, bool isLast)
        {
            // The index selects the request in list order, matching the key order given to the
            // dialog; the request is disposed after the handler, and isLast comes from the dialog
            // rather than from Count.
            using (var r = this[index])
            {
                // We are calling on the same thread because we dont process XML in separate threads.
                _downloadCompletedHandler?.Invoke(r, r.Init(ref xmlOut, ref xmlOutCDS), index == 0, isLast);
            }
        }
    }
}
