namespace Microsoft.Introspector
{
    using System;
    using System.Compiler;

    #region "Class AnalysisErrorEventArgs"
    /// <summary>
    /// Event args passed for errors in analysis.
    /// </summary>
    public class AnalysisErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The module in which we found the error.
        /// </summary>
        public string Module;

        /// <summary>
        /// The type being processed when the error was identified.
        /// </summary>
        public string Type;

        /// <summary>
        /// The member in which we found the error.
        /// </summary>
        public string Member;

        /// <summary>
        /// Any comments that we could have for the error.
        /// </summary>
        public string Comments;

        /// <summary>
        /// The severity of the error.
        /// </summary>
        public MessageSeverity Severity;

        /// <summary>
        /// The exception reported.
        /// </summary>
        public Exception Error;
    }
    #endregion "Class AnalysisErrorEventArgs"
}
