/*
 * Abstract base holding the recommendation list, where each recommendation is tied to a solution
 * package through a DataRow. SetInfo stores the captured system sections and lets the subclass
 * build Items and return a comparer. It then creates the DT table, and Finalize removes
 * duplicates, applies knowledge-base ignores, and builds the grouped, sorted and filtered
 * ItemsView before evaluating dependencies. After that, Add can append extra rows through DT, the
 * Check methods change IsSelected, and SetupInstallSequencePerKB ranks the selected items.
 * BuildHtmlResults walks ItemsView into ResultsHtml, which ResultsInHtml returns. Subclasses
 * supply the comparer, sorting, filter and per-row HTML.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{


  public abstract class Recommendations
  {
    public enum SelectComponentsOption { SelectComponents = -1, All = 0 };

    /// <summary>
    /// Column span used by the full-width HTML rows: category separators and advisories.
    /// </summary>
    public readonly int NUM_COLS = 9;

    /// <summary>
    /// Rebuilt from scratch by BuildHtmlResults. The subclass row builders append to it.
    /// </summary>
    protected StringBuilder ResultsHtml;
    protected bool SetBIOSAdminPasswordRequiredInSolution;

    /// <summary>
    /// Property name the view groups by in Finalize.
    /// </summary>
    public static string PROP_NAME_CATEGORY = "Category";
    protected static string PROP_NAME_CATEGORY_INT = "CategoryInt";
    protected static string PROP_NAME_SOLUTION_URI_TEXT = "SolutionUriText";
    protected static string PROP_NAME_SOFTPAQ_ID_AS_INT = "SoftpaqIdAsInt";
    protected static string PROP_NAME_IMAGE_ID = "ImageId";
    protected static string PROP_NAME_COMPONENT = "Component";

    public static int SOFTPAQ_5_DIGIT_LENGTH = 7;

    private static bool _UseFTP = false;
    private static bool _UseAWS = false;

    public delegate void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked);
    public event CheckedUncheckedEventHandler CheckedUnchecked;


    public Recommendations()
    {
      this.Workflow = WorkFlowType.Unknown;
    }

    /// <summary>
    /// These flags are static, so the last constructor call sets them for every instance.
    /// </summary>
    public Recommendations(bool useFTP, bool useAWS)
        : this()
    {
      _UseFTP = useFTP;
      _UseAWS = useAWS;
    }

    public bool Contains(SolutionSoftpaq sol)
    {
      // A null solution gives false. Otherwise the result is true if any recommendation reports
      // that it contains the solution.
      return (sol != null && (this.Items.Where(r => r.Contains(sol)).Count() > 0));
    }

    public Recommendations Clone()
    {
      // MemberwiseClone is shallow, so the clone shares Items, DT, ItemsView and the captured
      // sections with the original.
      return (Recommendations)this.MemberwiseClone();
    }

    /// <summary>
    /// Adds only the incoming recommendations that the comparer finds no match for in Items. This
    /// Items and the argument must not be null.
    /// </summary>
    public void Merge(Recommendations recommendations)
    {
      if (recommendations.Items != null)
      {
        RecommendationComparer comparer = new RecommendationComparer(false, false);
        foreach (Recommendation recommendation in recommendations.Items)
        {
          if (!this.Items.Contains(recommendation, comparer))
          {
            this.Items.Add(recommendation);
          }
        }
      }
    }

    /// <summary>
    /// Matches the package id without regard to case. Recommendations with no solution, or with an
    /// empty id, are skipped.
    /// </summary>
    public List<SolutionSoftpaq> FindAll(string solId)
    {
      List<SolutionSoftpaq> solutions = new List<SolutionSoftpaq>();
      foreach (Recommendation r in this.Items)
      {
        SolutionSoftpaq sol = Solutions.GetSolution(r);
        if (sol != null)
        {
          if (!string.IsNullOrEmpty(sol.Info.Id) && String.Compare(solId, sol.Info.Id, true) == 0)
          {
            solutions.Add(sol);
          }
        }
      }
      return solutions;
    }

    /// <summary>
    /// Every field filled in the knowledge-base entry must match, and empty fields act as
    /// wildcards. Category is a prefix test after removing spaces and lowercasing. For example, KB
    /// "Network" matches "Network Driver", because "network" is a prefix of "networkdriver". The
    /// other fields must be equal, ignoring case.
    /// </summary>
    bool SolutionSoftpaqMatchesInstallSequenceKB(SolutionSoftpaq sol, KBInstallSequence insSeq)
    {
      Boolean match = true;
      if (match && !string.IsNullOrEmpty(insSeq.Softpaq.Id))
      {
        match = !string.IsNullOrEmpty(sol.Info.Id) && String.Compare(insSeq.Softpaq.Id, sol.Info.Id, true) == 0;
      }

      if (match && !string.IsNullOrEmpty(insSeq.Softpaq.Name))
      {
        match = !string.IsNullOrEmpty(sol.Info.Name) && String.Compare(insSeq.Softpaq.Name, sol.Info.Name, true) == 0;
      }

      if (match && !string.IsNullOrEmpty(insSeq.Softpaq.Category))
      {
        match = !string.IsNullOrEmpty(sol.Info.Category) && sol.Info.Category.Replace(" ", string.Empty).ToLower().StartsWith(insSeq.Softpaq.Category.Replace(" ", string.Empty).ToLower());
      }

      if (match && !string.IsNullOrEmpty(insSeq.Softpaq.Vendor))
      {
        match = !string.IsNullOrEmpty(sol.Info.Vendor) && String.Compare(insSeq.Softpaq.Vendor, sol.Info.Vendor, true) == 0;
      }

      if (match && !string.IsNullOrEmpty(insSeq.Softpaq.Version))
      {
        match = !string.IsNullOrEmpty(sol.Info.Version) && String.Compare(insSeq.Softpaq.Version, sol.Info.Version, true) == 0;
      }
      return match;
    }

    /// <summary>
    /// Nothing is reset when Items or the KB install sequences are null.
    /// </summary>
    public void SetupInstallSequencePerKB()
    {
      if (this.Items != null && Common.KnowledgeBase.Items.InstallSequences != null)
      {
        foreach (Recommendation r in this.Items)
        {
          // Unselected items, and items without a solution, end with sequence 0.
          r.InstallSequence = 0;
          if (r.IsSelected)
          {
            SolutionSoftpaq sol = Solutions.GetSolution(r);
            if (sol != null)
            {
              // Selected items start at a very low baseline and take the largest matching KB
              // sequence. For example, matches with 10 and 30 give 30, and an item with no match
              // stays at the baseline.
              r.InstallSequence = int.MinValue + 50;
              foreach(KBInstallSequence ins in Common.KnowledgeBase.Items.InstallSequences)
              {
                if((ins.Softpaq != null) && SolutionSoftpaqMatchesInstallSequenceKB(sol,ins))
                {
                  r.InstallSequence = Math.Max(ins.Sequence, r.InstallSequence);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Nothing is marked when the KB lists no packages. The Softpaqs array must not be null.
    /// </summary>
    protected void IgnoreRecommendationsPerKB(IEnumerable<Recommendation> distinctRecommendations)
    {
      var kbSoftpaqs = Common.KnowledgeBase.Items.Softpaqs;
      if (kbSoftpaqs.Length > 0)
      {
        foreach (Recommendation recommendation in distinctRecommendations)
        {
          recommendation.SetIgnoreFromKB(kbSoftpaqs, Workflow);
        }
      }
    }

    protected void IgnoreNonactionableRecommendations(IEnumerable<Recommendation> distinctRecommendations)
    {
      foreach (Recommendation recommendation in distinctRecommendations)
      {
        recommendation.SetIgnoreNonActionable();
      }
    }

    /// <summary>
    /// When the row has no solution, sol is null and the recommendation is left untouched.
    /// </summary>
    protected void SetupSoftpaqInfo(DataRow resultRow, Recommendation recommendation, out SolutionSoftpaq sol, bool attachSolutionToRecommendation = true)
    {
      sol = Solutions.GetSolution(resultRow);
      if (sol != null)
      {
        recommendation.SetSoftpaqInfo(sol);
        if (attachSolutionToRecommendation)
        {
          sol.AttachTo(recommendation);
        }
      }
    }

    protected void SetupSoftpaqInfo(DataRow resultRow, Recommendation recommendation, bool attachSolutionToRecommendation = true)
    {
      SolutionSoftpaq sol;
      SetupSoftpaqInfo(resultRow, recommendation, out sol, attachSolutionToRecommendation);
    }

    /// <summary>
    /// Wraps bare update info in a new package object, then adds it like any other package.
    /// </summary>
    public Recommendation Add(Solution.UpdateInfo updateInfo, RecommendationCategory recommendationCategory, CompareResultType cmpResultType = CompareResultType.OnlyInBase)
    {
      SolutionSoftpaq sol = new SolutionSoftpaq(Solution.SolutionType.Softpaq, null, null, null);
      sol.Info = updateInfo;
      return Add(sol, recommendationCategory, cmpResultType);
    }

    /// <summary>
    /// DT must already exist, which means AdditionalRecommendations has run. The order matters
    /// here. Package info is copied without attaching, OnNewRecommendation adds the item to Items,
    /// and the package is attached only after that.
    /// </summary>
    public Recommendation Add(SolutionSoftpaq sol, RecommendationCategory recommendationCategory, CompareResultType cmpResultType = CompareResultType.OnlyInBase)
    {
      DataRow row = this.DT.NewRow();
      List<SolutionSoftpaq> dtSoluitions = new List<SolutionSoftpaq>();
      Recommendation r;

      RecommendationType recommendationType = RecommendationTypeFromCompareResultType(cmpResultType);
      bool isReleaseTypeCritical = sol.IsReleaseTypeCritical;
      dtSoluitions.Add(sol);
      row["Solutions"] = dtSoluitions;
      row["CompareResultType"] = cmpResultType;
      row["Recommendation"] = (int)recommendationType;

      r = new Recommendation(row, recommendationCategory, sol.Info.Name, sol.Info.Version);
      // The comment text is chosen in this order: add-type recommendations get "install
      // recommended", critical releases get "update critical", and anything else gets "update
      // recommended".
      r.Comments = RecommendationTypeMethods.IsAdd(recommendationType) ? Strings.HP_INSTALL_RECOMMENDED : isReleaseTypeCritical ? Strings.HP_UPDATE_CRITICAL : Strings.HP_UPDATE_RECOMMENDED;
      r.ImageId = cmpResultType;

      SetupSoftpaqInfo(row, r, false);
      OnNewRecommendation(r, recommendationType);
      sol.AttachTo(r);
      return r;
    }

    /// <summary>
    /// For example, the default OnlyInBase has no case in ToRecommendationType, so it gives None,
    /// which is not Unknown and is kept.
    /// </summary>
    public static RecommendationType RecommendationTypeFromCompareResultType(CompareResultType cmpResultType)
    {
      RecommendationType recommendationType = CompareResultTypeMethods.ToRecommendationType(cmpResultType);
      if (recommendationType == RecommendationType.Unknown)
      {
        recommendationType = RecommendationType.AddRecommended;
      }
      return recommendationType;
    }

    /// <summary>
    /// Replaces DT with a new three-column table. SetInfo calls it after the subclass has built
    /// Items and before Finalize.
    /// </summary>
    protected virtual void AdditionalRecommendations()
    {
      DT = new DataTable();
      DataColumn[] columns = {
                                new DataColumn("Recommendation", typeof(int)),
                                new DataColumn("CompareResultType", typeof(int)),
                                new DataColumn("Solutions", typeof(List<SolutionSoftpaq>)),
                            };
      DT.Columns.AddRange(columns);
    }

    /// <summary>
    /// Subclasses that override this must still add the item to Items, or it never appears.
    /// </summary>
    protected virtual void OnNewRecommendation(Recommendation newRecommendation, RecommendationType recommendationType)
    {
      newRecommendation.RecommendationType = recommendationType;
      newRecommendation.SetCategorySortOrder();
      Items.Add(newRecommendation);
    }

    /// <summary>
    /// Returns whether any handler was attached to receive the change.
    /// </summary>
    public bool OnCheckedUnchecked(Recommendation recommendation, bool isChecked)
    {
      if (CheckedUnchecked != null)
      {
        CheckedUnchecked(this, recommendation, isChecked);
        return true;
      }

      return false;
    }

    /// <summary>
    /// A null check means: if any included item in the category is selected, select all of them,
    /// otherwise clear all. For example, one of three items selected with null selects all three.
    /// </summary>
    public void Check(RecommendationCategory category, Nullable<bool> check)
    {
      bool isChecked = check.HasValue ? check.Value : false;
      if (!check.HasValue)
      {
        this.Items.Where(r => this.IncludeInRecommendations(r) && r.Category.IsEqualTo(category)).ToList().ForEach(r => { if (r.IsSelected) { isChecked = true; } });
      }

      this.Items.Where(r => this.IncludeInRecommendations(r) && r.Category.IsEqualTo(category)).ToList().ForEach(r => r.IsSelected = isChecked);
    }

    /// <summary>
    /// With uwpOnly set, every non-UWP item is cleared. Otherwise every UWP item is cleared, along
    /// with the non-UWP items that share a package number with any UWP item. This method never
    /// selects anything.
    /// </summary>
    public void CheckUwp(bool uwpOnly = true)
    {
      var filteredItems = this.Items.Where(r => r.IsUwp == false).ToList();
      if (uwpOnly == true)
      {
        filteredItems.ForEach(r => r.IsSelected = false);
      }
      else
      {
        var uwpItems = this.Items.Where(r => r.IsUwp == true).ToList();
        uwpItems.ForEach(r => r.IsSelected = false);
        var uwpSoftpaqList = new List<int>();
        uwpItems.ForEach(r => uwpSoftpaqList.Add(r.SoftpaqIdAsInt));
        filteredItems.Where(r => uwpSoftpaqList.Contains(r.SoftpaqIdAsInt)).ToList().ForEach(r => r.IsSelected = false);
      }
    }

    /// <summary>
    /// Same tri-state rule as the category overload, applied to every included item.
    /// </summary>
    public void CheckAll(Nullable<bool> check)
    {
      bool isChecked = check.HasValue ? check.Value : false;
      if (!check.HasValue)
      {
        this.Items.Where(r => this.IncludeInRecommendations(r)).ToList().ForEach(r => { if (r.IsSelected) { isChecked = true; } });
      }

      this.Items.Where(r => this.IncludeInRecommendations(r)).ToList().ForEach(r => r.IsSelected = isChecked);
    }

    /// <summary>
    /// Matches SolutionText or SolutionUriText by exact, case-sensitive equality.
    /// </summary>
    public void Check(string solId, Nullable<bool> check)
    {
      bool isChecked = check.HasValue ? check.Value : false;
      if (!check.HasValue)
      {
        this.Items.Where(r => ((r.SolutionText == solId) || r.SolutionUriText == solId)).ToList().ForEach(r => { if (r.IsSelected) { isChecked = true; } });
      }

      this.Items.Where(r => ((r.SolutionText == solId) || (r.SolutionUriText == solId))).ToList().ForEach(r => r.IsSelected = isChecked);
    }

    /// <summary>
    /// Selects recommended or critical items. Other items are cleared only when uncheckIfNot is set
    /// and are otherwise left as they are.
    /// </summary>
    public virtual void CheckRecommendedItems(bool uncheckIfNot = false)
    {
      this.Items.ToList().ForEach(r =>
      {
        if (RecommendationTypeMethods.IsRecommendedOrCritical(r.RecommendationType))
        {
          r.IsSelected = true;
        }
        else if (uncheckIfNot)
        {
          r.IsSelected = false;
        }
      });
    }
    /// <summary>
    /// Stops at the first selected item whose package needs the BIOS admin password. Unselected
    /// items are ignored.
    /// </summary>
    public bool IsBIOSAdminPasswordRequired()
    {
      bool isRequired = false;
      if (Items.IsNull())
        return isRequired;

      foreach (Recommendation recommendation in Items)
      {
        if (recommendation.IsSelected)
        {
          SolutionSoftpaq sol = Solutions.GetSolution(recommendation);
          if (sol != null && sol.BIOSAdminPasswordRequired == true)
          {
            isRequired = true;
            break;
          }
        }
      }
      return isRequired;
    }

    /// <summary>
    /// Walks the filtered, sorted view rather than all of Items, so ItemsView must already exist.
    /// </summary>
    protected virtual void EvaluateDependencies()
    {
      foreach (Recommendation r in this.ItemsView)
      {
        r.EvaluateDependencies(this);
      }
    }

    /// <summary>
    /// Entry point for a new comparison. The subclass SetInfo must fill Items, because Finalize
    /// enumerates it.
    /// </summary>
    public ICollectionView SetInfo(TRSystemInfo sysInfo, TRSecurityCenter securityCenter, TRSoftwareInstalled software, TRFirmware firmware, TRQFEs qfes, TRBIOSSettings biosSettings, TRDevices devicesInfo)
    {
      InfoSystem = sysInfo;
      InfoSecurity = securityCenter;
      InfoInstalledSoftware = software;
      InfoFirmware = firmware;
      InfoInstalledQFEs = qfes;
      InfoBIOSSettings = biosSettings;
      InfoDevices = devicesInfo;

      RecommendationComparer recComparer = SetInfo();
      AdditionalRecommendations();
      return Finalize(recComparer);
    }

    /// <summary>
    /// Recommendations dropped as duplicates have their result type set to 0 in their rows. The KB
    /// ignores and the non-actionable ignores apply only to the kept items. Items is then replaced
    /// by a new collection, so references to the old collection no longer follow it.
    /// </summary>
    protected virtual ICollectionView Finalize(RecommendationComparer recComparer)
    {
      IEnumerable<Recommendation> distinctRecommendations = this.Items.Distinct(recComparer);

      if (distinctRecommendations != null)
      {
        foreach (Recommendation recommendation in this.Items)
        {
          if (!distinctRecommendations.Contains(recommendation))
          {
            recommendation.DataContext["CompareResultType"] = 0;
          }
        }
        IgnoreRecommendationsPerKB(distinctRecommendations);
        IgnoreNonactionableRecommendations(distinctRecommendations);
        this.Items = new ObservableCollection<Recommendation>(distinctRecommendations);
      }

      // The view is built on the new Items and grouped by category. The subclass sorting and the
      // filter are applied before the dependency evaluation, which iterates the view.
      this.ItemsView = CollectionViewSource.GetDefaultView(this.Items);
      this.ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(PROP_NAME_CATEGORY));
      SetSorting();
      this.ItemsView.Filter = IncludeInRecommendations;

      KBDependencyItems.Set(this.ItemsView);
      EvaluateDependencies();

      return this.ItemsView;
    }

    public abstract void SetSorting(ListSortDirection sortDirection = ListSortDirection.Ascending);
    public abstract RecommendationComparer SetInfo();
    public abstract bool IncludeInRecommendations(object item);
    protected abstract void BuildHtmlResultsNewRow(Recommendation r, string component, string comments, string targetVersion, string referenceVersion, string softpaqLinks, bool ssmCompliant, bool dpbCompliant, string installationType, string installationNotes);

    /// <summary>
    /// Separator row spanning all NUM_COLS columns.
    /// </summary>
    protected virtual void BuildHtmlResultsNewCategory(string category)
    {
      this.ResultsHtml.AppendFormat("<tr><td colspan=\"{0}\" class=\"SolutionTableSeparator\">{1}</td></tr>\n", this.NUM_COLS, category);
    }


    #region Dependencies and Advisories
    /// <summary>
    /// Renders nested prerequisites as nested lists, with each link shown from DisplayNameLink. A
    /// mark appears only when IsMet is known and showCheckmarks is true, and nested levels always
    /// pass true.
    /// </summary>
    private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
    {
      string checkmark = "<span class=\"Good\">" + Common.ReportHTML.CHECKMARK + "</span>";
      string xmark = "<span class=\"Error\">" + Common.ReportHTML.XMARK + "</span>";

      if (deps == null)
        return;

      sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
      foreach (IComponentDependency dep in deps)
      {
        string displayName = dep.DisplayName;
        if (!string.IsNullOrEmpty(dep.DisplayNameLink))
        {
          displayName = string.Format("<a href=\"{0}\">{1}</a>", dep.DisplayNameLink, displayName);
        }
        sb.AppendFormat("<li>{0} {1}</li>", displayName, (dep.IsMet != null && showCheckmarks) ? (dep.IsMet == true ? checkmark : xmark) : string.Empty);
        if (dep.Dependencies != null)
        {
          BuildHtmlDependencies(sb, dep.Dependencies.ToArray(), true);
        }
      }
      sb.Append("</ul>");
    }
    /// <summary>
    /// Each advisory title links to its web page in a new tab when a link exists.
    /// </summary>
    private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs)
    {
      if (docs == null)
        return;

      sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
      foreach (CDSPlusDoc doc in docs)
      {
        string title = doc.FullTitle;
        string weblink = doc.WebLink();
        if (!string.IsNullOrEmpty(weblink))
        {
          title = String.Format("<a href=\"{0}\" target=\"_blank\">{1}</a>", weblink, title);
        }
        sb.AppendFormat("<li>{0}</li>", title);
      }
      sb.Append("</ul>");
    }
    /// <summary>
    /// Returns a header and list, or an empty string when there are no dependencies.
    /// BuildHtmlResults appends this to the component cell.
    /// </summary>
    protected virtual string BuildHtmlDependencies(Recommendation r, bool showCheckmarks = true)
    {
      if (r.Dependencies == null)
        return string.Empty;

      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Strings.LIST_HDR_PREREQUISITES);
      BuildHtmlDependencies(sb, r.Dependencies, showCheckmarks);
      return sb.ToString();
    }

    protected virtual void BuildHtmlAdvisoriesRow(Recommendation r)
    {
      if (r.Advisories != null)
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Strings.ADVISORIES);
        BuildHtmlAdvisories(sb, r.Advisories);
        this.ResultsHtml.AppendFormat("<tr><td colspan=\"{0}\">{1}</td></tr>", this.NUM_COLS, sb.ToString());
      }
    }
    #endregion

    /// <summary>
    /// Each content item becomes an indented sub-row that shows only its name and version.
    /// </summary>
    protected virtual void BuildHtmlContentRows(Recommendation r)
    {
      if (r.Contents == null || r.Contents.DPItems == null)
        return;

      foreach( Solution.UpdateInfoContent.DPItem contentItem in r.Contents.DPItems)
      {
        this.BuildHtmlResultsNewRow(r, string.Format("<div style=\"padding-left:20px\">{0}</div>",contentItem.Name), string.Empty, contentItem.Version, string.Empty, string.Empty, false, false, string.Empty, string.Empty);
      }
    }

    /// <summary>
    /// Follows the order of ItemsView, so a category header is written each time the category
    /// changes. Because the view is grouped by category, each category heading appears once. In
    /// silent mode only selected items are written. Each item produces a main row, then content
    /// rows, then an advisory row.
    /// </summary>
    public virtual void BuildHtmlResults(bool isSilent = false)
    {
      this.ResultsHtml = new StringBuilder();
      if (this.Items != null)
      {
        string currentCategory = string.Empty;
        string referenceVersion;
        string solutionInfo;
        foreach (Recommendation r in this.ItemsView)
        {
          if (this.IncludeInRecommendations(r))
          {
            if (!isSilent || r.IsSelected)
            {
              if (r.Category != currentCategory)
              {
                BuildHtmlResultsNewCategory(r.Category);
                currentCategory = r.Category;
              }
              referenceVersion = r.ReferenceVersion;
              // The reference version is linked only when both the URI and its text are non-empty.
              if (r.ReferenceVersionUri != null && !string.IsNullOrEmpty(r.ReferenceVersionUri.ToString()) && !string.IsNullOrEmpty(r.ReferenceVersionUriText))
              {
                referenceVersion = string.Format("<a href=\"{0}\" Target=\"_blank\">{1}</a>", r.ReferenceVersionUri, r.ReferenceVersionUriText);
              }
              solutionInfo = string.IsNullOrEmpty(r.SolutionText) ? string.Empty : r.SolutionText;
              if (!string.IsNullOrEmpty(r.SolutionUri))
              {
                solutionInfo = string.Format("<span class=\"softpaqId\"><a href=\"{0}\" Target=\"_blank\">{1}</a></span>", r.SolutionUri.Contains("://") ? r.SolutionUri : "https://" + r.SolutionUri, r.SolutionUriText);
              }
              if (!string.IsNullOrEmpty(r.SolutionReleaseNotesUri))
              {
                if (!string.IsNullOrEmpty(solutionInfo))
                {
                  solutionInfo += "&nbsp;&nbsp;&nbsp;";
                }
                solutionInfo += string.Format("<span class=\"releaseNotes\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>", r.SolutionReleaseNotesUri.Contains("://") ? r.SolutionReleaseNotesUri : "https://" + r.SolutionReleaseNotesUri, "Notes");
              }
              if (!string.IsNullOrEmpty(r.SolutionCVAUri))
              {
                if (!string.IsNullOrEmpty(solutionInfo))
                {
                  solutionInfo += "&nbsp;&nbsp;&nbsp;";
                }
                solutionInfo += string.Format("<span class=\"cvaField\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>", r.SolutionCVAUri.Contains("://") ? r.SolutionCVAUri : "https://" + r.SolutionCVAUri, "CVA");
              }
              // The UWP link is added only when some solution text or link is already present.
              if (r.IsUwp && !string.IsNullOrEmpty(Recommendation.UwpUrl) && !string.IsNullOrEmpty(solutionInfo))
              {
                solutionInfo += "&nbsp;&nbsp;&nbsp;";
                solutionInfo += string.Format("<span class=\"uwpField\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>", Recommendation.UwpUrl, Strings.APP_TYPE_UWP);
              }
              string installationNotes;
              string installationType;
              installationNotes = this.GetInstallationNotes(r);
              installationType = this.GetInstallationType(r);
              // Line breaks in the comments become HTML breaks.
              this.BuildHtmlResultsNewRow(r, r.Component + BuildHtmlDependencies(r), r.Comments == null ? string.Empty : r.Comments.Replace("\n", "<br />"), r.TargetVersion, referenceVersion, solutionInfo, r.SoftpaqSSMCompliantVisibility == Visibility.Visible, r.SoftpaqDPBCompliantVisibility == Visibility.Visible,
              installationType, installationNotes);
              BuildHtmlContentRows(r);
              BuildHtmlAdvisoriesRow(r);
            }
          }
        }
      }
    }

    /// <summary>
    /// Only InBoth, MemoryAddition and MemoryRemoval map to a label. Every other type gives an
    /// empty string.
    /// </summary>
    protected string GetReleaseTypeFromCompareResult(CompareResultType imageId)
    {
      string releaseType = string.Empty;
      switch (imageId)
      {
        case CompareResultType.InBoth:
          releaseType = Strings.RECOMMENDED;
          break;
        case CompareResultType.MemoryAddition:
          releaseType = Strings.OPTIONAL;
          break;
        case CompareResultType.MemoryRemoval:
          releaseType = Strings.WARNING;
          break;
      }

      return releaseType;
    }

    /// <summary>
    /// Only UWP items get the UWP install-notes link. All other items get an empty string.
    /// </summary>
    private string GetInstallationNotes(Recommendation r)
    {
      string installNotes = string.Format("<a href=\"{0}\" Target=\"_blank\">{1}</a>", Recommendation.UwpUrl, Strings.INSTALL_NOTES_UWP);
      if (!r.IsUwp)
      {
        return string.Empty;
      }
      return installNotes;
    }

    /// <summary>
    /// A missing package name gives an empty string. Otherwise the result depends on two flags: DPB
    /// and SSM give "both", DPB only gives "INF", SSM only gives "silent", and neither gives
    /// "none".
    /// </summary>
    private string GetInstallationType(Recommendation r)
    {
      string installType = string.Empty;
      if (string.IsNullOrEmpty(r.SoftpaqName))
      {
        installType = string.Empty;
      }
      else if (r.SoftpaqDPBCompliantVisibility == Visibility.Visible)
      {
        installType = (r.SoftpaqSSMCompliantVisibility == Visibility.Visible) ? Strings.INSTALL_TYPE_BOTH : Strings.INSTALL_TYPE_INF;
      }
      else
      {
        installType = (r.SoftpaqSSMCompliantVisibility == Visibility.Visible) ? Strings.INSTALL_TYPE_SILENT : Strings.INSTALL_TYPE_NONE;
      }
      return installType;
    }

    public static string AddProtocolToURI(string uri, Boolean useFTP)
    {
      if (!(string.IsNullOrEmpty(uri)))
      {
        if (uri.Contains("://") == false)
        {
          if (useFTP)
          {
            uri = "ftp://" + uri;
          }
          else
          {
            uri = "https://" + uri;
          }
        }
      }
      return uri;
    }

    public string ResultsInHtml
    {
      get
      {
        // Stays empty until BuildHtmlResults has run.
        if (this.ResultsHtml == null)
          return string.Empty;

        return this.ResultsHtml.ToString();
      }
    }

    /// <summary>
    /// Counts selected items whose package number is above zero. The view filter is not applied
    /// here.
    /// </summary>
    public int TotalItemsChecked
    {
      get
      {
        if (this.Items != null)
        {
          int result = 0;
          foreach (Recommendation recommendation in this.Items)
          {
            if (recommendation.IsSelected && recommendation.SoftpaqIdAsInt > 0)
            {
              result++;
            }
          }
          return result;
        }
        return 0;
      }
    }

    public WorkFlowType Workflow { get; protected set; }
    public TRSystemInfo InfoSystem { get; private set; }
    public TRSecurityCenter InfoSecurity { get; private set; }
    public TRSoftwareInstalled InfoInstalledSoftware { get; private set; }
    public TRFirmware InfoFirmware { get; private set; }
    public TRQFEs InfoInstalledQFEs { get; private set; }
    public TRBIOSSettings InfoBIOSSettings { get; private set; }
    public TRDevices InfoDevices { get; private set; }
    public ICollectionView ItemsView { get; protected set; }
    public ObservableCollection<Recommendation> Items { get; protected set; }
    public DataTable DT { get; private set; }
  }

}
