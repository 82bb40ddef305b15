/*
 * Extension helpers that classify comparison result types: which side an item is on, and which
 * recommendation type it maps to. Other helpers raise an overall comparison result only toward
 * more severe values. Table helpers add the result-type column and format target/reference text
 * pairs. ExtendedRecommendations groups recommendations with the captured system sections for one
 * product.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using System.Data;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public static class CompareResultTypeMethods
    {
        /// <summary>
        /// True for the four types present on both sides and for OnlyInTarget. InBase mirrors this
        /// with OnlyInBase instead.
        /// </summary>
        public static bool InTarget(this CompareResultType crt)
        {
            return crt == CompareResultType.BothDiff ||
                   crt == CompareResultType.BothSame ||
                   crt == CompareResultType.OutOfDate ||
                   crt == CompareResultType.Warning ||
                   crt == CompareResultType.OnlyInTarget;
        }

        public static bool InBase(this CompareResultType crt)
        {
            return crt == CompareResultType.BothDiff ||
                   crt == CompareResultType.BothSame ||
                   crt == CompareResultType.OutOfDate ||
                   crt == CompareResultType.Warning ||
                   crt == CompareResultType.OnlyInBase;
        }

        /// <summary>
        /// Unlike InTarget, this counts YellowBang and leaves out Warning. FromKnowledgeBase
        /// follows the flag. Any type not listed gives false.
        /// </summary>
        public static bool InTargetWithMatchingBase(this CompareResultType crt, bool includeFromKnowledgeBase = true)
        {
            switch (crt)
            {
                case CompareResultType.OutOfDate:
                case CompareResultType.YellowBang:
                    return true;
                case CompareResultType.FromKnowledgeBase:
                    return includeFromKnowledgeBase;
                case CompareResultType.BothSame:
                case CompareResultType.BothDiff:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the "CompareResultType" column. A DBNull value in that column makes the cast
        /// throw.
        /// </summary>
        public static CompareResultType CompareResult(this DataRow dataContext)
        {
            return (CompareResultType)dataContext["CompareResultType"];
        }

        /// <summary>
        /// True when the row's type equals any of the given types. With no types passed, the result
        /// is false.
        /// </summary>
        public static bool IsCompareResultAny(this DataRow dataContext, params CompareResultType[] crts)
        {
            var crt = dataContext.CompareResult();
            return Array.Exists(crts, r => crt == r);
        }

        /// <summary>
        /// Types with no mapping give None, and so do Warning and ActionRequired, whose cases do
        /// nothing.
        /// </summary>
        public static RecommendationType ToRecommendationType(this CompareResultType crt)
        {
            var res = RecommendationType.None;
            switch (crt)
            {
                case CompareResultType.BothSame:
                    res = RecommendationType.Informational;
                    break;
                case CompareResultType.OutOfDate:
                    res = RecommendationType.UpdateRecommended;
                    break;
                case CompareResultType.GrayBang:
                    res = RecommendationType.AddRecommended;
                    break;
                case CompareResultType.YellowBang:
                    res = RecommendationType.AddCritical;
                    break;
                case CompareResultType.Warning:
                    break;
                case CompareResultType.ActionRequired:
                    break;
            }
            return res;
        }
    }

    public static class CompareOverallResultTypeMethods
    {
        /// <summary>
        /// Returns Error whatever the current value is.
        /// </summary>
        public static CompareResultOverallType Error(this CompareResultOverallType crt)
        {
            return CompareResultOverallType.Error;
        }

        /// <summary>
        /// Raises the value to Warning only when it is ordered below Warning. Anything at or above
        /// Warning, such as an existing Error, is kept.
        /// </summary>
        public static CompareResultOverallType Warning(this CompareResultOverallType crt)
        {
            if (crt < CompareResultOverallType.Warning)
                crt = CompareResultOverallType.Warning;
            return crt;
        }

        /// <summary>
        /// A critical update forces Error. Otherwise the value is raised to at least Warning.
        /// </summary>
        public static CompareResultOverallType Update(this CompareResultOverallType crt, bool isCritical)
        {
            if (isCritical)
                return crt.Error();
            return crt.Warning();
        }
    }
    
    public class CompareResult
    {
        public const string COL_COMPARE_RESULT_TYPE = "CompareResultType";

        internal static void AddDataColumns(DataTable table)
        {
            var cols = new[] { new DataColumn(COL_COMPARE_RESULT_TYPE, typeof(int)) };
            table.Columns.AddRange(cols);
        }

        /// <summary>
        /// Builds two labelled lines, with null shown as empty. For example, target "1.0" and
        /// reference null give "&lt;target label&gt;: 1.0\n&lt;reference label&gt;: ".
        /// </summary>
        internal static string JoinTargetAndReference(string target, string reference)
        {
            return string.Format("{0}: {1}\n{2}: {3}", IXVEVO.ImageAssistant.ImagePal.Resources.Strings.LIST_HDR_TARGET_CONFIG2,
                target == null ? string.Empty : target,
                IXVEVO.ImageAssistant.ImagePal.Resources.Strings.LIST_HDR_REFERENCE_CONFIG2, 
                reference == null ? string.Empty : reference);
        }
    }

    /// <summary>
    /// Plain data holder with no behaviour: product, system and OS identifiers, the
    /// recommendations, and the captured configuration sections.
    /// </summary>
    public class ExtendedRecommendations 
    {
        public string ProductName;
        public string SystemID;
        public string OSName;
        public Recommendations Recommendations;
        public TRKey TRKey;
        public TRAdvisory TRAdvisory;
        public TRBIOSSettings TRBIOSSettings;
        public TRCertificates TRCertificates;
        public TRDevices TRDevices;
        public TRFirmware TRFirmware;
        public TRQFEs TRQFEs;
        public TRSecurityCenter TRSecurityCenter;
        public TRSoftwareInstalled TRSoftwareInstalled;
        public TRSystemInfo TRSystemInfo;
    }
}
