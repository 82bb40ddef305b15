/*
 * Records the progress of an ImagePal run and, in silent mode, writes it as a JSON report when the
 * run ends. The constructor subscribes to OperationStatusMessage through the MvvmLight default
 * messenger. Each message updates the last-operation fields, refreshes overall data in a
 * SoftPaqViewReport and, for end-of-analysis and SoftPaq download, extract or install steps, adds
 * recommendations. InitializeBaseOnAppParam must run before messages arrive so the report folder
 * and operation label are set, and WriteBeforeExit saves the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    public class WmiProviderHelper
    {
        /// <summary>
        /// Operation labels passed into the report. One is chosen from AppParam.Action in silent
        /// Analyze Image runs.
        /// </summary>
        public const string ANALYZE_ACTION_DOWNLOAD = "Analyze Action Download";
        public const string ANALYZE_ACTION_EXTRACT = "Analyze Action Extract";
        public const string ANALYZE_ACTION_INSTALL = "Analyze Action Install";
        public const string ANALYZE_ACTION_INVALID = "Analyze Action Invalid";
        public const string ANALYZE_ACTION_LIST = "Analyze Action List";

        public const string INVALID_COMMAND = "Invalid Command";


        /// <summary>
        /// Defaults to the product name, and only its name without extension is used for the JSON
        /// file.
        /// </summary>
        private string _filename;

        /// <summary>
        /// Remains empty unless the run is a silent image analysis.
        /// </summary>
        private string _hpiaOperation;

        private string _reportFolder;

        /// <summary>
        /// Accumulates everything that SaveHppaJSON later writes.
        /// </summary>
        private SoftPaqViewReport _data;

        public SubOperationType LastOperation;

        public LastOperationStatusType LastOperationStatus { get; set; }

        public string LastOperationStatusDescription { get; set; }

        public WmiProviderHelper()
        {
            _data = new SoftPaqViewReport();
            _filename = GetDefaultName();
            LastOperation = SubOperationType.Unknown;

            // From here on, every OperationStatusMessage sent through the default messenger
            // updates this instance.
            Messenger.Default.Register<OperationStatusMessage>(this, HandleOperationStatusMessage);
        }

        public static string GetDefaultName()
        {
            // The constructor argument true and ProductName come from TRKey. The name becomes the
            // default report file name.
            TRKey trKey = new TRKey(true);
            return trKey.ProductName;
        }

        /// <summary>
        /// Sets the report folder from CfgSettings and resets the operation label, so each call
        /// starts from an empty label.
        /// </summary>
        public void InitializeBaseOnAppParam()
        {
            string reportFolder;
            CfgSettings.Default.GetReportFolder(out reportFolder);
            _reportFolder = reportFolder;
            _hpiaOperation = string.Empty;
            // Both conditions must hold. Otherwise the label stays empty even in silent mode.
            if (AppParam.Operation == WorkFlowType.AnalyzeImage && Properties.Settings.Default.Silent)
            {
                switch (AppParam.Action)
                {
                    case JobOperation.DownloadOnly:
                        _hpiaOperation = ANALYZE_ACTION_DOWNLOAD;
                        break;
                    case JobOperation.DownloadAndExtract:
                        _hpiaOperation = ANALYZE_ACTION_EXTRACT;
                        break;
                    case JobOperation.DownloadAndInstall:
                        _hpiaOperation = ANALYZE_ACTION_INSTALL;
                        break;
                    case JobOperation.Invalid:
                        _hpiaOperation = ANALYZE_ACTION_INVALID;
                        break;
                    case JobOperation.None:
                        _hpiaOperation = ANALYZE_ACTION_LIST;
                        break;
                    // Any JobOperation value not listed above gets the generic invalid-command
                    // label.
                    default:
                        _hpiaOperation = INVALID_COMMAND;
                        break;
                }
            }
        }

        public void SetFileName(string filename)
        {
            _filename = filename;
        }

        /// <summary>
        /// Overall data is refreshed from the view models on every message, so the report always
        /// reflects the latest quality and security state. Recommendations are added only for the
        /// four listed operations.
        /// </summary>
        private void HandleOperationStatusMessage(OperationStatusMessage obj)
        {
            LastOperation = obj.Operation;
            LastOperationStatus = obj.OperationStatus;
            LastOperationStatusDescription = obj.OperationStatusDescription;

            // Collect overall data
            ViewModelLocator vml = ViewModelLocator.Locator;
            SummaryAnalyzeImageViewModel analysis = vml.SummaryAnalyzeImage;
            _data.SetOverallData(analysis.OverallQuality, vml.AnalyzeImageSecurity.SecurityCenter, _hpiaOperation, this);

            if (obj.Operation == SubOperationType.EndAnalyze ||
                obj.Operation == SubOperationType.DownloadSoftpaq ||
                obj.Operation == SubOperationType.ExtractSoftpaq ||
                obj.Operation == SubOperationType.InstallSoftpaq)
            {
                _data.AddRecommendations(obj.Operation, obj.Workflow.RecommendationsViewModel.Recommendations, AppParam.Selections, AppParam.Categories);
            }
        }

        /// <summary>
        /// Used where no status message is sent. It records only the operation and minimal report
        /// data, without touching recommendations.
        /// </summary>
        public void SetNewLastOperation(SubOperationType operation, LastOperationStatusType status = LastOperationStatusType.Unknown, string description = "")
        {
            LastOperation = operation;
            LastOperationStatus = status;
            LastOperationStatusDescription = description;
            _data.SetMinimalData(_hpiaOperation, this);
        }

        public void WriteBeforeExit()
        {
            // Nothing is written in interactive mode, or if no operation was ever recorded because
            // LastOperation is still Unknown.
            if (Properties.Settings.Default.Silent && LastOperation != SubOperationType.Unknown)
            {
                SaveHppaJSON(_reportFolder, _filename);
            }
        }

        public void SaveHppaJSON(string reportFolder, string filename)
        {
            Logger.Default.WriteLine("Saving recommended SoftPaqs as JSON started");

            // The parameter is reused to hold the full file path. For example, folder C:\r with
            // filename "Report.xml" becomes C:\r\Report.json.
            reportFolder = Path.Combine(reportFolder, Path.GetFileNameWithoutExtension(filename) + ".json");

            try
            {
                _data.WriteAsJson(reportFolder);
                Logger.Default.WriteLine("Saving recommendations as JSON completed");
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the exit path continues even if the
                // report cannot be written.
                Logger.Default.HandledException(ex, true);
            }
        }
    }
}
