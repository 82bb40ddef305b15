namespace Microsoft.Introspector
{
    using System;

    #region "Project Metrics class"
    /// <summary>
    /// This class captures the metrics of the project being analyzed
    /// </summary>
    public class ProjectMetrics
    {
       /// <summary>
       /// Total no. of guidelines that have been checked
       /// </summary>
       public int TotalGuidelinesChecked;

       /// <summary>
       /// Total no. of guidelines having violations.
       /// </summary>
       public int TotalGuidelinesViolated;

       /// <summary>
       /// Total no. of violations found during the analysis
       /// </summary>
       public int TotalViolations;

       /// <summary>
       /// Total no. of IL Instructions
       /// </summary>
       public Int32 TotalILInstructions;

       /// <summary>
       /// Total no. of modules analyzed
       /// </summary>
       public Int32 TotalModulesAnalyzed;

       /// <summary>
       /// Sum of size of all modules analyzed
       /// </summary>
       public Int64 TotalSizeOfModules;

       /// <summary>
       /// Total no. of types analyzed
       /// </summary>
       public Int32 TotalTypesAnalyzed;

       /// <summary>
       /// Total no. of methods analyzed
       /// </summary>
       public Int32 TotalMethodsAnalyzed;

       /// <summary>
       /// The start time of the analysis.
       /// </summary>
       public DateTime AnalysisStartTime;

       /// <summary>
       /// The end time of the analysis.
       /// </summary>
       public DateTime AnalysisEndTime;

       /// <summary>
       /// Time taken for analysis
       /// </summary>
       public TimeSpan AnalysisTimeTaken;

       /// <summary>
       /// The start time of the load.
       /// </summary>
       public DateTime LoadStartTime;

       /// <summary>
       /// The end time of the load.
       /// </summary>
       public DateTime LoadEndTime;

       /// <summary>
       /// Time taken for loading.
       /// </summary>
       public TimeSpan LoadTimeTaken;
    }
    #endregion "Project Metrics class"
}
