/*
 * Declares the operations on target and reference configuration XML: reading their general info,
 * validating, checking that two can be compared, and comparing version and date strings. The
 * checks return a bool and pass their message back through an out string error.
 */
using System.IO;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Interfaces
{
    /// <summary>
    /// Reading, checking and comparing the target and reference configuration XML (TRService.Default).
    /// </summary>
    public interface ITRService
    {
        TRGeneralInfo TargetGeneralInfo { get; }
        TRGeneralInfo ReferenceGeneralInfo { get; }

        bool XmlGeneralInfo(bool isTarget, TRConfiguration.Source source, StreamReader xml, out string error, out bool errorInTarget, bool isTargetSameAsReference = false);
        bool IsValid(StreamReader xml, out string error);
        bool CanCompare(TRKey targetKey, TRKey baseKey, string errFmt, out string error);
        /// <summary>
        /// Overload of the key-based check that takes the raw target and reference XML streams
        /// instead.
        /// </summary>
        bool CanCompare(StreamReader xmlTarget, StreamReader xmlReference, string errFmt, out string error);
        int CompareVersion(string str1, string str2, bool ignoreMissingVerParts = false);
        int CompareDate(string dt1, string dt2);
        bool IsProviderMicrosoft(string provider);
        /// <summary>
        /// Plain SQL values and LIKE patterns get separate escape methods.
        /// </summary>
        string EscSqlValue(string str);
        string EscSqlLikeValue(string str);
    }
}
