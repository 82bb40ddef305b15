/*
 * Compares BIOS settings read from a target XML and a reference ("base") XML under
 * /ImagePal/BIOSSettings and stores the outcome in the inherited results table DT. Compare builds
 * sorted views with GetDataView. It pairs target rows with base rows by Name and Path, then adds
 * settings found only in the base. AddRowToTable classifies each row as the same, different, only
 * on one side, or excluded from comparison. GetSummary turns those classes into counts, colours,
 * tooltips and HTML rows, and it relies on the _BaseHasBIOSSettings flag that Compare sets, so
 * Compare must run first. Find, IsPossibleValue and TargetSerialNumber query DT afterwards, and
 * the static helpers convert version strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
  public class TRBIOSSettings : TRBase
  {
    public const string XPATH = @"/ImagePal/BIOSSettings";

    /// <summary>
    /// Default order for GetDataView: Path, then Name, then Value, all ascending.
    /// </summary>
    private const string DEFAULT_DATA_SORT = @"Path ASC, Name ASC, Value ASC";
    public const string COL_NAME = @"Name";
    public const string COL_CLASS = @"Class";
    public const string COL_PATH = @"Path";
    public const string COL_VALUE = @"Value";
    public const string COL_DISPLAYINUI = @"DisplayInUI";
    public const string COL_ISREADONLY = @"IsReadOnly";
    public const string COL_REQUIRESPHYSICALPRESENCE = @"RequiresPhysicalPresence";
    /// <summary>
    /// ValueTarget and ValueBase keep each side's raw value, while Value holds the joined text when
    /// the two sides differ.
    /// </summary>
    public const string COL_VALUE_TARGET = @"ValueTarget";
    public const string COL_VALUE_BASE = @"ValueBase";
    public const string COL_POSSIBLE_VALUES_TARGET = @"PossibleValuesTarget";
    public const string COL_POSSIBLE_VALUES_BASE = @"PossibleValuesBase";

    /// <summary>
    /// Rows whose Class equals this exactly are marked NotCompared in AddRowToTable.
    /// </summary>
    public const string CLASS_HPBIOS_PASSWORD = @"HPBIOS_BIOSPassword";

    public static readonly string SecurePlatformManagement = @"IXVEVO Secure Platform Management";
    public static readonly string EnhancedBiosAuthenticationMode = @"Enhanced BIOS Authentication Mode";
    public static readonly string SecurePlatformManagementCurrentState = @"Secure Platform Management Current State";
    public static readonly string ValueEnable = @"Enable";
    public static readonly string ValueDisable = @"Disable";
    public static readonly string ValueProvisioned = @"Provisioned";
    public static readonly string ValueNotProvisioned = @"Not provisioned";

    /// <summary>
    /// IsSetupPassword matches these names exactly and case-sensitively.
    /// </summary>
    public static readonly string[] SetupPasswordNames = new string[] { @"Setup Password" };
    /// <summary>
    /// IsBIOSVersion matches these names exactly and case-sensitively.
    /// </summary>
    private static string[] BIOSVersionNames = new string[] { @"System BIOS Version", @"BIOS Version & Date" };
    /// <summary>
    /// TargetSerialNumber returns the target value of the first DT row whose Name is one of these.
    /// </summary>
    private static string[] SerialNumberNames = new string[] { @"Serial Number", @"Chassis Serial Number" };

    /// <summary>
    /// Display values built by GetSummary. The counts are strings so that they can hold either a
    /// number or NOT_APPLICABLE.
    /// </summary>
    public struct SummaryDisplay
    {
      public string MismatchedCount { get; set; }
      public Brush MismatchedColor { get; set; }
      public string MismatchedTooltip { get; set; }
      public Visibility MismatchedTooltipVisibility { get; set; }
      public string AddedSettingCount { get; set; }
      public string AddedSettingTooltip { get; set; }
      public Visibility AddedSettingTooltipVisibility { get; set; }
      public string MissingSettingCount { get; set; }
      public string MissingSettingTooltip { get; set; }
      public Visibility MissingSettingTooltipVisibility { get; set; }
      public Brush AddedMissingColor { get; set; }
    }

    /// <summary>
    /// Records which optional columns a loaded table has, so AddRowToTable only reads columns that
    /// exist.
    /// </summary>
    public struct AdditionalColumns
    {
      public bool HasDisplayInUI;
      public bool HasIsReadOnly;
      public bool HasRequiresPhysicalPresence;
      public bool HasClass;
    }

    /// <summary>
    /// Counts per result class as strings. GetStatistics leaves a count empty when it is zero, and
    /// GetSummary shows that as "0".
    /// </summary>
    public struct Statistic
    {
      public string Mismatch;
      public string Missing;
      public string Added;
    }

    /// <summary>
    /// Set by Compare to true only when the reference view has at least one row. When it is false,
    /// GetSummary shows NOT_APPLICABLE for all three counts.
    /// </summary>
    private bool _BaseHasBIOSSettings;

    public TRBIOSSettings() : base(null)
    {
    }

    #region TRBase Overriding Virtual Methods

    public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
    {
      Logger.Default.WriteLine("Analyzing BIOS Settings information");
      error = string.Empty;
      // errorInTarget starts true and becomes false only after the target has loaded. An exception
      // while loading the target therefore reports true, and one while loading the reference
      // reports false.
      errorInTarget = true;
      DataSet dsTarget, dsReference;
      try
      {
        dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
        errorInTarget = false;
        dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
      }
      catch (Exception ex)
      {
        // A load failure returns before DT is touched, so earlier results stay as they were.
        error = ex.Message;
        return false;
      }
      AdditionalColumns addColsTarget;
      AdditionalColumns addColsReference;

      // A view is null when its dataset lacks a Name, Path or Value column; a null view means that
      // side adds no rows of its own.
      DataView dvTarget = GetDataView(dsTarget, out addColsTarget);
      DataView dvReference = GetDataView(dsReference, out addColsReference);
      NotifyGetDataView(callbacks, dvTarget, dvReference);

      // A new table is built unless DT already exists and MergeDT is set; in that case the rows
      // are appended to the existing results.
      if (DT == null || !MergeDT) DT = CreateResultsTable();

      // Compare settings that exist in target
      _BaseHasBIOSSettings = false;
      if (dvTarget != null)
      {
        for (int i = 0; i < dvTarget.Count; i++)
        {
          if (dsReference != null && dsReference.Tables.Count > 0)
          {
            // Names and paths are escaped with TRSrv.EscSqlValue because they are placed inside
            // quoted filter literals. Matching uses the raw reference table, not its view.
            string selectStm = string.Format(@"{0} = '{1}' AND {2} = '{3}'", COL_NAME, TRSrv.EscSqlValue(dvTarget[i][COL_NAME].ToString()), 
                                                    COL_PATH, TRSrv.EscSqlValue(dvTarget[i][COL_PATH].ToString()));
            DataRow[] drsMatched = dsReference.Tables[0].Select(selectStm, @"Path DESC");
            // Only the first matching base row is paired with the target row; any further
            // duplicates are ignored.
            if (drsMatched.Length == 0)
            {
              AddRowToTable(dvTarget[i].Row, addColsTarget, null, addColsReference);
            }
            else
            {
              AddRowToTable(dvTarget[i].Row, addColsTarget, drsMatched[0], addColsReference);
            }
          }
          else
          {
            AddRowToTable(dvTarget[i].Row, addColsTarget, null, addColsReference);
          }
        }
      }

      // Check and add settings that only exist in the base
      if (dvReference != null)
      {
        _BaseHasBIOSSettings = dvReference.Count > 0;

        for (int i = 0; i < dvReference.Count; i++)
        {
          string selectStm = string.Format(@"{0} = '{1}' AND {2} = '{3}'", COL_NAME, TRSrv.EscSqlValue(dvReference[i][COL_NAME].ToString()),
                                                    COL_PATH, TRSrv.EscSqlValue(dvReference[i][COL_PATH].ToString()));
          // Searches DT, which already holds the target rows (and, when merging, earlier rows), so
          // only base settings with no existing Name/Path row are added as OnlyInBase. For two
          // identical base rows, the first adds a row and the second then finds it and is skipped.
          DataRow[] drs = DT.Select(selectStm, @"Path DESC");
          if (drs.Length == 0)
          {
            AddRowToTable(null, addColsTarget, dvReference[i].Row, addColsReference);
          }
        }
      }
      // Also returns true when neither side produced a usable view.
      return true;
    }

    public override void GetRecommendations()
    {
      Logger.Default.WriteLine("Setting up recommendations for BIOS Settings");
      base.GetRecommendations();
    }
    #endregion

    /// <summary>
    /// Follows the nested relations BIOSSetting_ValueList and then ValueList_Value from the row. It
    /// returns column 0 of every Value row under the first ValueList child. It returns null when
    /// either relation or its child rows are missing.
    /// </summary>
    private string[] SetPossibleValues(DataRow row)
    {      
      foreach (DataRelation drel in row.Table.ChildRelations)
      {
        if (drel.RelationName == @"BIOSSetting_ValueList")
        {
          DataRow[] drVals = row.GetChildRows(drel);
          if (drVals.Length == 0) break;
          foreach (DataRelation drel1 in drVals[0].Table.ChildRelations)
          {
            if (drel1.RelationName == @"ValueList_Value")
            {
              DataRow[] drVal = drVals[0].GetChildRows(drel1);
              if (drVal.Length == 0) break;
              List<string> possibleValues = new List<string>();
              foreach (DataRow dr in drVal) possibleValues.Add(dr[0].ToString());
              return possibleValues.ToArray();
            }
          }
          break;
        }
      }
      return null;
    }

    #region Private Methods

    /// <summary>
    /// Builds one result row from a target row, a base row, or both. The base is copied first and
    /// the target second, so target values for Name, Path, Value, Class and the flags win when both
    /// exist. A value of -1 in an int flag column means the source gave no value.
    /// </summary>
    private void AddRowToTable(DataRow drTarget, AdditionalColumns additionalColumnsTarget, DataRow drBase, AdditionalColumns additionalColumnsBase)
    {
      DataRow dr = DT.NewRow();
      dr[@"CompareResultType"] = CompareResultType.BothSame;
      dr[COL_VALUE_TARGET] = string.Empty;
      dr[COL_VALUE_BASE] = string.Empty;
      dr[COL_POSSIBLE_VALUES_TARGET] = null;
      dr[COL_POSSIBLE_VALUES_BASE] = null;
      dr[COL_CLASS] = string.Empty;
      dr[COL_DISPLAYINUI] = -1;
      dr[COL_ISREADONLY] = -1;
      dr[COL_REQUIRESPHYSICALPRESENCE] = -1;
      if (drBase != null)
      {
        dr[COL_NAME] = drBase[COL_NAME];
        dr[COL_PATH] = drBase[COL_PATH];
        dr[COL_VALUE] = drBase[COL_VALUE];
        dr[COL_VALUE_BASE] = drBase[COL_VALUE];
        dr[COL_POSSIBLE_VALUES_BASE] = SetPossibleValues(drBase);
        if (additionalColumnsBase.HasClass)
        {
          dr[COL_CLASS] = drBase[COL_CLASS];
        }
        if (additionalColumnsBase.HasDisplayInUI && drBase[COL_DISPLAYINUI] != DBNull.Value)
        {
          dr[COL_DISPLAYINUI] = drBase[COL_DISPLAYINUI];
        }
        if (additionalColumnsBase.HasIsReadOnly && drBase[COL_ISREADONLY] != DBNull.Value)
        {
          dr[COL_ISREADONLY] = drBase[COL_ISREADONLY];
        }
        if (additionalColumnsBase.HasRequiresPhysicalPresence && drBase[COL_REQUIRESPHYSICALPRESENCE] != DBNull.Value)
        {
          dr[COL_REQUIRESPHYSICALPRESENCE] = drBase[COL_REQUIRESPHYSICALPRESENCE];
        }
        if (drTarget == null)
        {
          dr[@"CompareResultType"] = CompareResultType.OnlyInBase;
        }
      }
      if (drTarget != null)
      {
        dr[COL_NAME] = drTarget[COL_NAME];
        dr[COL_PATH] = drTarget[COL_PATH];
        dr[COL_VALUE] = drTarget[COL_VALUE];
        dr[COL_VALUE_TARGET] = drTarget[COL_VALUE];
        dr[COL_POSSIBLE_VALUES_TARGET] = SetPossibleValues(drTarget);
        if (additionalColumnsTarget.HasClass)
        {
          dr[COL_CLASS] = drTarget[COL_CLASS];
        }
        if (additionalColumnsTarget.HasDisplayInUI && drTarget[COL_DISPLAYINUI] != DBNull.Value)
        {
          dr[COL_DISPLAYINUI] = drTarget[COL_DISPLAYINUI];
        }
        if (additionalColumnsTarget.HasIsReadOnly && drTarget[COL_ISREADONLY] != DBNull.Value)
        {
          dr[COL_ISREADONLY] = drTarget[COL_ISREADONLY];
        }
        if (additionalColumnsTarget.HasRequiresPhysicalPresence && drTarget[COL_REQUIRESPHYSICALPRESENCE] != DBNull.Value)
        {
          dr[COL_REQUIRESPHYSICALPRESENCE] = drTarget[COL_REQUIRESPHYSICALPRESENCE];
        }
        if (drBase == null)
        {
          dr[@"CompareResultType"] = CompareResultType.OnlyInTarget;
        }
      }
      // A row can still be BothSame here only when both source rows were given, so both are
      // non-null below.
      if ((CompareResultType)dr[@"CompareResultType"] == CompareResultType.BothSame)
      {
        // Values are compared as exact strings. For example, target "Enable" against base
        // "Disable" stores the joined text in Value and marks the row BothDiff.
        if (drBase[COL_VALUE].ToString() != drTarget[COL_VALUE].ToString())
        {
          dr[COL_VALUE] = CompareResult.JoinTargetAndReference(drTarget[COL_VALUE].ToString(), drBase[COL_VALUE].ToString());
          dr[@"CompareResultType"] = CompareResultType.BothDiff;
        }
      }
      string[] GeneralInfoNames = { @"system bios version", @"bios version & date", @"bios date", @"product name", @"asset tracking number", @"ownership tag" };
      // Hidden settings (DisplayInUI ≤ 0, including the -1 default), read-only settings and
      // password-class settings are excluded. The exception is a name in GeneralInfoNames when
      // FromHP is false. For example, a read-only "System BIOS Version" stays compared when FromHP
      // is false. NotCompared also overrides OnlyInBase, OnlyInTarget and BothDiff.
      if ((int)dr[COL_DISPLAYINUI] <= 0 || (int)dr[COL_ISREADONLY] > 0 || dr[COL_CLASS].ToString().CompareTo(CLASS_HPBIOS_PASSWORD) == 0)
      {
        if (TRSrv.ReferenceGeneralInfo.FromHP || !GeneralInfoNames.Contains(dr[COL_NAME].ToString().ToLower()))
        {
          dr[@"CompareResultType"] = CompareResultType.NotCompared;
        }
      }
      // Paths containing any of these fragments, compared in lower case, are excluded under the
      // same exception.
      string[] sPathPreNames = { @"file\system information", @"main\system information", @"security\system ids" };
      foreach (string s in sPathPreNames)
      {
        if (dr[COL_PATH].ToString().ToLower().Contains(s))
        {
          if (TRSrv.ReferenceGeneralInfo.FromHP || !GeneralInfoNames.Contains(dr[COL_NAME].ToString().ToLower()))
          {
            dr[@"CompareResultType"] = CompareResultType.NotCompared;
          }
        }
      }
      // Names containing any of these fragments are excluded under the same exception.
      string[] sNamePreNames = { @"mpm counter", @"mpm lock readiness", @"manufacturing programming mode", @"manufacturing error log", @"clear manufacturing error log",
                                 @"apply custom defaults and exit", @"apply factory defaults and exit", @"save custom defaults", @"save factory defaults", @"restore security settings to factory defaults",
                                 @"fingerprint reset on reboot", @"update to test uuid"};
      foreach (string s in sNamePreNames)
      {
        if (dr[COL_NAME].ToString().ToLower().Contains(s))
        {
          if (TRSrv.ReferenceGeneralInfo.FromHP || !GeneralInfoNames.Contains(dr[COL_NAME].ToString().ToLower()))
          {
            dr[@"CompareResultType"] = CompareResultType.NotCompared;
          }
        }
      }

      DT.Rows.Add(dr);
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Rebuilds ResultsHtml on every call. Only the mismatch count changes colour; Added and
    /// Missing always use InfoColor. A tooltip becomes visible only when its count is a number
    /// other than 0. For example, when _BaseHasBIOSSettings is false, all counts read
    /// NOT_APPLICABLE, every tooltip is collapsed and MismatchedColor stays OkColor.
    /// </summary>
    public SummaryDisplay GetSummary(WorkFlowType workFlow)
    {
      Statistic statistic = GetStatistics();
      ResultsHtml = new StringBuilder();

      var dispValues = new SummaryDisplay
      {
        MismatchedCount = _BaseHasBIOSSettings ? (statistic.Mismatch == "" ? "0" : statistic.Mismatch) : Strings.NOT_APPLICABLE,
        AddedSettingCount = _BaseHasBIOSSettings ? (statistic.Added == "" ? "0" : statistic.Added) : Strings.NOT_APPLICABLE,
        MissingSettingCount = _BaseHasBIOSSettings ? (statistic.Missing == "" ? "0" : statistic.Missing) : Strings.NOT_APPLICABLE,
        AddedMissingColor = TRBase.InfoColor
      };

      dispValues.MismatchedColor = TRBase.OkColor;
      dispValues.MismatchedTooltip = null;
      dispValues.MismatchedTooltipVisibility = Visibility.Collapsed;
      if (!string.IsNullOrEmpty(dispValues.MismatchedCount) && dispValues.MismatchedCount != Strings.NOT_APPLICABLE && dispValues.MismatchedCount != @"0")
      {
        dispValues.MismatchedColor = TRBase.InfoColor;
        dispValues.MismatchedTooltip = Strings.BIOS_SETTINGS_MISMATCHED_TOOLTIP;
        dispValues.MismatchedTooltipVisibility = Visibility.Visible;
      }
      dispValues.AddedSettingTooltip = null;
      dispValues.AddedSettingTooltipVisibility = Visibility.Collapsed;
      if (!string.IsNullOrEmpty(dispValues.AddedSettingCount) && dispValues.AddedSettingCount != Strings.NOT_APPLICABLE && dispValues.AddedSettingCount != @"0")
      {
        dispValues.AddedSettingTooltip = Strings.BIOS_SETTINGS_ADDED_TOOLTIP;
        dispValues.AddedSettingTooltipVisibility = Visibility.Visible;
      }
      dispValues.MissingSettingTooltip = null;
      dispValues.MissingSettingTooltipVisibility = Visibility.Collapsed;
      if (!string.IsNullOrEmpty(dispValues.MissingSettingCount) && dispValues.MissingSettingCount != Strings.NOT_APPLICABLE && dispValues.MissingSettingCount != @"0")
      {
        dispValues.MissingSettingTooltip = Strings.BIOS_SETTINGS_MISSING_TOOLTIP;
        dispValues.MissingSettingTooltipVisibility = Visibility.Visible;
      }

      // Appends three HTML rows in this order: Mismatched, Added, Missing.
      ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.MISMATCHED, ReportHTML.ItemColor(dispValues.MismatchedColor), dispValues.MismatchedCount);
      ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.ADDED, ReportHTML.ItemColor(dispValues.AddedMissingColor), dispValues.AddedSettingCount);
      ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.MISSING, ReportHTML.ItemColor(dispValues.AddedMissingColor), dispValues.MissingSettingCount);

      return dispValues;
    }
    #endregion

    #region Private methods

    private DataTable CreateResultsTable()
    {
      // The possible-value columns hold string arrays, and the flag columns are ints so that -1
      // can mark a missing value.
      DataColumn[] cols = { new DataColumn(COL_NAME, typeof(string)), new DataColumn(COL_PATH, typeof(string)), new DataColumn(COL_CLASS, typeof(string)),
                            new DataColumn(COL_VALUE, typeof(string)), new DataColumn(COL_VALUE_TARGET, typeof(string)), new DataColumn(COL_VALUE_BASE, typeof(string)),
                            new DataColumn(COL_POSSIBLE_VALUES_TARGET, typeof(string[])), new DataColumn(COL_POSSIBLE_VALUES_BASE, typeof(string[])), 
                            new DataColumn(COL_DISPLAYINUI, typeof(int)), new DataColumn(COL_ISREADONLY, typeof(int)), new DataColumn(COL_REQUIRESPHYSICALPRESENCE, typeof(int)) };
      return CreateResultsTable(cols, false, false);
    }

    /// <summary>
    /// Counts DT rows by the int value of CompareResultType. BothSame and NotCompared rows are not
    /// counted. OverallResult is set to Good whatever the counts are.
    /// </summary>
    private Statistic GetStatistics()
    {
      int missing = this.DT.Select(@"CompareResultType = " + ((int)CompareResultType.OnlyInBase).ToString()).Length;
      int added = this.DT.Select(@"CompareResultType = " + ((int)CompareResultType.OnlyInTarget).ToString()).Length;
      int mismatch = this.DT.Select(@"CompareResultType = " + ((int)CompareResultType.BothDiff).ToString()).Length;

      Statistic result = new Statistic
      {
        Mismatch = mismatch == 0 ? "" : mismatch.ToString(),
        Added = added == 0 ? "" : added.ToString(),
        Missing = missing == 0 ? "" : missing.ToString()
      };
      this.OverallResult = CompareResultOverallType.Good;

      return result;
    }

    /// <summary>
    /// Only Tables[0] is used. All four flags are set to false first because an out struct must be
    /// fully assigned on every path. The method returns null unless Name, Path and Value all exist.
    /// </summary>
    public static DataView GetDataView(DataSet ds, out AdditionalColumns additionalCols, string sort = DEFAULT_DATA_SORT)
    {
      DataView dataView = null;

      additionalCols.HasDisplayInUI = false;
      additionalCols.HasIsReadOnly = false;
      additionalCols.HasClass = false;
      additionalCols.HasRequiresPhysicalPresence = false;

      if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
      {
        if (ds.Tables[0].Columns.Contains(COL_NAME) && 
            ds.Tables[0].Columns.Contains(COL_PATH) && 
            ds.Tables[0].Columns.Contains(COL_VALUE))
        {
          dataView = new DataView(ds.Tables[0], string.Empty, sort, DataViewRowState.CurrentRows);

          additionalCols.HasDisplayInUI = ds.Tables[0].Columns.Contains(COL_DISPLAYINUI);
          additionalCols.HasIsReadOnly = ds.Tables[0].Columns.Contains(COL_ISREADONLY);
          additionalCols.HasClass = ds.Tables[0].Columns.Contains(COL_CLASS);
          additionalCols.HasRequiresPhysicalPresence = ds.Tables[0].Columns.Contains(COL_REQUIRESPHYSICALPRESENCE);
        }
      }
      return dataView;
    }

    /// <summary>
    /// Finds the first DT row whose Name matches, ignoring case. A null value or path matches
    /// anything, but an empty string matches only empty text. The value is compared against
    /// ValueTarget, so a base-only row matches only the value "". A null or empty name returns
    /// null.
    /// </summary>
    public DataRow Find(string name, string value, string path)
    {
      if (!string.IsNullOrEmpty(name))
      {
        foreach (DataRow row in DT.Rows)
        {
          if (string.Compare(row[COL_NAME].ToString(), name, true) == 0)
          {
            if (value == null || string.Compare(row[COL_VALUE_TARGET].ToString(), value, true) == 0)
            {
              if (path == null || string.Compare(row[COL_PATH].ToString(), path, true) == 0)
              {
                return row;
              }
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Uses the same Name and Path matching as Find. A null possibleValue returns true as soon as a
    /// row matches. Otherwise the value must appear in the target's possible-value list, compared
    /// case-sensitively, and the scan continues to later rows until one does.
    /// </summary>
    public bool IsPossibleValue(string name, string possibleValue, string path)
    {
      if (!string.IsNullOrEmpty(name))
      {
        foreach (DataRow row in DT.Rows)
        {
          if (string.Compare(row[COL_NAME].ToString(), name, true) == 0)
          {
            if (path == null || string.Compare(row[COL_PATH].ToString(), path, true) == 0)
            {
              if (possibleValue == null) return true;
              string[] values = row[COL_POSSIBLE_VALUES_TARGET] == DBNull.Value ? null : (string[])row[COL_POSSIBLE_VALUES_TARGET];
              if (values != null && values.Contains(possibleValue))
              {
                return true;
              }
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns ValueTarget, which is an empty string for a base-only row, or null when no row has a
    /// serial-number name.
    /// </summary>
    public string TargetSerialNumber
    {
      get
      {
        foreach (DataRow row in DT.Rows)
        {
          if (SerialNumberNames.Contains(row[COL_NAME].ToString()))
          {
            return row[COL_VALUE_TARGET].ToString();
          }
        }
        return null;
      }
    }

    public static bool IsBIOSVersion(DataRow row)
    {
      // A DBNull name becomes an empty string after ToString and is rejected by the empty check
      // that follows.
      if (row == null || !row.Table.Columns.Contains(COL_NAME) || row[COL_NAME] == null) return false;
      string name = row[COL_NAME].ToString();
      if (string.IsNullOrEmpty(name)) return false;
      foreach (string bvName in BIOSVersionNames)
      {
        if (name == bvName)
          return true;
      }
      return false;
    }

    public static bool IsSetupPassword(string name)
    {
      return !string.IsNullOrEmpty(name) && SetupPasswordNames.Any(n => name == n);
    }

    /// <summary>
    /// Keeps the first space-separated token. If that token has at least three dot fields and the
    /// first three parse as ints, verFeature gets the first field and the text after the first dot
    /// is returned. For example, "2.10.3 rev" gives "10.3" and verFeature 2. Otherwise the token
    /// comes back with verFeature -1.
    /// </summary>
    public static string MajorMinorFromCVA(string cvaVer, out int verFeature)
    {
      verFeature = -1;
      string[] verGroups = cvaVer.Split(new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (verGroups.Length > 0) cvaVer = verGroups[0];
      string[] verFields = cvaVer.Split(new char[] { '.' });
      if (verFields != null && verFields.Length >= 3)
      {
        int major = 0, minor = 0, family = 0;
        if (int.TryParse(verFields[0], out major) && int.TryParse(verFields[1], out minor) && int.TryParse(verFields[2], out family))
        {
          int pos = cvaVer.IndexOf('.');
          verFeature = major;
          cvaVer = cvaVer.Substring(pos + 1);
        }
      }
      return cvaVer;
    }

    /// <summary>
    /// Reads both fields as hexadecimal and writes them as two-digit decimals, so "0A.1F" becomes
    /// "10.31". Input without exactly two fields, or with fields that fail to parse or come out
    /// negative, is returned unchanged. Empty input returns an empty string.
    /// </summary>
    public static string MajorMinorVersionToDecimal(string majorMinorVer)
    {
      if (string.IsNullOrEmpty(majorMinorVer)) return string.Empty;
      string[] fields = majorMinorVer.Split(new char[] { '.' });
      if (fields.Length != 2) return majorMinorVer;
      int major = -1, minor = -1;
      try
      {
        major = Convert.ToInt32(fields[0], 16);
        minor = Convert.ToInt32(fields[1], 16);
      }
      catch
      {
        major = minor = -1;
      }
      if (major >= 0 && minor >= 0)
      {
        return major.ToString("D2") + @"." + minor.ToString("D2");
      }
      return majorMinorVer;
    }

    /// <summary>
    /// Inverse of MajorMinorVersionToDecimal: reads decimal fields and writes two-digit hex, so
    /// "10.31" becomes "0A.1F". Input without two valid non-negative fields is returned unchanged.
    /// </summary>
    public static string MajorMinorVersionToHex(string majorMinorVer)
    {
      if (string.IsNullOrEmpty(majorMinorVer)) return string.Empty;
      string[] fields = majorMinorVer.Split(new char[] {'.' });
      if (fields.Length != 2) return majorMinorVer;
      int major = -1, minor = -1;
      try
      {
        major = Convert.ToInt32(fields[0]);
        minor = Convert.ToInt32(fields[1]);
      }
      catch
      {
        major = minor = -1;
      }
      if (major >= 0 && minor >= 0)
      {
        return major.ToString("X2") + @"." + minor.ToString("X2");
      }
      return majorMinorVer;
    }
    #endregion
  }
}
