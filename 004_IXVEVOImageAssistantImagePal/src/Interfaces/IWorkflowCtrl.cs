/*
 * Declares what a workflow controller exposes to the main view model and the tabs. That covers one
 * view model per result tab, the target information, the compare filter, and the last target and
 * reference XML, held as memory streams. The other members run the analysis, show or hide the tabs
 * and their data, and write the report name and the image zip.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Interfaces
{
    /// <summary>
    /// A workflow (Analyze Image, Download SoftPaqs, Get Drivers) as the main view model and the tabs drive it.
    /// </summary>
    public interface IWorkflowCtrl
    {
        AdvisoriesViewModel AdvisoriesViewModel { get; set; }
        BiosSettingsViewModel BiosSettingsViewModel { get; set; }
        DriversViewModel DriversViewModel { get; set; }
        FirmwareViewModel FirmwareViewModel { get; set; }
        SoftwareViewModel SoftwareViewModel { get; set; }
        RecommendationsBaseViewModel RecommendationsViewModel { get; set; }
        SummaryBaseViewModel SummaryViewModel { get; set; }
        TargetInformation TargetInfo { get; set; }
        /// <summary>
        /// The workflow type and its view model are get-only, while the per-tab view models can be
        /// replaced by callers.
        /// </summary>
        WorkFlowType WorkFlow { get; }
        WfBaseViewModel WorkflowViewModel { get; }
        Expander ExpanderCtrl { get; }
        bool AnalysisCompleted { get; }
        CompareFilter CmpFilter { get; }
        MemoryStream LastXmlTarget { get; }
        MemoryStream LastXmlReference { get; }
        bool TargetIsThisComputer { get; }

        void Analyze();
        string DefaultReportName();
        void OnSelected(bool show = true);
        void SetDisplayData(bool showData = true);
        /// <summary>
        /// Because of params, a caller can pass any number of tab view models to apply the
        /// visibility to.
        /// </summary>
        void SetTabsVisibility(Visibility visibility, params TRBaseViewModel[] applyToViewModels);
        void SaveMyImageAndGoldenImageToZip(string filename);
        void SetCompareFilterDataContext();
        /// <summary>
        /// sender defaults to null, so this can be called outside an event handler.
        /// </summary>
        void UpdateCompareFilterViews(object sender = null);
    }
}
