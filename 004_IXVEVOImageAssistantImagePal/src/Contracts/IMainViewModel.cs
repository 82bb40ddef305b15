/*
 * Declares what the workflows, views and messages use from the main view model: the current
 * workflow and view model, the main window, two token objects, the CSV export command and its
 * enabled flag, and the connection-check flag. Its methods finish initialization once the window
 * exists, handle the init-complete message, refresh the title, and save the recommendations as
 * HTML, XML or JSON to a given folder and file name.
 */
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Views;

namespace IXVEVO.ImageAssistant.ImagePal.Contracts
{
    /// <summary>
    /// The main view model as the workflows, views and messages use it.
    /// </summary>
    public interface IMainViewModel
    {
        object AnalysisEndToken { get; }
        object ChangeWorkFlowToken { get; }
        bool CheckAWSConnection { get; set; }
        WfBaseViewModel CurrentViewModel { get; set; }
        IWorkflowCtrl CurrentWorkFlow { get; }
        RelayCommand ExportToCsvCommand { get; set; }
        bool IsExportToCsvEnabled { get; set; }
        bool IsInDesignMode { get; }
        MainWindow MainWindow { get; set; }
        WorkFlowCtrlAnalyzeImage WrkFlowAnalyzeImage { get; }

        void InitializationFromMainWindowCodeBehind();
        void OnViewModelInitComplete(ViewModelInitCompleteMessage obj);
        void UpdateAppTitle();
        void SaveRecommendationsHtml(string reportFolder, string filename);
        void SaveRecommendationsXML(string reportFolder, string filename);
        void SaveRecommendationsJSON(string reportFolder, string filename);
    }
}
