/*
 * Base for summary view models: it holds a shared locator, a TRSystemInfo instance and a workflow
 * controller supplied through SetWorkFlowCtrl, while the save, display and CSV export hooks are
 * empty here, so derived summaries override only what they need.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SummaryBaseViewModel : TRBaseViewModel
    {
        /// <summary>
        /// Static, so it is read once when the type initializes, and every subclass shares that
        /// reference.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = ViewModelLocator.Locator;

        public TRSystemInfo SystemInfo { get; } = new TRSystemInfo();
        protected IWorkflowCtrl _workflowCtrl;

        public SummaryBaseViewModel() : base(true)
        {
        }
        public virtual void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {

        }

        public virtual void SetDisplayData(bool showData = true)
        {
        }

        public override void SetDisplayData(string filters)
        {
        }

        public override void OnExportToCsv()
        {
        }

        internal void SetWorkFlowCtrl(IWorkflowCtrl workflowCtrl)
        {
            _workflowCtrl = workflowCtrl;
        }
      
    }
}
