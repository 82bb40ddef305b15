namespace Microsoft.Introspector
{
    using System;

    #region " AnalysisStatusEventArgs class"
    /// <summary>
    /// Event notification used for communicating status of analysis.
    /// </summary>
    public class AnalysisStatusEventArgs : EventArgs
    {
        /// <summary>
        /// The status message.
        /// </summary>
        public string StatusMessage;
    }    
    #endregion " AnalysisStatusEventArgs class"
}
