namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Send progress update in noninteractive mode
    /// </summary>
    public class NoninteractiveProgressMessage
    {
        /// <summary>
        /// Equals the default step of 0.0, so a message built without a step carries this value.
        /// </summary>
        public const double GO_TO_MAX_VALUE = 0.0;
        /// <summary>
        /// These are public fields; the title stays null unless one is given.
        /// </summary>
        public string MessageTitle;
        public string MessageDetail;
        public double Step;
        /// <summary>
        /// NoninteractiveProgressMessage
        /// </summary>
        /// <param name="message">Message detail to be sent</param>
        /// <param name="step">[default:0]Step percentage increament if not the default value 0.0</param>
        /// <param name="title">Message title if set</param>
        public NoninteractiveProgressMessage(string message, double step = 0.0, string title = null)
        {
            this.MessageTitle = title;
            this.MessageDetail = message;
            this.Step = step;
        }
    }
}
