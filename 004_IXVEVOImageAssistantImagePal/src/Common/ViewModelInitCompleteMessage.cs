/*
 * Carries a single sender object in a message type of its own.
 */
using IXVEVO.ImageAssistant.ImagePal.Views;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class ViewModelInitCompleteMessage
    {        
        public object sender { get; set; }
    }
}
