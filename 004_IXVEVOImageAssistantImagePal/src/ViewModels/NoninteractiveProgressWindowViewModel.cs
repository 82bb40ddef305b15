using GalaSoft.MvvmLight;
using IXVEVO.ImageAssistant.ImagePal.Common;
using GalaSoft.MvvmLight.Messaging;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class NoninteractiveProgressWindowViewModel : ViewModelBase
    {
        private string _messageTitle;
        private string _messageDetail;
        private double _progressBarValue;
        public const double Maximum = 100.0;
        /// <summary>
        /// Headroom that positive steps never use; only a completion message fills it.
        /// </summary>
        private const double RESERVED_GAP = 5.0;

        /// <summary>
        /// MessageTitle property binding with view
        /// </summary>
        public string MessageTitle
        {
            get { return _messageTitle; }
            set { Set(() => MessageTitle, ref _messageTitle, value); }
        }

        /// <summary>
        /// MessageDetail property binding with view
        /// </summary>
        public string MessageDetail
        {
            get { return _messageDetail; }
            set { Set(() => MessageDetail, ref _messageDetail, value); }
        }

        /// <summary>
        /// ProgressBarValue property binding with view
        /// </summary>

        public double ProgressBarValue
        {
            get { return _progressBarValue;}
            set { Set(() => ProgressBarValue, ref _progressBarValue, value);}
        }

        /// <summary>
        /// Initializes a new instance of the NoninteractiveProgressWindowViewModel class.
        /// </summary>
        public NoninteractiveProgressWindowViewModel()
        {
            // The designer gets sample values and never registers with the messenger.
            if (IsInDesignMode)
            {
                ProgressBarValue = 50.0;
                MessageDetail = "Message detail";
                MessageTitle = "Please wait";
            }
            else
            {
                ProgressBarValue = 0;
                Messenger.Default.Register<NoninteractiveProgressMessage>(this, HandleProgressMessage);
            }
        }

        /// <summary>
        /// Handle for NoninteractiveProgressMessage
        /// </summary>
        /// <param name="obj"> NoninteractiveProgressMessage object</param>
        private void HandleProgressMessage(NoninteractiveProgressMessage obj)
        {
            //According to product requirement, update the title only when the new title is not null
            if (!string.IsNullOrEmpty(obj.MessageTitle))
            {
                MessageTitle = obj.MessageTitle;
            }
            //Always update the message detail 
            MessageDetail = obj.MessageDetail;
            if (obj.Step > 0)
            {
                // A step is applied only if it stays under the limit of Maximum minus
                // RESERVED_GAP, so positive steps never fill the bar. At 90, a step of 4 gives 94
                // because 4 < 5, while a step of 5 is dropped whole, not clamped.
                if (obj.Step < Maximum - ProgressBarValue - RESERVED_GAP)
                {
                    ProgressBarValue += obj.Step;
                }
            }
            else
            {
                // A zero or negative Step marks completion and jumps straight to Maximum.
                ProgressBarValue = Maximum;
            }

        }
    }
}
