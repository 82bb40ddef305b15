/*
 * Declares delegate signatures and enums with no behavior of their own. Four handlers take no
 * arguments, while the error and status handlers use the sender and event-args pattern.
 * ProjectStatus numbers its states from New (0) to Closed (10), with each cancel-pending state
 * directly before its canceled state.
 */
namespace Microsoft.Introspector
{
    public delegate void AnalysisCanceledEventHandler();

    public delegate void AnalysisCompletedEventHandler();

    public delegate void AnalysisErrorEventHandler(object sender, AnalysisErrorEventArgs e);

    public delegate void AnalysisStatusEventHandler(object sender, AnalysisStatusEventArgs e);

    public delegate void ProjectLoadedEventHandler();

    public delegate void ProjectLoadingCanceledEventHandler();

    public enum CheckItemStatus
    {
        Beta = 0,
        Deprecated = 1,
        NotImplemented = 2,
        NeedsGuidance = 3,
        Production = 4,
        NotDone = 5,
        MoreBetaTesting = 6
    }

    public enum MessageSeverity
    {
        Error = 0,
        Warning = 1,
        Message = 2
    }

    public enum ProjectStatus
    {
        New = 0,
        Loading = 1,
        LoadingCancelPending = 2,
        LoadingCanceled = 3,
        Loaded = 4,
        AnalysisRunning = 5,
        AnalysisCancelPending = 6,
        AnalysisCanceled = 7,
        AnalysisComplete = 8,
        Closing = 9,
        Closed = 10
    }
}
