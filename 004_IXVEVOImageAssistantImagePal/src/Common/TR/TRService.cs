using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System;
using System.Data;
using System.IO;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// Handles Technical Reference functions
    public abstract class TRService : ITRService
    {
        /// "Microsoft"
        public const string StrMicrosoft = "Microsoft";
        /// "8wekyb3d8bbwe"
        public const string MicrosoftPublisherId = "8wekyb3d8bbwe";

        /// Get content of ThisComputerConfig.xml file
        public abstract StreamReader GetThisComputerConfig();

        /// <summary>
        /// Technical Reference general information in the primary / target XML file
        /// </summary>
        public TRGeneralInfo TargetGeneralInfo { get; private set; }
        /// <summary>
        /// Technical Reference general information in the reference XML file
        /// </summary>
        public TRGeneralInfo ReferenceGeneralInfo { get; private set; }

        /// System singleton
        public static ITRService Default { get; protected set; }

        /// <summary>
        /// Load the general information into primary or reference object based on <paramref name="isTarget"/>
        /// </summary>
        /// <param name="isTarget">true: load the info into primary/target object; false: load the info into reference object</param>
        /// <param name="source">source of the XML file</param>
        /// <param name="xml">Stream reader of XML file</param>
        /// <param name="error">error message if any</param>
        /// <param name="errorInTarget">true: the error is in target / primary file; false: the error is in reference file</param>
        /// <param name="isTargetSameAsReference">Is the target file also same as the reference file: true to say yes</param>
        /// <returns>the parsing status</returns>
        public bool XmlGeneralInfo(bool isTarget, TRConfiguration.Source source, StreamReader xml, out string error, out bool errorInTarget, bool isTargetSameAsReference = false)
        {
            // The error side follows the file being loaded, so every failure below, including a
            // thrown exception, is reported against that same file.
            error = string.Empty;
            errorInTarget = isTarget;
            try
            {
                using (var ds = XmlHelper.LoadConfig(xml, "/ImagePal"))
                {
                    if (ds == null || ds.Tables.Count <= 0)
                    {
                        error = Strings.ERROR_INVALID_CONFIG_XML;
                        return false;
                    }
                    // Only the first table of the loaded set is read; the filter and sort strings
                    // are empty, so rows keep their document order.
                    using (var dataView = new DataView(ds.Tables[0], string.Empty, string.Empty, DataViewRowState.CurrentRows))
                    {
                        if (isTarget)
                        {
                            // The info is assigned before the version check, so a rejected
                            // old-format file still leaves its parsed info in this property.
                            TargetGeneralInfo = new TRGeneralInfo(dataView, source);
                            // The sharing happens before the version check, so both properties
                            // point to the same object even when the check fails.
                            if (isTargetSameAsReference)
                                ReferenceGeneralInfo = TargetGeneralInfo;
                            // we no longer support outdated formats, so returning an error status if it is old XML
                            if (TargetGeneralInfo.XmlVersion < 2)
                            {
                                error = Strings.ERROR_INVALID_CONFIG_XML;
                                return false;
                            }
                        }
                        else
                        {
                            ReferenceGeneralInfo = new TRGeneralInfo(dataView, source);
                            if (isTargetSameAsReference)
                                TargetGeneralInfo = ReferenceGeneralInfo;
                            // we no longer support outdated formats, so returning an error status if it is old XML
                            if (ReferenceGeneralInfo.XmlVersion < 2)
                            {
                                error = Strings.ERROR_INVALID_CONFIG_XML;
                                return false;
                            }
                            // Solutions are only read from the reference file, and only after it
                            // has passed the version check.
                            ViewModels.Solutions.GetAll(dataView, xml);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading or parsing becomes a false return carrying only the
                // exception message.
                error = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check whether a XML has valid system data
        /// </summary>
        /// <param name="xml">Stream reader of XML file</param>
        /// <param name="error">error message if any</param>
        /// <returns>true if the XML has valid system data</returns>
        public bool IsValid(StreamReader xml, out string error)
        {
            error = string.Empty;
            try
            {
                using (var ds = XmlHelper.LoadConfig(xml, "/ImagePal/SystemInfo/System"))
                {
                    if (ds == null || ds.Tables.Count <= 0)
                    {
                        error = Strings.ERROR_NOT_ENOUGH_DATA;
                        return false;
                    }
                    // A null view is treated the same as having no tables: not enough system data.
                    if (InfoSystem.GetDataView(ds, "SystemID ASC, BiosVersion ASC") == null)
                    {
                        error = Strings.ERROR_NOT_ENOUGH_DATA;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Can the two systems of the XML Keys be compared for a proper result (SystemID, OSArchitecture, and OS version should be same)
        /// </summary>
        /// <param name="targetKey">Key in the primary / target XML</param>
        /// <param name="baseKey">Key in the reference XML</param>
        /// <param name="errFmt">Format for error message (3 strings in2 out, 1st: property, 2nd:target value, 3rd: reference value)</param>
        /// <param name="error">error messages if any</param>
        /// <returns>true of the XML files main system details can be compared to get a proper result</returns>
        public bool CanCompare(TRKey targetKey, TRKey baseKey, string errFmt, out string error)
        {
            error = string.Empty;

            // Checks run in this order and only the first mismatch is reported, so a SystemID
            // mismatch hides any architecture or OS differences.
            if (targetKey.SystemID != baseKey.SystemID)
                error = string.Format(errFmt, Strings.SYSTEM_ID, targetKey.SystemID, baseKey.SystemID);
            else if (targetKey.OSArchitecture != baseKey.OSArchitecture)
                error = string.Format(errFmt, Strings.OS_ARCHITECTURE, targetKey.OSArchitectureDisplay, baseKey.OSArchitectureDisplay);
            else if (targetKey.OSVersion != baseKey.OSVersion) // Intentionally allow version and build to be different
            // This allows us to use 19H1 and 19H2 to be compared where the system ID, etc.
            // are the same (19H1 will fail if the build is different which is not desired).
            // Also, once build is added back, 18W11.0 and 18W12.0 will be different...
            {
                // Only the first two dot parts must match, after trimming. "10.0.18362" and
                // "10.0.18363" can be compared, while "10.0" and "10.1" cannot. A version with
                // fewer than two parts always counts as a mismatch.
                var tV = targetKey.OSVersion.Split('.');
                var bV = baseKey.OSVersion.Split('.');
                if ((tV.Length < 2) || (bV.Length < 2) || (tV[0].Trim() != bV[0].Trim()) || (tV[1].Trim() != bV[1].Trim()))
                    error = string.Format(errFmt, Strings.OS_VERSION, targetKey.OSVersion + " (" + targetKey.OSDescriptionDisplay + ")", baseKey.OSVersion + " (" + baseKey.OSDescriptionDisplay + ")");
            }
            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Can the two systems of the XML Keys be compared for a proper result (SystemID, OSArchitecture, and OS version should be same)
        /// </summary>
        /// <param name="xmlTarget">Stream reader for primary / target XML file</param>
        /// <param name="xmlReference">Stream reader for reference XML file</param>
        /// <param name="errFmt">Format for error message (3 strings in2 out, 1st: property, 2nd:target value, 3rd: reference value)</param>
        /// <param name="error">error messages if any</param>
        /// <returns>true of the XML files main system details can be compared to get a proper result</returns>
        public bool CanCompare(StreamReader xmlTarget, StreamReader xmlReference, string errFmt, out string error)
        {
            // The target key is read as an image analysis workflow and the reference with an
            // unknown workflow.
            TRKey.Get(xmlTarget, out var targetKey, WorkFlowType.AnalyzeImage);
            TRKey.Get(xmlReference, out var baseKey, WorkFlowType.Unknown);
            return CanCompare(targetKey, baseKey, errFmt, out error);
        }

        /// <summary>
        /// Compare two versions: supports n-parts e.g. 1.2.3 vs 1.4.3.2.4 vs 1.2.3.8.9.0
        /// </summary>
        /// <param name="str1">version string 1</param>
        /// <param name="str2">Version string 2</param>
        /// <param name="ignoreMissingVerParts">treat missing parts as equal</param>
        /// <returns>version1 = version2 : 0; version1 &gt; version2 : 1; verion1 &lt; version2 : -1</returns>
        public int CompareVersion(string str1, string str2, bool ignoreMissingVerParts = false)
        {
            var str1Parts = str1.Split('.');
            var str2Parts = str2.Split('.');
            // Only the parts both strings share are compared in the loop. Extra trailing parts
            // decide the result afterwards.
            var partsLen = (str1Parts.Length > str2Parts.Length) ? str2Parts.Length : str1Parts.Length;

            for (var i = 0; i < partsLen; i++)
            {
                // The shorter part is left-padded with zeros so an ordinal compare gives numeric
                // order for digit-only parts. "9" against "10" becomes "09" against "10", which
                // gives -1. Only the split copies change, not the input strings.
                if (str1Parts[i].Length > str2Parts[i].Length)
                    str2Parts[i] = new string('0', str1Parts[i].Length - str2Parts[i].Length) + str2Parts[i];
                else if (str2Parts[i].Length > str1Parts[i].Length)
                    str1Parts[i] = new string('0', str2Parts[i].Length - str1Parts[i].Length) + str1Parts[i];

                var cmp = string.Compare(str1Parts[i], str2Parts[i], StringComparison.Ordinal);
                if (cmp != 0)
                    return cmp;
            }
            // The number of parts may differ between the two versions (e.g. 5 parts against 4),
            // so only the common parts are compared above to avoid an index out of bound access.
            return 
                (str1Parts.Length == str2Parts.Length) || ignoreMissingVerParts ? 0 : (str1Parts.Length < str2Parts.Length ? -1 : 1);
        }

        /// <summary>
        /// Compare two dates
        /// </summary>
        /// <param name="dt1">Date 1</param>
        /// <param name="dt2">Date 2</param>
        /// <returns>date1 = date2 : 0; date1 &gt; date2 : 1; date1 &lt; date2 : -1</returns>
        public int CompareDate(string dt1, string dt2)
        {
            var items1 = dt1.Split('/');
            var items2 = dt2.Split('/');

            // A date with more '/'-separated parts always counts as the later one, whatever the
            // values are.
            if (items1.Length > items2.Length)
                return 1;
            if (items1.Length < items2.Length)
                return -1;

            // Parts are treated as month/day/year: the year first, then the first part, then the
            // second. The first two go through CompareVersion, so "3/5/2020" against "12/1/2020"
            // compares "03" with "12" and gives -1.
            if (items1.Length >= 3)
            {
                // Compare year first. It is faster!
                var result = string.CompareOrdinal(items1[2], items2[2]);
                if (result != 0)
                    return result;

                result = CompareVersion(items1[0], items2[0]);
                if (result != 0)
                    return result;

                result = CompareVersion(items1[1], items2[1]);
                if (result != 0)
                    return result;

                return 0;
            }

            // With fewer than three parts, comparison goes from the last part to the first.
            for (var i = items1.Length - 1; i >= 0; i--)
            {
                var result = CompareVersion(items1[i], items2[i]);
                if (result != 0)
                    return result;
            }
            return 0;
        }

        /// <summary>
        /// Is it owned by Microsoft
        /// </summary>
        /// <param name="provider">Provider to check</param>
        /// <returns>microsoft or not</returns>
        public bool IsProviderMicrosoft(string provider)
        {
            // The match is case-sensitive. Either the name or the publisher id anywhere in the
            // string is enough.
            return provider.Contains(StrMicrosoft) || provider.Contains(MicrosoftPublisherId);
        }

        /// <summary>
        /// Esc charcters to build a SQL value
        /// </summary>
        /// <param name="str">string to escape</param>
        /// <returns>escaped string</returns>
        public string EscSqlValue(string str)
        {
            // Doubling single quotes lets the value sit inside a quoted DataView or DataTable
            // filter literal.
            return str.Replace("'", "''");
        }

        /// <summary>
        /// escape charters for string to be used as SQL LIKE value
        /// </summary>
        /// <param name="str">string to escape</param>
        /// <returns>escaped string</returns>
        public string EscSqlLikeValue(string str)
        {
            // "[" must be bracketed before the wildcards. Otherwise the brackets added for "_",
            // "%" and "*" would be escaped again. "a_b" becomes "a[_]b".
            return EscSqlValue(str)
                    .Replace("[", "[[]")
                    .Replace("_", "[_]")
                    .Replace("%", "[%]")
                    .Replace("*", "[*]");
        }
    }
}
