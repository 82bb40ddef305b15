using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Payload broadcast through the MvvmLight default Messenger to recipients registered for this
    /// type.
    /// </summary>
    public class OperationStatusMessage
    {
        public SubOperationType Operation;
        public LastOperationStatusType OperationStatus;
        public string OperationStatusDescription;
        public IWorkflowCtrl Workflow;

        public OperationStatusMessage(SubOperationType operation, LastOperationStatusType status, string description, IWorkflowCtrl workflow)
        {
            this.Operation = operation;
            this.OperationStatus = status;
            this.OperationStatusDescription = description;
            this.Workflow = workflow;
        }

        /// <summary>
        /// Send out operation status message
        /// </summary>
        /// <param name="operation">   operation</param>
        /// <param name="status">      status of the opeation's result</param>
        /// <param name="description"> explination</param>
        public static void Send(SubOperationType operation, LastOperationStatusType status, string description, IWorkflowCtrl workflow)
        {
            var msg = new OperationStatusMessage(operation, status, description, workflow);
            // Delivered to registered recipients on the calling thread.
            Messenger.Default.Send(msg);
        }

        /// <summary>
        /// Send message from non-UI thread. Needs to be executed in UI thread otherwise won't be received.
        /// </summary>
        /// <param name="operation">   the operation</param>
        /// <param name="status">      the result status</param>
        /// <param name="description"> the description</param>
        public static void SendFromNonUiThread(SubOperationType operation, LastOperationStatusType status, string description)
        {
            // BeginInvoke queues the send without waiting, so the caller carries on before
            // delivery. The current workflow is read when the queued action runs, not when it was
            // queued.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SendMessageBasedOnCurrentWorkFlow(operation, status, description);
            }));
        }

        /// <summary>
        /// Send message based on current workflow's view model
        /// </summary>
        private static void SendMessageBasedOnCurrentWorkFlow(SubOperationType operation, LastOperationStatusType status, string description)
        {
            var vmLocator = ViewModelLocator.Locator;
            // Without a main view model, the message is dropped and nothing is reported.
            if (vmLocator.MainViewModel != null)
            {
                OperationStatusMessage.Send(operation, status, description, vmLocator.MainViewModel.CurrentWorkFlow);
            }
        }
    }
}
