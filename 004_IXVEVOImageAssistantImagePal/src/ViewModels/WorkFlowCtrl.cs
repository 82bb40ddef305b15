/*
 * Abstract base controller for a workflow that loads a target configuration and a reference
 * configuration as XML, compares them section by section, builds recommendations and drives the
 * result tabs. LoadTargetBaseConfigs picks each side's source (capture of this computer, download,
 * or a file path) through LoadConfig and loads the two sides in a fixed order. DoAnalysis then
 * runs AnalysisBegin, DoCompare on a worker thread, GetRecommendations, SetDisplayData and
 * AnalysisEnd, in that order. The section view models and WorkflowViewModel are set outside this
 * class and are shared by every step. Most failures are caught and reported through PopupMsg and
 * OperationStatusMessage instead of being thrown to the caller.
 */
namespace IXVEVO.ImageAssistant.ImagePal.ViewModels {
  using GalaSoft.MvvmLight.Messaging;
  using IXVEVO.ImageAssistant.ImagePal.Common;
  using IXVEVO.ImageAssistant.ImagePal.Common.TR;
  using IXVEVO.ImageAssistant.ImagePal.Contracts;
  using IXVEVO.ImageAssistant.ImagePal.Interfaces;
  using IXVEVO.ImageAssistant.ImagePal.Models;
  using IXVEVO.ImageAssistant.ImagePal.Properties;
  using IXVEVO.ImageAssistant.ImagePal.Resources;
  using IXVEVO.ImageAssistant.ImagePal.Views;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.IO.Compression;
  using System.Text;
  using System.Threading;
  using System.Windows;
  using System.Windows.Controls;
  using static IXVEVO.ImageAssistant.ImagePal.Common.TR.TRConfiguration;

  /// <summary>
  /// Derived workflows supply the section view models, WorkflowViewModel and the UI elements, and
  /// override the virtual hooks; the base class holds the shared load, compare and recommendation
  /// sequence.
  /// </summary>
  public abstract class WorkFlowCtrl : GalaSoft.MvvmLight.ViewModelBase, IWorkflowCtrl {

    /// <summary>
    /// Cast once at type initialisation; AnalysisEnd uses it to reach the main view model and its
    /// AnalysisEndToken.
    /// </summary>
    protected readonly static ViewModelLocator Locator = (ViewModelLocator)ViewModelLocator.Locator;

    /// <summary>
    /// SetTabsVisibility acts only on view models in this list; while it is empty, that method
    /// changes nothing.
    /// </summary>
    protected List<TRBaseViewModel> _resultTabsViewModels = new List<TRBaseViewModel>();
    protected List<TabItem> TabItems = new List<TabItem>();

    /// <summary>
    /// WorkFlow is assigned before RequestParam is built because the WebRequestParam constructor
    /// reads it.
    /// </summary>
    protected WorkFlowCtrl(WorkFlowType workFlow, MainWindow mainWnd) {
      WorkFlow = workFlow;
      CmpFilter = new CompareFilter();
      RequestParam = new WebRequestParam(WorkFlow, false);
      MainWnd = mainWnd;
      TargetIsThisComputer = false;
    }

    #region Public Properties
    public WfBaseViewModel WorkflowViewModel { get; protected set; }
    protected TabItem LastSelectedTab { get; private set; }

    public Grid GridSelections { get; protected set; }
    public Grid GridSelectionsSummary { get; protected set; }
    public WebRequestParam RequestParam { get; }
    /// <summary>
    /// Index of the target/reference pair being compared by the array overload of DoAnalysis; it
    /// stays at the last index reached, including the failing one.
    /// </summary>
    public int MultiRefsCurrentIdx { get; protected set; }
    public AdvisoriesViewModel AdvisoriesViewModel { get; set; }
    public DriversViewModel DriversViewModel { get; set; }
    public SecurityViewModel SecurityViewModel { get; set; }
    public FirmwareViewModel FirmwareViewModel { get; set; }
    public BiosSettingsViewModel BiosSettingsViewModel { get; set; }
    public QfeViewModel QfeViewModel { get; set; }
    public SoftwareViewModel SoftwareViewModel { get; set; }
    public RecommendationsBaseViewModel RecommendationsViewModel { get; set; }
    public SummaryBaseViewModel SummaryViewModel { get; set; }
    public CompareFilter CmpFilter { get; }
    public MainWindow MainWnd { get; }
    /// <summary>
    /// UTF-8 copy of the last analysed target XML, written only by SaveLastTargetReferenceXmls; it
    /// stays null until a single-pair analysis succeeds.
    /// </summary>
    public MemoryStream LastXmlTarget { private set; get; }
    public MemoryStream LastXmlReference { private set; get; }
    /// <summary>
    /// Null when the last analysis had no CDS reference stream or reading it failed;
    /// SaveMyImageAndGoldenImageToZip then leaves out the CDS entry.
    /// </summary>
    public MemoryStream LastXmlReferenceCDS { private set; get; }
    /// <summary>
    /// Set by GetRecommendations: true only if a target item is selected and its text matches the
    /// "this computer" label, ignoring case.
    /// </summary>
    public bool TargetIsThisComputer { private set; get; }
    public TargetInformation TargetInfo { get; set; }
    public Expander ExpanderCtrl { get; protected set; }
    public WorkFlowType WorkFlow { get; }
    /// <summary>
    /// False from AnalysisBegin until AnalysisEnd; an analysis that stops on a compare failure
    /// leaves it false.
    /// </summary>
    public bool AnalysisCompleted { get; private set; }
    #endregion

    #region Work Flow Methods
    /// <summary>
    /// Base behaviour only clears the completion flag; derived workflows override it to start their
    /// own analysis.
    /// </summary>
    public virtual void Analyze() => AnalysisCompleted = false;

    /// <summary>
    /// Returns an empty string until GetRecommendations has created TargetInfo.
    /// </summary>
    public virtual string DefaultReportName() => TargetInfo == null ? string.Empty : TargetInfo.ProductName;

    /// <summary>
    /// With no view models passed, every listed tab is changed; otherwise only listed tabs that
    /// match one of the arguments under ==. For example, SetTabsVisibility(Visibility.Visible,
    /// SummaryViewModel) shows only the summary tab, and only if it is in _resultTabsViewModels.
    /// </summary>
    public void SetTabsVisibility(Visibility visibility, params TRBaseViewModel[] applyToViewModels) {
      foreach (var ti in _resultTabsViewModels) {
        if (applyToViewModels.Length < 1 || Array.Find(applyToViewModels, eti => eti == ti) != null) {
          ti.UiVisibility = visibility;
          ti.ContentVisibility = visibility;
        }
      }
    }

    /// <summary>
    /// Showing the workflow before its analysis is done hides every result tab but keeps the
    /// summary tab header visible with empty content. Hiding (show false) skips the
    /// WorkflowViewModel check because of the &amp;&amp; short-circuit, so it also works while
    /// WorkflowViewModel is null.
    /// </summary>
    public virtual void OnSelected(bool show = true) {
      if (show && !WorkflowViewModel.IsAnalysisCompleted) {
        // set all result tabs in target as collapsed
        SetTabsVisibility(Visibility.Collapsed);
        if (SummaryViewModel != null) {
          SummaryViewModel.UiVisibility = Visibility.Visible;
          SummaryViewModel.ContentVisibility = Visibility.Collapsed;
          // The summary tab is selected only when the supported-platforms tab is not the current
          // selection, so showing the workflow does not take focus from that tab.
          SummaryViewModel.IsSelected = !WfBaseViewModel.IsSupportedPlatformsTabSelected;
        }
      } else {
        // After an analysis, or when hiding, all result tabs follow the show flag together.
        SetTabsVisibility((show ? Visibility.Visible : Visibility.Collapsed));
      }
      if (ExpanderCtrl != null) {
        ExpanderCtrl.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
      }
    }
    public virtual void SetCompareFilterDataContext() { }
    public virtual void UpdateCompareFilterViews(object sender = null) { }
    /// <summary>
    /// Filter views are refreshed only when data is being shown; the Indent(true)/Indent(false)
    /// pair nests the tab setup log lines under this heading.
    /// </summary>
    public virtual void SetDisplayData(bool showData = true) {
      Logger.Default.WriteLine("Setting up tabs, showData = {0}", showData);
      Logger.Default.Indent(true);
      if (showData) {
        UpdateCompareFilterViews();
      }
      SetTabsDisplaydata(showData);
      Logger.Default.Indent(false);
      Logger.Default.WriteLine("Tabs setup completed");
    }
    public virtual void AdditionalDownloads() { }

    /// <summary>
    /// Builds the zip fully in memory and only then writes it to disk, so a failure part way
    /// through never leaves a partial archive at filename. Every exception is caught and only
    /// logged, so callers get no failure signal.
    /// </summary>
    public void SaveMyImageAndGoldenImageToZip(string filename) {
      if (string.IsNullOrEmpty(filename)) {
        return;
      }

      Logger.Default.WriteLine("Saving Target Image and Reference Image started");
      try {
        using (var outStream = new MemoryStream()) {
          // leaveOpen is true so outStream survives disposal of the archive; the archive must be
          // disposed first, because that is when the zip's central directory is written, before
          // the bytes are copied to the file.
          using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true)) {
            Logger.Default.WriteLine("Saving Target Image");
            var fileInArchive = archive.CreateEntry("TargetImage.xml");
            // The StreamWriter is used only for its BaseStream; MemoryStream.WriteTo copies the
            // whole buffer unchanged, so the entry holds exactly the UTF-8 bytes stored by
            // SaveLastTargetReferenceXmls.
            using (var entryStream = fileInArchive.Open())
            using (var streamWriter = new StreamWriter(entryStream)) {
              LastXmlTarget.Seek(0, SeekOrigin.Begin);
              LastXmlTarget.WriteTo(
                  streamWriter.BaseStream);
            }

            Logger.Default.WriteLine("Saving Reference Image");
            fileInArchive = archive.CreateEntry("ReferenceImage.xml");
            using (var entryStream = fileInArchive.Open())
            using (var streamWriter = new StreamWriter(entryStream)) {
              LastXmlReference.Seek(0, SeekOrigin.Begin);
              LastXmlReference.WriteTo(
                  streamWriter.BaseStream);
            }
            if (LastXmlReferenceCDS != null) {
              Logger.Default.WriteLine("Saving Reference Image CDS");
              fileInArchive = archive.CreateEntry("ReferenceImageCDS.xml");
              using (var entryStream = fileInArchive.Open())
              using (var streamWriter = new StreamWriter(entryStream)) {
                LastXmlReferenceCDS.Seek(0, SeekOrigin.Begin);
                LastXmlReferenceCDS.WriteTo(
                    streamWriter.BaseStream);
              }
            }
          }
          // FileMode.Create replaces any existing file of that name; the memory stream is rewound
          // because writing the archive left its position at the end.
          using (var fileStream = new FileStream(filename, FileMode.Create)) {
            outStream.Seek(0, SeekOrigin.Begin);
            outStream.CopyTo(fileStream);
          }
        }
      } catch (Exception err) {
        Logger.Default.WriteLine("Exception occurred saving Target Image and Reference Image: " + err.Message);
      }
      Logger.Default.WriteLine("Saving Target Image and Reference Image completed");
    }

    #endregion

    #region TabItem Methods



    /// <summary>
    /// Collapsing shows the compact selection summary and hides the full selection grid; OnExpanded
    /// does the reverse.
    /// </summary>
    public virtual void OnCollapsed() => OnExpandedCollapsed(false);
    public virtual void OnExpanded() => OnExpandedCollapsed(true);
    /// <summary>
    /// Hook called by the StreamReader overload of GetConfigFromHP with the key read from the other
    /// configuration, before the download starts.
    /// </summary>
    internal virtual void TargetReferenceKey(TRKey targetRefKey) { }
    public virtual void ContentRendered() { }
    public virtual void AppUpdateDownloadCompleted() { }
    #endregion

    #region Protected



    /// <summary>
    /// Passed to every section comparison in DoCompare as the OnGetDataView callback, so it runs on
    /// the comparison worker thread, not the UI thread.
    /// </summary>
    protected virtual void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference) { }
    public virtual void OnTargetConfigurationChanged() { }

    /// <summary>
    /// Building the HTML results requires RecommendationsViewModel to be set whenever showData is
    /// true.
    /// </summary>
    public virtual void SetTabsDisplaydata(bool showData = true) {
      if (showData) {
        RecommendationsViewModel.Recommendations.BuildHtmlResults();
      }
    }

    /// <summary>
    /// Knowledge-base overrides are applied to Solutions first, then each section adds its
    /// recommendations. All eight section view models are dereferenced without null checks here,
    /// unlike SecurityViewModel in DoCompare. Called only after KnowledgeBase.Init.
    /// </summary>
    protected virtual void GetRecommendations() {
      Logger.Default.WriteLine("Setting up recommendations");
      Logger.Default.Indent(true);
      Solutions.SoftpaqOverridesFromKB();
      SummaryViewModel.SystemInfo.GetRecommendations();
      SecurityViewModel.SecurityCenter.GetRecommendations();
      FirmwareViewModel.Firmware.GetRecommendations();
      SoftwareViewModel.SoftwareInstalled.GetRecommendations();
      QfeViewModel.Qfes.GetRecommendations();
      BiosSettingsViewModel.BiosSettings.GetRecommendations();
      DriversViewModel.DevicesInfo.GetRecommendations();
      AdvisoriesViewModel.Advisories.GetRecommendations();
      Logger.Default.Indent(false);
      Logger.Default.WriteLine("Recommendations setup completed");
    }

    /// <summary>
    /// Runs the capture dialog up to six times and returns a reader over the cleaned XML, or null
    /// after sending a Failure status. retryCount goes up inside the body, only after a dialog has
    /// closed. An empty capture is retried. A cancel sets the count to five, so the increment ends
    /// the loop: cancelling on the third try (count 2) gives 5, then 6, then exit. Any LastError
    /// ends the loop at once through the catch.
    /// </summary>
    StreamReader GetThisComputerConfig() {
      Logger.Default.WriteLine("Capturing of 'This Computer' configuration started");
      var title = Strings.CAPTURING_IMAGE_CONFIG;
      StringBuilder xmlOut = null;
      var langId = UILanguages.GetCurrentLangId();
      var lastStatusMsg = string.Empty;

      using (new WaitCursor()) {
        const int maxRetries = 6;
        for (var retryCount = 0; retryCount < maxRetries;) {
          try {
            using (var wnd = new ImageCaptureProgressWnd(title, langId, Settings.Default.SkipBIOSSettings)) {
              wnd.Owner = MainWnd;
              wnd.ShowDialog();
              if (!wnd.Cancelled) {
                xmlOut = wnd.XMLOut;
              } else {
                lastStatusMsg = "Capturing of 'This Computer' configuration cancelled";
                Logger.Default.WriteLine(lastStatusMsg);
                retryCount = maxRetries - 1;
              }

              if (!string.IsNullOrEmpty(wnd.LastError)) {
                throw new Exception(wnd.LastError);
              }

              retryCount++;
              // On a cancel xmlOut keeps its previous value, null on the first try, so this branch
              // logs a failure and the loop ends because of the cancel adjustment above.
              if (xmlOut.IsNull() || xmlOut.Length == 0) {
                Logger.Default.WriteLine($"Capturing this computer failed after {retryCount} tries");
              } else {
                // The captured text is cleaned of invalid XML characters and re-encoded as UTF-16
                // in memory, so the returned reader never depends on the capture window or on any
                // file.
                var xmlString = XmlHelper.RemoveInvalidChars(xmlOut.ToString());
                var xmlStringByteArray = Encoding.Unicode.GetBytes(xmlString);

                lastStatusMsg = "Capturing of 'This Computer' configuration completed";
                OperationStatusMessage.Send(SubOperationType.Capture, LastOperationStatusType.Success, lastStatusMsg, this);
                Logger.Default.WriteLine(lastStatusMsg);
                Logger.Default.WriteLine($"Capturing this computer finished successfully after {retryCount} tries");
                return new StreamReader(new MemoryStream(xmlStringByteArray), Encoding.Unicode);
              }
            }
          } catch (Exception err) {
            Logger.Default.HandledException(err, true);
            // Setting the count to the maximum stops further retries after any exception; the
            // failure status is sent after the loop.
            retryCount = maxRetries;
            // The unsupported-platform case is detected only by the localised message text
            // appearing in the error and gets its own exit code.
            if (err.Message.Contains(Strings.APP_MSG_UNSUPPORTED_PLATFORM)) {
              lastStatusMsg = "APP_MSG_UNSUPPORTED_PLATFORM";
              _ = PopupMsg.Show(err.Message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation, ExitCodeType.UnsupportedPlatform);
            } else {
              lastStatusMsg = "Image capture failed (ImageCapture.exe): " + err.Message;
              _ = PopupMsg.Show(lastStatusMsg, title, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.FailedImageCapture);
              // The popup shows the exception message, while the status message sent after the
              // loop carries only the exception type name.
              lastStatusMsg = "Image capture failed (ImageCapture.exe): " + err.GetType().FullName;
            }
          }
        }
      }

      OperationStatusMessage.Send(SubOperationType.Capture, LastOperationStatusType.Failure, lastStatusMsg, this);
      return null;
    }

    /// <summary>
    /// Three cases: a missing reference while downloading offers a Yes/No prompt, and Yes simulates
    /// a click on MainWnd.menuSupportedPlatforms. Any other download error gets an OK message. Any
    /// error with UseLocalRef set gets the local-file message. All three use
    /// ReferenceFileOpenFailed as the exit code.
    /// </summary>
    protected virtual void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle) {
      if (!Settings.Default.UseLocalRef) {
        if (errorCode == BackgroundJob.ErrorEnum.ERROR_FILE_NOT_FOUND) {
          if (PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_HP_SHOW_PLATFORMS_FMT2, e.Message), errMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCodeType.ReferenceFileOpenFailed)
              == MessageBoxResult.Yes) {
            MainWnd.menuSupportedPlatforms.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
          }
        } else {
          _ = PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_HP_FMT2, e.Message), errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCodeType.ReferenceFileOpenFailed);
        }
      } else {
        _ = PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_FMT2, e.Message), errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCodeType.ReferenceFileOpenFailed);
      }
    }

    /// <summary>
    /// Returns a reader for the reference XML and, through xmlReferenceCDS, an optional CDS reader;
    /// the caller owns both. It returns null after a Failure status on error or cancel. An
    /// unsupported key is turned into an exception with the file-not-found code, so
    /// HandleGetConfigFromHPError offers the supported-platforms prompt.
    /// </summary>
    protected StreamReader GetConfigFromHP(TRKey imageRefKey, out StreamReader xmlReferenceCDS) {
      var title = Strings.RETRIEVING_IMAGE_CONFIG_HP;
      StringBuilder xmlOut = null;
      StringBuilder xmlOutCDS = null;
      var errorCode = BackgroundJob.ErrorEnum.ERROR_NO_ERROR;
      string lastStatusMsg = string.Empty;
      xmlReferenceCDS = null;

      using (new WaitCursor()) {
        try {
          if (!SupportedPlatforms.IsSupported(imageRefKey, TRBase.WorkFlow)) {
            errorCode = BackgroundJob.ErrorEnum.ERROR_FILE_NOT_FOUND;
            throw new Exception(Strings.APP_MSG_HPDOTCOM_CONFIGNOTFOUND);
          }
          // With UseLocalRef the dialog is skipped: the CDS file is opened only if it exists,
          // while a missing main file makes the StreamReader constructor throw, and that exception
          // is handled by the catch below.
          if (Settings.Default.UseLocalRef) {
            imageRefKey.LocalFilePaths(out var localRefFile, out var localRefCdsFile);
            if (File.Exists(localRefCdsFile)) {
              xmlReferenceCDS = new StreamReader(localRefCdsFile);
            }

            OperationStatusMessage.Send(SubOperationType.DownloadReferenceFile, LastOperationStatusType.Success, lastStatusMsg, this);
            return new StreamReader(localRefFile);
          }
          using (var wnd = new HPRefDownloadProgressWnd(title, imageRefKey, RequestParam)) {
            wnd.Owner = MainWnd;
            wnd.ShowDialog();
            // A cancelled dialog leaves both builders null; with no LastError, control falls
            // through to the Failure status with an empty message and no popup.
            if (!wnd.Cancelled) {
              xmlOut = wnd.XMLOut;
              xmlOutCDS = wnd.XMLOutCDS;
            }
            // The error code is read before LastError is checked, so HandleGetConfigFromHPError
            // gets the dialog's code rather than ERROR_NO_ERROR.
            errorCode = wnd.ErrorCode;
            if (!string.IsNullOrEmpty(wnd.LastError)) {
              throw new Exception(wnd.LastError);
            }

            if (xmlOut != null) {
              xmlReferenceCDS = Utilities.ToStreamReader(ref xmlOutCDS);
              OperationStatusMessage.Send(SubOperationType.DownloadReferenceFile, LastOperationStatusType.Success, lastStatusMsg, this);
              return Utilities.ToStreamReader(ref xmlOut);
            }
          }
        } catch (Exception err) {
          lastStatusMsg = "An exception occurred while trying to download the HP reference file: " + err.GetType().FullName;
          Logger.Default.HandledException(err, true);
          HandleGetConfigFromHPError(err, errorCode, title);
        }
      }

      OperationStatusMessage.Send(SubOperationType.DownloadReferenceFile, LastOperationStatusType.Failure, lastStatusMsg, this);
      return null;
    }

    /// <summary>
    /// Returns the common knowledge-base stream and, through kbDataSpecific, the platform-specific
    /// one. Both stay null when UseLocalKB is set, when the dialog is cancelled, or on error. The
    /// status sent is Unknown when the local knowledge base is used, Failure on an exception, and
    /// Success otherwise.
    /// </summary>
    protected MemoryStream GetKBDataFromHP(TRKey imageRefKey, out MemoryStream kbDataSpecific) {
      var title = Strings.RETRIEVING_KB_FROM_HP;
      MemoryStream kbOut = null;
      kbDataSpecific = null;
      var lastStatusMsg = string.Empty;
      var lastKbStatus = LastOperationStatusType.Unknown;

      using (new WaitCursor()) {
        if (!Settings.Default.UseLocalKB) {
          try {
            using (var wnd = new HPKBDownloadProgressWnd(title, imageRefKey)) {
              wnd.Owner = MainWnd;
              wnd.ShowDialog();
              if (!wnd.Cancelled) {
                kbOut = wnd.CommonKB;
                kbDataSpecific = wnd.PlatformSpecificKB;
              }
              if (!string.IsNullOrEmpty(wnd.LastError)) {
                throw new Exception(wnd.LastError);
              }
            }
            lastKbStatus = LastOperationStatusType.Success;
          } catch (Exception err) {
            Logger.Default.HandledException(err, true);
            lastKbStatus = LastOperationStatusType.Failure;
            lastStatusMsg = Strings.ERR_CANT_GET_KB_FROM_HP + ": " + err.Message;
            _ = PopupMsg.Show(lastStatusMsg, title, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.FailedToDownloadKB);
            // The popup uses the localised message, but the status message carries the resource
            // key and the exception type name.
            lastStatusMsg = "ERR_CANT_GET_KB_FROM_HP : " + err.GetType().FullName;
          }
        }
      }
      OperationStatusMessage.Send(SubOperationType.DownloadKnowledgeBase, lastKbStatus, lastStatusMsg, this);
      return kbOut;
    }

    /// <summary>
    /// Reads the key from the already loaded other configuration under the AnalyzeImage workflow,
    /// reports it through TargetReferenceKey, then downloads the matching reference.
    /// </summary>
    protected virtual StreamReader GetConfigFromHP(StreamReader otherXML, out TRKey trKey, out StreamReader xmlReferenceCDS) {
      TRKey.Get(otherXML, out trKey, WorkFlowType.AnalyzeImage);
      TargetReferenceKey(trKey);
      return GetConfigFromHP(trKey, out xmlReferenceCDS);
    }

    /// <summary>
    /// Classifies strSource by a case-insensitive comparison with the two localised source labels;
    /// any other text is treated as a file path (Browse). With bLoad false it only classifies,
    /// leaving xml, xmlCDS and error null, and LoadTargetBaseConfigs relies on this for its first
    /// pass.
    /// </summary>
    protected void LoadConfig(string strSource,
                           out StreamReader xml,
                           out StreamReader xmlCDS,
                           out Source xmlSource,
                           out string error,
                           bool bLoad,
                           StreamReader otherXML,
                           bool otherIsBase,
                           bool runCanCompare = true) {
      xmlSource = Source.Browse;
      var isReference = false;
      error = null;
      xml = null;
      xmlCDS = null;

      if (string.Compare(strSource, Strings.CONFIGURATION_SOURCE_THIS_COMPUTER, true) == 0) {
        xmlSource = Source.ThisComputer;
      } else if (string.Compare(strSource, Strings.CONFIGURATION_SOURCE_FROM_HP, true) == 0) {
        xmlSource = Source.HPDotCom;
      }

      if (bLoad) {
        try {
          switch (xmlSource) {
            case Source.ThisComputer:
              // The compatibility check runs only if the other side is already loaded. Arguments
              // are ordered so the target key is always first: when loading the target
              // (otherIsBase true), the captured key goes first and the other XML's key second.
              if (otherXML != null) {
                TRKey.Get(otherXML, out var refKey);
                var trKey = new TRKey(true);
                if (runCanCompare) {
                  // CanCompare's return value is discarded; only a non-empty error string stops
                  // the capture below.
                  _ = TRService.Default.CanCompare(otherIsBase ? trKey : refKey, otherIsBase ? refKey : trKey, Strings.ERR_CANCOMPARE_FMT2, out error);
                }
              }

              if (string.IsNullOrEmpty(error)) {
                xml = GetThisComputerConfig();
              }

              break;
            case Source.HPDotCom:
              xml = GetConfigFromHP(otherXML, out var trKeyOut, out xmlCDS);
              break;
            default: //Browse/Transfer File
              // Despite its name, isReference marks the file-path case, so only file open or read
              // failures get the ERR_FAILEDTOOPEN wording in the catch.
              isReference = true;
              //Make the XML as unicode safe as possible
              using (var baseXML = new StreamReader(strSource)) {
                // The whole file is read and then re-encoded in memory, so the file handle is
                // closed when this block ends and the returned reader is memory-backed.
                var xmlString = XmlHelper.RemoveInvalidChars(baseXML.ReadToEnd());
                var xmlStringByteArray = Encoding.Unicode.GetBytes(xmlString);
                xml = new StreamReader(new MemoryStream(xmlStringByteArray), Encoding.Unicode);
              }

              break;
          }
        } catch (Exception ex) // failed to open or parse file
        {
          if (isReference) {
            // The header names the side being loaded: otherIsBase true means the target is
            // loading, so the target header is used.
            error = string.Format(Strings.ERR_FAILEDTOOPEN_FMT, otherIsBase ? Strings.LIST_HDR_TARGET_CONFIG2 : Strings.LIST_HDR_REFERENCE_CONFIG2, ex.Message);
          } else {
            error = ex.Message;
          }
        }
      }
    }

    /// <summary>
    /// Returns true only when both readers were loaded; the caller then owns them, and when both
    /// texts are equal they are the same reader instance. The two calls with bLoad false only fill
    /// targetSource and baseSource; nothing is loaded or downloaded yet.
    /// </summary>
    protected bool LoadTargetBaseConfigs(out StreamReader xmlTarget,
                                      out StreamReader xmlReference,
                                      out StreamReader xmlReferenceCDS,
                                      out Source targetSource,
                                      out Source baseSource,
                                      string strBase,
                                      bool runCanCompare = true) {
      var areSame = false;
      var strTarget = WorkflowViewModel.TargetText.Trim();
      xmlReference = null;
      xmlTarget = null;
      xmlReferenceCDS = null;
      string error;

      LoadConfig(strTarget,
                 out xmlTarget,
                 out xmlReferenceCDS,
                 out targetSource,
                 out error,
                 false,
                 xmlReference,
                 true,
                 runCanCompare);

      LoadConfig(strBase,
                 out xmlReference,
                 out xmlReferenceCDS,
                 out baseSource,
                 out error,
                 false,
                 xmlTarget,
                 false,
                 runCanCompare);

      // Equal texts, ignoring case, are rejected when both are empty or both are downloads;
      // otherwise the user is asked whether to compare a configuration with itself.
      areSame = string.Compare(strTarget, strBase, true) == 0;
      if (areSame) {
        if (string.IsNullOrEmpty(strTarget)) {
          _ = PopupMsg.Show(string.Format(Strings.ERR_EMPTY_CONFIGS, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2),
                            Strings.APP_TITLE,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk,
                            ExitCodeType.InvalidParameters);
          return false;
        }

        if (targetSource == Source.HPDotCom) {
          _ = PopupMsg.Show(string.Format(Strings.ERR_BOTH_CONFIGS_HPDOTCOM,
                                          Strings.LIST_HDR_TARGET_CONFIG2,
                                          Strings.LIST_HDR_REFERENCE_CONFIG2,
                                          Strings.LIST_HDR_TARGET_CONFIG2,
                                          Strings.LIST_HDR_REFERENCE_CONFIG2),
                            Strings.APP_TITLE,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk,
                            ExitCodeType.InvalidParameters);
          return false;
        }
        if (PopupMsg.Show(string.Format(Strings.ERR_BOTH_CONFIGS_SAME, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2),
                          Strings.APP_TITLE,
                          MessageBoxButton.YesNo,
                          MessageBoxImage.Question,
                          ExitCodeType.InvalidParameters) == MessageBoxResult.No) {
          return false;
        }
      }

      // Internet is checked only for a download that is not served from a local reference;
      // UseRepository allows going ahead offline. The message names the reference side unless only
      // the target is downloaded.
      if ((targetSource == Source.HPDotCom && !Settings.Default.UseLocalRef) || (baseSource == Source.HPDotCom && !Settings.Default.UseLocalRef)) {
        // we need connection for downloading config from HP.
        if (!WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort) && !Settings.Default.UseRepository) {
          var pparam = Strings.LIST_HDR_REFERENCE_CONFIG2;
          if (baseSource != Source.HPDotCom) {
            pparam = Strings.LIST_HDR_TARGET_CONFIG2;
          }
          _ = PopupMsg.Show(string.Format(Strings.ERR_NEED_INTERNET_CONNECTION, pparam), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCodeType.NoInternetConnection);
          return false;
        }
      }

      var configIsTarget = true;
      // Trials 0 to 4 fix the load order so that a capture or download can use the other side once
      // it is loaded. File paths load at trial 0, a downloaded reference at 1, a captured target
      // at 2, a captured reference at 3, a downloaded target at 4. Example: target file with
      // downloaded reference loads the file at trial 0, then downloads at trial 1 using the key
      // read from that file. Example: downloaded target with captured reference captures at trial
      // 3, then downloads at trial 4.
      for (var trial = 0; trial <= 4; trial++) {
        configIsTarget = true;

        if (string.IsNullOrEmpty(error) && xmlTarget == null && (targetSource == Source.Browse || (targetSource == Source.ThisComputer && trial == 2) || (targetSource == Source.HPDotCom && trial == 4))) {
          // LoadConfig clears its CDS out parameter, so the reference's CDS reader is saved and
          // put back; only the reference side's CDS stream is kept.
          var tmpRefCDS = xmlReferenceCDS;
          LoadConfig(strTarget, out xmlTarget, out xmlReferenceCDS, out targetSource, out error, true, xmlReference, true, runCanCompare);
          xmlReferenceCDS = tmpRefCDS;
          // A reader that fails validation is disposed and the loop stops with the validation
          // error. A null reader (for example a cancelled capture) also stops the loop, possibly
          // with an empty error, in which case no popup is shown and the method returns false.
          if (xmlTarget != null) {
            if (!TRService.Default.IsValid(xmlTarget, out error)) {
              xmlTarget.Dispose();
              xmlTarget = null;
              break;
            }
          } else {
            break;
          }
        }

        // When both sides name the same source, whichever side has loaded is copied to the other,
        // so the second load is skipped and both variables hold one reader.
        if (areSame) {
          xmlTarget = xmlReference == null ? xmlTarget : xmlReference;
          xmlReference = xmlTarget == null ? xmlReference : xmlTarget;
        }

        // From here a break or an error is attributed to the reference; if the loop runs to its
        // end, configIsTarget stays false.
        configIsTarget = false;

        if (string.IsNullOrEmpty(error) && xmlReference == null && (baseSource == Source.Browse || (baseSource == Source.HPDotCom && trial == 1) || (baseSource == Source.ThisComputer && trial == 3))) {
          LoadConfig(strBase, out xmlReference, out xmlReferenceCDS, out baseSource, out error, true, xmlTarget, false, runCanCompare);
          if (xmlReference != null) {
            if (!TRService.Default.IsValid(xmlReference, out error)) {
              xmlReference.Dispose();
              xmlReference = null;
              break;
            }
          } else {
            break;
          }
        }

        if (areSame) {
          xmlTarget = xmlReference == null ? xmlTarget : xmlReference;
          xmlReference = xmlTarget == null ? xmlReference : xmlTarget;
        }
      }
      // A generic target or reference prefix is added unless the text already carries the
      // CanCompare or FailedToOpen tag. The exit code depends on the side and on whether opening
      // failed: an invalid reference file that opened gives ReferenceIsNotSupported, a target that
      // could not be read gives UnableToReadTargetImage.
      if (!string.IsNullOrEmpty(error)) {
        var bLoadException = error.Contains(Strings.ERR_FAILEDTOOPEN_TAG);
        if (!error.Contains(Strings.ERR_CANCOMPARE_TAG) && !bLoadException) {
          error = (configIsTarget ? Strings.APP_MSG_CONFIGERR_TARGET_FMT2 : Strings.APP_MSG_CONFIGERR_REF_FMT2) + "\n\n" + error;
        }
        _ = PopupMsg.Show(error, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, configIsTarget ? (bLoadException ? ExitCodeType.UnableToReadTargetImage : ExitCodeType.TargetIsNotSupported) : (bLoadException ? ExitCodeType.ReferenceFileOpenFailed : ExitCodeType.ReferenceIsNotSupported));
      }

      return xmlTarget != null && xmlReference != null;
    }

    /// <summary>
    /// Returns true when a step failed, not on success. Steps are joined by ||, so the first
    /// failure stops the chain and its error and side are what come back. Drivers are compared
    /// before firmware because the firmware comparison receives DevicesInfo. Advisories compare the
    /// target with the CDS stream rather than the main reference. SecurityViewModel may be null and
    /// is then skipped.
    /// </summary>
    protected bool DoCompare(Source targetSource, Source baseSource, StreamReader xmlTarget, StreamReader xmlReference, StreamReader xmlReferenceCDS, out string error, out bool errorInTarget) {
      var cmpResult = false;
      var thErrorInTarget = false;
      var thError = string.Empty;

      var oThread = new Thread(new ThreadStart(delegate () {
        var callbacks = new TRBase.CompareCallbacks {
          OnGetDataView = OnGetDataView
        };

        // When both sides come from the same source, general info is read once from the target
        // with the extra flag; otherwise target then reference, and a target failure skips the
        // reference read.
        var generalInfoError = (targetSource == baseSource) ? !TRService.Default.XmlGeneralInfo(true, targetSource, xmlTarget, out thError, out thErrorInTarget, true)
            : (!TRService.Default.XmlGeneralInfo(true, targetSource, xmlTarget, out thError, out thErrorInTarget) || !TRService.Default.XmlGeneralInfo(false, baseSource, xmlReference, out thError, out thErrorInTarget));

        cmpResult = generalInfoError
          || !AdvisoriesViewModel.Advisories.Compare(xmlTarget, xmlReferenceCDS, out thError, out thErrorInTarget, null, callbacks)
          || !SummaryViewModel.SystemInfo.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)
          || (SecurityViewModel != null && !SecurityViewModel.SecurityCenter.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks))
          || !SoftwareViewModel.SoftwareInstalled.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)
          || !QfeViewModel.Qfes.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)
          || !BiosSettingsViewModel.BiosSettings.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)
          || !DriversViewModel.DevicesInfo.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)
          || !FirmwareViewModel.Firmware.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, DriversViewModel.DevicesInfo, callbacks);
      }));

      // Join blocks the calling thread until the comparison ends; only after that are the captured
      // error, side and result safe to read.
      oThread.Start();
      oThread.Join();
      error = thError;
      errorInTarget = thErrorInTarget;
      return cmpResult;
    }

    /// <summary>
    /// Wraps the comparison and flips its result to true on success. A target error is wrapped with
    /// the target text only when the target is a file path. A reference error is wrapped with
    /// baseSourceText. A target error from another source is shown unchanged.
    /// </summary>
    private bool DoCompare(Source targetSource, Source referenceSource, StreamReader xmlTarget, StreamReader xmlReference, StreamReader xmlReferenceCDS, out string error, out bool errorInTarget, string baseSourceText) {
      var lastStatusMsg = string.Empty;
      if (!DoCompare(targetSource, referenceSource, xmlTarget, xmlReference, xmlReferenceCDS, out error, out errorInTarget)) {
        //Send OSM message Compare-Success
        OperationStatusMessage.Send(SubOperationType.Compare, LastOperationStatusType.Success, lastStatusMsg, this);
        return true;
      }

      if (errorInTarget && targetSource == Source.Browse) {
        error = string.Format(Strings.ERR_CONFIG_FMT, WorkflowViewModel.TargetText, error);
        lastStatusMsg = "ERR_CONFIG_FMT";
      } else if (!errorInTarget) {
        error = string.Format(Strings.ERR_CONFIG_FMT, baseSourceText, error);
        lastStatusMsg = "ERR_CONFIG_FMT";
      }
      _ = PopupMsg.Show(error, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, errorInTarget ? ExitCodeType.TargetIsNotSupported : ExitCodeType.ReferenceIsNotSupported);
      //Send OSM message Compare-Failure
      OperationStatusMessage.Send(SubOperationType.Compare, LastOperationStatusType.Failure, lastStatusMsg, this);
      return false;
    }

    /// <summary>
    /// Fills TargetInfo from the compared section data and sets the WMI provider file name.
    /// Knowledge-base download and recommendations happen only when the reference came from HP. In
    /// the array overload of DoAnalysis, each pair replaces TargetInfo, so the last pair wins.
    /// </summary>
    protected void GetRecommendations(StreamReader xmlTarget, WorkFlowType workFlow = WorkFlowType.Unknown) {
      if (WorkflowViewModel.TargetSelectedIndex >= 0) {
        TargetIsThisComputer = string.Compare(WorkflowViewModel.TargetText.Trim(), Strings.CONFIGURATION_SOURCE_THIS_COMPUTER, StringComparison.OrdinalIgnoreCase) == 0;
      } else {
        TargetIsThisComputer = false;
      }

      TargetInfo = new TargetInformation(SummaryViewModel.SystemInfo,
                                         SecurityViewModel.SecurityCenter,
                                         SoftwareViewModel.SoftwareInstalled,
                                         QfeViewModel.Qfes,
                                         BiosSettingsViewModel.BiosSettings,
                                         FirmwareViewModel.Firmware,
                                         DriversViewModel.DevicesInfo);

      SetWmiProviderFileName();
      // The target key read here seeds both TargetInfo and the knowledge-base request.
      _ = TRKey.Get(xmlTarget, out var trTarget, workFlow);
      TargetInfo.SetFromRefKey(trTarget);

      if (TRService.Default.ReferenceGeneralInfo.FromHP) {
        var kbDataCommon = GetKBDataFromHP(trTarget, out var kbDataSpecific);
        KnowledgeBase.Init(Settings.Default.UseLocalKB, trTarget, kbDataCommon, kbDataSpecific, TargetInfo);
        GetRecommendations();
      }
    }

    /// <summary>
    /// Rewinds each reader's base stream, rereads the whole text and keeps a UTF-8 copy, disposing
    /// the previous copies first. The CDS reader is disposed here; a failure reading it only leaves
    /// LastXmlReferenceCDS null. The target and reference readers remain the caller's to dispose.
    /// </summary>
    private void SaveLastTargetReferenceXmls(StreamReader xmlTarget, StreamReader xmlReference, StreamReader xmlReferenceCDS) {
      LastXmlTarget?.Dispose();
      xmlTarget.BaseStream.Seek(0, SeekOrigin.Begin);
      LastXmlTarget = new MemoryStream(Encoding.UTF8.GetBytes(xmlTarget.ReadToEnd() ?? string.Empty));
      LastXmlReference?.Dispose();
      xmlReference.BaseStream.Seek(0, SeekOrigin.Begin);
      LastXmlReference = new MemoryStream(Encoding.UTF8.GetBytes(xmlReference.ReadToEnd() ?? string.Empty));
      LastXmlReferenceCDS?.Dispose();
      LastXmlReferenceCDS = null;
      if (xmlReferenceCDS != null) {
        try {
          xmlReferenceCDS.BaseStream.Seek(0, SeekOrigin.Begin);
          LastXmlReferenceCDS = new MemoryStream(Encoding.UTF8.GetBytes(xmlReferenceCDS.ReadToEnd() ?? string.Empty));
        } catch {
          LastXmlReferenceCDS = null;
        }

        // Have to dispose xmlReferenceCDS
        xmlReferenceCDS.Dispose();
      }

      // With logging on and a log folder available, the saved pair is also zipped there under the
      // report file name plus ".zip".
      if (Settings.Default.Log && CfgSettings.Default.GetLogFolder(out var logFolderPath)) {
        SaveMyImageAndGoldenImageToZip(Path.Combine(logFolderPath, CfgSettings.Default.ReportFilename(this) + ".zip"));
      }
    }
    #endregion

    #region Analysis Methods
    /// <summary>
    /// Must be paired with AnalysisEnd: it opens a log indent that AnalysisEnd closes, and each
    /// early return in DoAnalysis closes it itself.
    /// </summary>
    public void AnalysisBegin() {
      Solutions.Clear();
      AnalysisCompleted = false;
      WorkflowViewModel.IsAnalysisCompleted = false;
      OperationStatusMessage.Send(SubOperationType.BeginAnalyze, LastOperationStatusType.Unknown, "Start Analysis", this);
      Logger.Default.WriteLine("Comparing/Analyzing '{0}' and '{1}'", Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2);
      Logger.Default.Indent(true);
    }
    /// <summary>
    /// Leaves the selection expander visible but collapsed. The flags become true only after the
    /// EndAnalyze status is sent, and the messenger notification goes out last.
    /// </summary>
    public void AnalysisEnd() {
      if (ExpanderCtrl != null) {
        ExpanderCtrl.Visibility = Visibility.Visible;
        ExpanderCtrl.IsExpanded = false;
      }
      var msg = "Comparison/Analysis completed";

      //Send OSM message End-Analysis
      OperationStatusMessage.Send(SubOperationType.EndAnalyze, LastOperationStatusType.Success, msg, this);

      Logger.Default.Indent(false);
      Logger.Default.WriteLine(msg);
      AnalysisCompleted = true;
      WorkflowViewModel.IsAnalysisCompleted = true;
      // this notification is for when we are replicating this to a 'New Language' tab
      Messenger.Default.Send((IMainViewModel)Locator.MainViewModel, Locator.MainViewModel.AnalysisEndToken);
    }

    /// <summary>
    /// All three arrays must be at least as long as xmlTargets; CDS entries may be null. On the
    /// first failing pair it returns at once with the indent closed, no readers disposed and
    /// AnalysisEnd not called, so AnalysisCompleted stays false. This overload does not call
    /// SaveLastTargetReferenceXmls.
    /// </summary>
    public virtual void DoAnalysis(Source targetSource, Source referenceSource, StreamReader[] xmlTargets, StreamReader[] xmlReferences, StreamReader[] xmlReferencesCDS, string baseSourceText) {
      var errorInTarget = false;
      var errorMsg = string.Empty;

      AnalysisBegin();
      for (var i = 0; i < xmlTargets.Length; i++)  // xmlTargets.Length == xmlReferences.Length
      {
        MultiRefsCurrentIdx = i;
        if (!DoCompare(targetSource, referenceSource, xmlTargets[i], xmlReferences[i], xmlReferencesCDS[i], out errorMsg, out errorInTarget, baseSourceText)) {
          Logger.Default.Indent(false);
          return;
        }

        GetRecommendations(xmlTargets[i]);
      }

      SetDisplayData();

      // Readers are disposed only after SetDisplayData, so tab setup runs before they are
      // released.
      for (var i = 0; i < xmlTargets.Length; i++) {
        xmlTargets[i].Dispose();
        xmlReferences[i].Dispose();
        xmlReferencesCDS[i]?.Dispose();
      }

      AnalysisEnd();
    }

    /// <summary>
    /// On success the CDS reader is disposed inside SaveLastTargetReferenceXmls and the other two
    /// here, after their text has been copied. On a compare failure it returns early without
    /// disposing any reader or calling AnalysisEnd.
    /// </summary>
    public virtual void DoAnalysis(Source targetSource, Source referenceSource, StreamReader xmlTarget, StreamReader xmlReference, StreamReader xmlReferenceCDS, string baseSourceText, WorkFlowType workflow = WorkFlowType.Unknown) {
      var errorInTarget = false;
      var errorMsg = string.Empty;

      AnalysisBegin();
      if (!DoCompare(targetSource, referenceSource, xmlTarget, xmlReference, xmlReferenceCDS, out errorMsg, out errorInTarget, baseSourceText)) {
        Logger.Default.Indent(false);
        return;
      }

      GetRecommendations(xmlTarget, workflow);

      SetDisplayData();
      SaveLastTargetReferenceXmls(xmlTarget, xmlReference, xmlReferenceCDS);

      xmlTarget.Dispose();
      xmlReference.Dispose();

      AnalysisEnd();
    }

    #endregion

    /// <summary>
    /// Does nothing when the current application is not an App; an empty report file name falls
    /// back to the helper's default name.
    /// </summary>
    void SetWmiProviderFileName() {
      var app = Application.Current as App;
      if (app != null) {
        var filename = CfgSettings.Default.ReportFilename(this);
        app.WmiProviderHelper.SetFileName(string.IsNullOrEmpty(filename) ? WmiProviderHelper.GetDefaultName() : filename);
      }
    }

    /// <summary>
    /// The full selection grid and the compact summary grid are always set to opposite states, and
    /// the view model's two visibility flags follow the same rule.
    /// </summary>
    void OnExpandedCollapsed(bool expanded) {
      if (GridSelections != null) {
        GridSelections.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
      }

      if (GridSelectionsSummary != null) {
        GridSelectionsSummary.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
      }

      if (WorkflowViewModel != null) {
        WorkflowViewModel.CollapsedSummaryVisibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        WorkflowViewModel.ExpandedSelectionVisibility = expanded ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public override string ToString() => base.ToString();
  }
}
