/*
 * Holds the option values of an FxCop project and writes them as a ProjectOptions element.
 * Defaults live in the field initializers, and FxCopProject creates an instance and calls Save
 * straight away, so these defaults are what its generated projects contain. Save writes a fixed
 * sequence of child elements, skipping PlatformAssembliesLocation while it is null and
 * EnableControlFlowAnalysis while it is None. The properties only read or write their backing
 * fields without validation, so any value, negative thresholds included, is written as given.
 */
namespace FxCopAutomator
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Xml;


    internal sealed class ProjectOptions
    {
        /// <summary>
        /// Flags enum: statuses combine with bitwise or, and ToString lists the names of the set
        /// bits in ascending value order, separated by commas.
        /// </summary>
        [Flags]
        internal enum MessageStatus
        {
            Absent = 4,
            Active = 1,
            Excluded = 2,
            ExcludedInSource = 8,
            None = 0
        }

        /// <summary>
        /// Three-state switch: None leaves the option out of the file, while True and False are
        /// written as their member names.
        /// </summary>
        internal enum OptionalBool
        {
            None,
            True,
            False
        }

        private StringCollection m_additionalCustomDictionaries;
        private bool m_applyStyleSheet;
        private bool m_compressProjectFile;
        private SearchFolders m_customDictionarySearchFolders;
        private OptionalBool m_enableControlFlowAnalysis;
        private bool m_overrideRuleVisibilities;
        private string m_platformAssembliesLocation;
        private bool m_projectSaveNewOnly;
        private bool m_reportSaveNewOnly;
        private bool m_sharedProject;
        private CultureInfo m_spellingCulture;
        private int m_analysisExceptionsThreshold = 10;
        private int m_deadlockDetectionTimeout = 120;
        private bool m_defaultRuleCheck = true;
        private bool m_defaultTargetCheck = true;
        private bool m_deterministicSave = true;
        private bool m_enableMultithreadedAnalysis = true;
        private bool m_enableMultithreadedLoad = true;
        private bool m_ignoreGeneratedCode = true;
        private bool m_ignoreInvalidTargets = true;
        private bool m_forceOutput = true;
        private MessageStatus m_projectSaveMessageStatus = (MessageStatus.Excluded | MessageStatus.Active);
        private MessageStatus m_reportSaveMessageStatus = MessageStatus.Active;
        private int m_ruleExceptionsThreshold = 10;
        private string m_ruleGroupSave = string.Empty;
        private bool m_searchGlobalAssemblyCache = true;
        private bool m_sourceLookup = true;
        /// <summary>
        /// Written as the Stylesheet element's text even though m_applyStyleSheet defaults to
        /// false, which gives the element an Apply attribute of False.
        /// </summary>
        private string m_styleSheet = @"c:\program files (x86)\microsoft fxcop 10.0\Xml\FxCopReport.xsl";
        private Version m_targetFrameworkVersion = new Version(3, 5);

        /// <summary>
        /// Bit flags for where custom dictionaries are searched; All (0x1f) is 1 | 2 | 4 | 8 |
        /// 0x10, every single folder bit together.
        /// </summary>
        [Flags]
        public enum SearchFolders
        {
            All = 0x1f,
            FxCopApplication = 1,
            FxCopRules = 2,
            FxCopUserProfile = 4,
            None = 0,
            Project = 8,
            Targets = 0x10
        }

        internal void Save(XmlWriter writer)
        {
            writer.WriteStartElement("ProjectOptions");
            // The element is omitted while the location is null; an empty string still writes an
            // empty element.
            if (m_platformAssembliesLocation != null)
            {
                writer.WriteStartElement("PlatformAssembliesLocation");
                writer.WriteString(this.m_platformAssembliesLocation);
                writer.WriteEndElement();
            }

            writer.WriteStartElement("SharedProject");
            // Booleans are written through ToString as True or False; the invariant-culture
            // overload gives the same text as the plain ToString used further down.
            writer.WriteString(this.m_sharedProject.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("Stylesheet");
            writer.WriteAttributeString("Apply", this.m_applyStyleSheet.ToString(CultureInfo.InvariantCulture));
            writer.WriteString(this.m_styleSheet);
            writer.WriteEndElement();

            writer.WriteStartElement("SaveMessages");
            writer.WriteStartElement("Project");
            // With the defaults, Project gets Status Active, Excluded (Excluded | Active is 3) and
            // Report gets Status Active.
            writer.WriteAttributeString("Status", this.m_projectSaveMessageStatus.ToString());
            writer.WriteAttributeString("NewOnly", this.m_projectSaveNewOnly.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            writer.WriteStartElement("Report");
            writer.WriteAttributeString("Status", this.m_reportSaveMessageStatus.ToString());
            writer.WriteAttributeString("NewOnly", this.m_reportSaveNewOnly.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("ProjectFile");
            writer.WriteAttributeString("Compress", this.m_compressProjectFile.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("DefaultTargetCheck", this.m_defaultTargetCheck.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("DefaultRuleCheck", this.m_defaultRuleCheck.ToString(CultureInfo.InvariantCulture));
            // Written even when empty, so by default SaveByRuleGroup has an empty value.
            writer.WriteAttributeString("SaveByRuleGroup", this.m_ruleGroupSave);
            writer.WriteAttributeString("Deterministic", this.m_deterministicSave.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            if (this.m_enableControlFlowAnalysis != OptionalBool.None)
            {
                writer.WriteStartElement("EnableControlFlowAnalysis");
                writer.WriteString(this.m_enableControlFlowAnalysis.ToString());
                writer.WriteEndElement();
            }

            writer.WriteStartElement("EnableMultithreadedLoad");
            writer.WriteString(this.m_enableMultithreadedLoad.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("EnableMultithreadedAnalysis");
            writer.WriteString(this.m_enableMultithreadedAnalysis.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("SourceLookup");
            writer.WriteString(this.m_sourceLookup.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("AnalysisExceptionsThreshold");
            writer.WriteString(this.m_analysisExceptionsThreshold.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("RuleExceptionsThreshold");
            writer.WriteString(this.m_ruleExceptionsThreshold.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            // The locale is the literal en-US; m_spellingCulture is not read here.
            writer.WriteStartElement("Spelling");
            writer.WriteAttributeString("Locale", "en-US");
            writer.WriteEndElement();

            writer.WriteStartElement("OverrideRuleVisibilities");
            writer.WriteString(this.m_overrideRuleVisibilities.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("CustomDictionaries");
            // Each flag is tested by masking one bit and comparing; only the FxCopApplication,
            // FxCopUserProfile and Project bits get an attribute. The backing field starts at None
            // and has no setter, so all three attributes are False unless the field is assigned
            // inside this class.
            bool searchFxCopDir = (this.m_customDictionarySearchFolders & SearchFolders.FxCopApplication) == SearchFolders.FxCopApplication;
            bool searchUserProfile = (this.m_customDictionarySearchFolders & SearchFolders.FxCopUserProfile) == SearchFolders.FxCopUserProfile;
            bool searchProjectDir = (this.m_customDictionarySearchFolders & SearchFolders.Project) == SearchFolders.Project;
            writer.WriteAttributeString("SearchFxCopDir", searchFxCopDir.ToString());
            writer.WriteAttributeString("SearchUserProfile", searchUserProfile.ToString());
            writer.WriteAttributeString("SearchProjectDir", searchProjectDir.ToString());
            writer.WriteEndElement();

            // With the defaults these four give True, 120, True and True.
            writer.WriteElementString("SearchGlobalAssemblyCache", this.m_searchGlobalAssemblyCache.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("DeadlockDetectionTimeout", this.m_deadlockDetectionTimeout.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("IgnoreGeneratedCode", this.m_ignoreGeneratedCode.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("IgnoreInvalidTargets", this.m_ignoreInvalidTargets.ToString(CultureInfo.InvariantCulture));
            // Force Output to Enabled by default
            writer.WriteElementString("ForceOutput", m_forceOutput.ToString(CultureInfo.InvariantCulture));
            // Closes ProjectOptions, leaving the caller's writer ready for the next sibling, which
            // FxCopProject makes Targets.
            writer.WriteEndElement();
        }

        public StringCollection AdditionalCustomDictionaries => this.m_additionalCustomDictionaries;

        public int AnalysisExceptionsThreshold
        {
            get => this.m_analysisExceptionsThreshold;
            set => this.m_analysisExceptionsThreshold = value;
        }

        public bool ApplyStyleSheet
        {
            get => this.m_applyStyleSheet;
            set => this.m_applyStyleSheet = value;
        }

        public bool CompressProjectFile
        {
            get => this.m_compressProjectFile;
            set => this.m_compressProjectFile = value;
        }

        /// <summary>
        /// Read-only, so the search folders can change only through the backing field.
        /// </summary>
        public SearchFolders CustomDictionarySearchFolders => this.m_customDictionarySearchFolders;

        public int DeadlockDetectionTimeout
        {
            get => this.m_deadlockDetectionTimeout;
            set => this.m_deadlockDetectionTimeout = value;
        }

        public bool DefaultRuleCheck
        {
            get => this.m_defaultRuleCheck;
            set => this.m_defaultRuleCheck = value;
        }

        public bool DefaultTargetCheck
        {
            get => this.m_defaultTargetCheck;
            set => this.m_defaultTargetCheck = value;
        }

        public bool DeterministicSave
        {
            get => this.m_deterministicSave;
            set => this.m_deterministicSave = value;
        }

        public OptionalBool EnableControlFlowAnalysis
        {
            get => this.m_enableControlFlowAnalysis;
            set => this.m_enableControlFlowAnalysis = value;
        }

        public bool EnableMultithreadedAnalysis
        {
            get => this.m_enableMultithreadedAnalysis;
            set => this.m_enableMultithreadedAnalysis = value;
        }

        public bool EnableMultithreadedLoad
        {
            get => this.m_enableMultithreadedLoad;
            set => this.m_enableMultithreadedLoad = value;
        }

        public bool IgnoreGeneratedCode
        {
            get => this.m_ignoreGeneratedCode;
            set => this.m_ignoreGeneratedCode = value;
        }

        public bool OverrideRuleVisibilities
        {
            get => this.m_overrideRuleVisibilities;
            set => this.m_overrideRuleVisibilities = value;
        }

        public string PlatformAssembliesLocation
        {
            get => this.m_platformAssembliesLocation;
            set => this.m_platformAssembliesLocation = value;
        }

        public MessageStatus ProjectSaveMessageStatus
        {
            get => this.m_projectSaveMessageStatus;
            set => this.m_projectSaveMessageStatus = value;
        }

        public bool ProjectSaveNewOnly
        {
            get => this.m_projectSaveNewOnly;
            set => this.m_projectSaveNewOnly = value;
        }

        public MessageStatus ReportSaveMessageStatus
        {
            get => this.m_reportSaveMessageStatus;
            set => this.m_reportSaveMessageStatus = value;
        }

        public bool ReportSaveNewOnly
        {
            get => this.m_reportSaveNewOnly;
            set => this.m_reportSaveNewOnly = value;
        }
        
        public int RuleExceptionsThreshold
        {
            get => this.m_ruleExceptionsThreshold;
            set => this.m_ruleExceptionsThreshold = value;
        }

        public string RuleGroupSave
        {
            get => this.m_ruleGroupSave;
            set => this.m_ruleGroupSave = value;
        }

        public bool SearchGlobalAssemblyCache
        {
            get => this.m_searchGlobalAssemblyCache;
            set => this.m_searchGlobalAssemblyCache = value;
        }

        public bool SharedProject
        {
            get => this.m_sharedProject;
            set => this.m_sharedProject = value;
        }

        public bool SourceLookup
        {
            get => this.m_sourceLookup;
            set => this.m_sourceLookup = value;
        }

        public CultureInfo SpellingCulture
        {
            get => this.m_spellingCulture;
            set => this.m_spellingCulture = value;
        }

        public string StyleSheet
        {
            get => this.m_styleSheet;
            set => this.m_styleSheet = value;
        }


        /// <summary>
        /// Treats null as empty, and also a Version whose Major and Minor are 0 and whose Build and
        /// Revision are both -1, which is what new Version() or new Version(0, 0) produce because
        /// unset parts are -1. The default 3.5 is not empty.
        /// </summary>
        private static bool IsEmptyVersion(Version version)
        {
            return ((version == null) || (((version.Major == 0) && (version.Minor == 0)) && ((version.Build == -1) && (version.Revision == -1))));
        }
    }
}
