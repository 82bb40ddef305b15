/*
 * Describes one system and OS combination whose reference configuration is to be fetched, holding
 * its TRKey and readers for the target, reference and advisory XML. GetReferenceFile fills the
 * reference readers from local files or from a modal download dialog. In batch downloads the Init
 * overloads supply them afterwards instead. CreateUpdatesList then turns the reference document
 * into ExtendedUpdateInfo items tagged with this request's product, system and OS list. The object
 * owns its stream readers and releases them in Dispose.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Class that encapsulates the data required to retrieve reference files.
    /// </summary>
    public class ReferenceFileRequest : IDisposable
    {
        /// <summary>
        /// The parameterless constructor sets these to empty strings and an empty OS list rather
        /// than null.
        /// </summary>
        public string ProductId { get; private set; }
        public string ProductName { get; private set; }
        public string SystemId { get; private set; }
        public List<OSInfo> SupportedOSList { get; private set; }
        public TRKey ReferenceKey { get; private set; }

        /// <summary>
        /// Readers owned by this object; set by CreateTargetXml, GetReferenceFile or Init and
        /// released by Dispose.
        /// </summary>
        public StreamReader XmlTarget { get; private set; }
        public StreamReader XmlReference { get; private set; }
        public StreamReader XmlReferenceCDS { get; private set; }

        private bool _Disposed;

        public ReferenceFileRequest()
        {
            ProductId = string.Empty;
            ProductName = string.Empty;
            SystemId = string.Empty;
            SupportedOSList = new List<OSInfo>();
            ReferenceKey = new TRKey();
        }

        public ReferenceFileRequest(string systemID, string systemFamily, string osVersion,
            string osArchitecture, string osDescriptionDisplay, string servicePack, string releaseId, string osBranch, string osBuildId, string displayVersion,
            string productId, string productName,
            List<OSInfo> osList)
        {
            ProductId = productId;
            ProductName = productName;
            SystemId = systemID;
            // Sorts the caller's list in place and keeps that same instance, so later changes to
            // it show up here and in every item built from it.
            osList.Sort(new OSInfoComparer());
            SupportedOSList = osList;
            // The key gathers the system and OS fields used to locate and download the reference
            // files.
            ReferenceKey = new TRKey(systemID, systemFamily, osVersion, osArchitecture,
                osDescriptionDisplay, servicePack, releaseId, osBranch, osBuildId, displayVersion);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing; each reader is disposed once and its property set to
            // null.
            if (!_Disposed)
            {
                if (disposing)
                {
                    if (XmlTarget != null)
                    {
                        XmlTarget.Dispose();
                        XmlTarget = null;
                    }
                    if (XmlReference != null)
                    {
                        XmlReference.Dispose();
                        XmlReference = null;
                    }
                    if (XmlReferenceCDS != null)
                    {
                        XmlReferenceCDS.Dispose();
                        XmlReferenceCDS = null;
                    }
                }
                _Disposed = true;
            }
        }

        /// <summary>
        /// There is no finalizer, so the readers are released only when Dispose is called.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        public void CreateTargetXml(string systemId, string productName,
            string systemFamily,
            string osDescription, string osVersion, string osBuild, string osArchitecture, string osServicePack, string osEditionId, string osReleaseId)
        {
            // {0} fills both date fields; {1} to {10} take product name, system ID, family, OS
            // description, version, build, architecture, service pack, edition and release ID, in
            // that order.
            var targetXmlFormat = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>  \r\n" +
                                  "<ImagePal>  \r\n" +
                                  "   <Version>3</Version>  \r\n" +
                                  "\t<ToolVersion>v3.0.2</ToolVersion>  \r\n" +
                                  "   <DateCreated>{0}</DateCreated>  \r\n" +
                                  "    <DateLastModified>{0}</DateLastModified>  \r\n" +
                                  "   <SystemInfo>  \r\n" +
                                  "        <System>  \r\n" +
                                  "           <ProductName>{1}</ProductName>  \r\n" +
                                  "            <SystemID>{2}</SystemID>  \r\n" +
                                  "           <SystemFamily>{3}</SystemFamily>  \r\n" +
                                  "            <BiosVersion></BiosVersion>  \r\n" +
                                  "            <OSDescription>{4}</OSDescription>  \r\n" +
                                  "           <OSVersion>{5}</OSVersion>  \r\n" +
                                  "            <OSBuildNumber>{6}</OSBuildNumber>  \r\n" +
                                  "            <OSArchitecture>{7}</OSArchitecture>  \r\n" +
                                  "            <ServicePack>{8}</ServicePack>  \r\n" +
                                  "            <EditionId>{9}</EditionId>  \r\n" +
                                  "            <ReleaseId>{10}</ReleaseId>  \r\n" +
                                  "         </System>  \r\n" +
                                  "       <DotNetFramework>  \r\n" +
                                  "           <Framework>  \r\n" +
                                  "               <Version>3.5.30729.4926</Version>  \r\n" +
                                  "                <SP>1</SP>  \r\n" +
                                  "                <Release>-1</Release>  \r\n" +
                                  "            </Framework>  \r\n" +
                                  "        </DotNetFramework>  \r\n" +
                                  "    </SystemInfo>  \r\n" +
                                  "</ImagePal>  \r\n";

            // The date is eight digits of year, month and day, taken from local time.
            string dateCreated = DateTime.Now.ToString("yyyyMMdd");

            // HtmlEncode escapes markup characters such as & and < in the product name so the
            // document stays well-formed; the other values are inserted as given.
            var productNameHTMLDecode = System.Web.HttpUtility.HtmlEncode(productName);

            // OSVersion joins version and build, so "10.0" and "19045" give "10.0.19045"; ASCII
            // encoding turns any non-ASCII character into '?'.
            byte[] byteArray = Encoding.ASCII.GetBytes(string.Format(
                targetXmlFormat,
                dateCreated, productNameHTMLDecode, systemId.ToUpper(), systemFamily,
                osDescription, String.Format("{0}.{1}", osVersion, osBuild), osBuild, osArchitecture,
                osServicePack, osEditionId, osReleaseId));
            var stream = new MemoryStream(byteArray);
            // The generated text is exposed as a reader over an in-memory stream.
            XmlTarget = new StreamReader(stream);
        }

        public XmlDocument GetReferenceFile(WorkFlowType workflow)
        {
            XmlDocument doc = null;
            string sourceType = string.Empty;
            var webRequestParameter = new WebRequestParam(workflow);
            string statusMsg = Strings.RETRIEVING_IMAGE_CONFIG_HP;
            StringBuilder sbRef = null, sbCDS = null;
            // The wait cursor covers both branches and is restored when the using block exits,
            // including on the early returns.
            using (new WaitCursor())
            {
                if (Settings.Default.UseLocalRef)
                {
                    // The advisory file is optional and opened only when it exists; the reference
                    // file is opened unconditionally, so a missing one surfaces as an exception
                    // from the StreamReader constructor.
                    ReferenceKey.LocalFilePaths(out string localRefFile, out string localRefCdsFile);
                    if (File.Exists(localRefCdsFile))
                        XmlReferenceCDS = new StreamReader(localRefCdsFile);
                    XmlReference = new StreamReader(localRefFile);
                    doc = XmlHelper.ToXmlDoc(XmlReference);
                    return doc;
                }
                else
                {
                    using (HPRefDownloadProgressWnd dlg = new HPRefDownloadProgressWnd(statusMsg,
                        ReferenceKey, webRequestParameter))
                    {
                        // Modal and owned by the main window, so the calling thread waits here
                        // until the dialog closes.
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                        // Results are taken only when the user did not cancel; a reported error
                        // message is logged either way.
                        if (!dlg.Cancelled)
                        {
                            sbRef = dlg.XMLOut;
                            sbCDS = dlg.XMLOutCDS;
                        }
                        var result = dlg.ErrorCode;
                        var errorMessage = dlg.LastError;
                        if (!string.IsNullOrEmpty(errorMessage))
                            Logger.Default.WriteLine(errorMessage);
                        // Obtain config file from reference repo
                        if (sbRef != null)
                        {
                            try
                            {
                                // If converting either builder throws, the advisory reader is set
                                // to null and the reference is used without advisories and
                                // drivers.
                                XmlReference = Utilities.ToStreamReader(ref sbRef);
                                XmlReferenceCDS = Utilities.ToStreamReader(ref sbCDS);
                            }
                            catch
                            {
                                // Continue without Advisories and Drivers
                                XmlReferenceCDS = null;
                            }

                            bool bRvalue;
                            // Runs the general-info pass over the reference reader before parsing
                            // it into the returned document.
                            TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.Browse,
                                XmlReference, out sourceType, out bRvalue, isTargetSameAsReference: false);
                            doc = XmlHelper.ToXmlDoc(XmlReference);
                            return doc;
                        }
                    }
                }
                // Reached when the dialog was cancelled or produced no reference XML.
                return null;
            }
        }

        private void AddToListOfUpdates(List<ExtendedUpdateInfo> list, XmlDocument doc, bool isLatest)
        {
            //Get SoftPaq list
            XmlNode node = doc.SelectSingleNode(isLatest ?
                Solutions.XPATH_SOLUTIONS : Solutions.XPATH_SOLUTIONS_SUPERSEDED);
            // isLatest selects the current-solutions path, otherwise the superseded one; a missing
            // node or one with no UpdateInfo children adds nothing.
            if (node != null)
            {
                XmlNodeList updateInfoNodes = node.SelectNodes("UpdateInfo");
                if (updateInfoNodes != null)
                {
                    foreach (XmlNode item in updateInfoNodes)
                    {
                        ExtendedUpdateInfo solutionItem = new ExtendedUpdateInfo(item);
                        // Every item shares this request's OS list instance, while products and
                        // system IDs get a fresh one-entry list per item.
                        solutionItem.SupportedOSList = this.SupportedOSList;
                        solutionItem.SupportedProducts = new List<string>();
                        solutionItem.SupportedProducts.Add(this.ProductName);
                        solutionItem.SupportedSystemIds = new List<string>();
                        solutionItem.SupportedSystemIds.Add(this.SystemId);
                        solutionItem.IsLatest = isLatest;
                        list.Add(solutionItem);
                    }
                }
            }
        }

        public List<ExtendedUpdateInfo> CreateUpdatesList(XmlDocument doc)
        {
            var updatesList = new List<ExtendedUpdateInfo>();
            // Latest solutions come first, followed by superseded ones, each group in document
            // order.
            AddToListOfUpdates(updatesList, doc, true);
            AddToListOfUpdates(updatesList, doc, false);
            return updatesList;
        }

        /// <summary>
        /// To be used for the batch download. This is called to set the resulting reference xml.
        /// </summary>
        /// <param name="i">Array index.</param>
        /// <param name="sbRefList">Array of reference xml.</param>
        /// <param name="sbCDSList">Array of reference cds advisory xml.</param>
        internal XmlDocument Init(int i, StringBuilder[] sbRefList, StringBuilder[] sbCDSList)
        {
            // The index is checked against each array separately; when it is out of range the
            // matching reader keeps its current value, and a null XmlReference yields a null
            // document.
            if (i < sbRefList.Length)
                XmlReference = Utilities.ToStreamReader(ref sbRefList[i]);
            if (i < sbCDSList.Length)
                XmlReferenceCDS = Utilities.ToStreamReader(ref sbCDSList[i]);
            return (XmlReference != null ? XmlHelper.ToXmlDoc(XmlReference) : null);
        }

        /// <summary>
        /// To be used for the batch download. This is called to set the resulting reference xml.
        /// </summary>
        /// <param name="sbRef">Reference xml.</param>
        /// <param name="sbCDS">Reference cds advisory xml.</param>
        internal XmlDocument Init(ref StringBuilder sbRef, ref StringBuilder sbCDS)
        {
            // Same conversion and fallback as the dialog path in GetReferenceFile, but without the
            // general-info pass.
            try
            {
                XmlReference = Utilities.ToStreamReader(ref sbRef);
                XmlReferenceCDS = Utilities.ToStreamReader(ref sbCDS);
            }
            catch
            {
                // Continue without Advisories and Drivers
                XmlReferenceCDS = null;
            }
            return (XmlReference != null ? XmlHelper.ToXmlDoc(XmlReference) : null);
        }
    }
}
