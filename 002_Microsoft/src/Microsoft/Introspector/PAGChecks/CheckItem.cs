/*
 * Builds one named check whose title, description, severity, category, guideline text, reference
 * list and comment templates come from a guideline looked up by the check's name. The lookup
 * happens in the constructor, in the assembly whose code created the item. Derived checks override
 * Check to examine a Project and record results in Violations and Comments. Reset clears those
 * results so the item can be run again.
 */
namespace Microsoft.Introspector.PAGChecks
{
	using System;
	using System.Collections.Generic;
	using System.Compiler;
	using System.Text;
	using System.Reflection;
	using System.Resources;

	public class CheckItem
	{
		#region Comment Keys
		public const string
			CommentKey1 = "Comment1", CommentKey2 = "Comment2", CommentKey3 = "Comment3",
			CommentKey4 = "Comment4", CommentKey5 = "Comment5", CommentKey6 = "Comment6",
			CommentKey7 = "Comment7", CommentKey8 = "Comment8", CommentKey9 = "Comment9",
			CommentKey10 = "Comment10", AdditionalCommentKey = "AdditionalComments";
		#endregion

		#region Defining Check Item
		public string Name;
		public CheckList checkList;
		public string Title;
		public string Description;
		public string Guideline;
		public string Category;
		public string Implementation;
		/// <summary>
		/// Keyed text templates for the Format and Get methods below; LoadResources replaces this
		/// empty dictionary with the guideline's own.
		/// </summary>
		public Dictionary<string, string> ReviewerComments;	//Comments to key subcheck
		public Dictionary<string, string> ViolationComments;
		public StringBuilder Comments;		//Reviewed Comment
		public StringBuilder Recommendations;
		public string References;
		public StringBuilder AdditionalComments;
		public bool Production = true;
		public bool IsEnabled = true;
		public bool MexEnabled;

		private Assembly Assembly;	// Assembly of the dll that implements the checks. 

		public List<Violation> Violations;

		public int ViolationCount;
		public bool EscapeFormatting;

		#region Severity
		public enum SeverityLevel
		{
			None,
			Warning,
			CriticalWarning,
			Error,
			CriticalError
		};

		public SeverityLevel Severity;
		/// <summary>
		/// True once a check has added at least one violation; Reset makes it false again.
		/// </summary>
		public bool IsConcern { get { return Violations.Count > 0; } }
		#endregion

		#endregion

		public CheckItem(string name)
		{
			this.Name = name;
			this.Severity = SeverityLevel.None;

			Comments = new StringBuilder();
			Recommendations = new StringBuilder();
			this.AdditionalComments = new StringBuilder();
			this.ReviewerComments = new Dictionary<string, string>();
			this.ViolationComments = new Dictionary<string, string>();
			this.Violations = new List<Violation>();

			// The assembly whose code called this constructor, which for a derived check is the
			// one holding its constructor; the guideline lookup searches it, so it must be set
			// before LoadResources runs.
			this.Assembly = System.Reflection.Assembly.GetCallingAssembly();

			LoadResources(name);
		}

		private void LoadResources(String name)
		{
			Guideline gl = GuidelineReader.GetGuideline(name, this.Assembly);

			Title = gl.Title;
			Description = gl.Description;
			Severity = ConvertStringToSeverity(gl.Severity);
			Category = gl.Category;
			Guideline = gl.Content;
			Implementation = gl.Implementation;
			ReviewerComments = gl.ReviewerComments;
			ViolationComments = gl.ViolationComments;

			StringBuilder sb = new StringBuilder();
			// References are joined with no separator, so ["A", "B"] gives "AB".
			foreach (string item in gl.References)
				sb.Append(item);
			References = sb.ToString();
			EscapeFormatting = gl.EscapeFormatting;
		}

		#region Formatting Comments
		/// <summary>
		/// Overwrites the stored template with its formatted text, so a second call formats the
		/// already-filled text; an unknown key throws KeyNotFoundException.
		/// </summary>
		public void FormatReviewerComments(string key, object FormatValue)
		{
			ReviewerComments[key] = string.Format(ReviewerComments[key], FormatValue);
		}

		public void FormatReviewerComments(string key, params object[] FormatValues)
		{
			ReviewerComments[key] = string.Format(ReviewerComments[key], FormatValues);
		}

		/// <summary>
		/// Unlike FormatReviewerComments, these return the formatted text and leave the stored
		/// template unchanged.
		/// </summary>
		public string GetFormattedReviewerComments(string key, object FormatValue)
		{
			return string.Format(ReviewerComments[key], FormatValue);
		}

		public string GetFormattedReviewerComments(string key, params object[] FormatValues)
		{
			return string.Format(ReviewerComments[key], FormatValues);
		}
		/// <summary>
		/// Returns the contents of key from ReviewerComments
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public string GetReviewerComments(string key)
		{
			return ReviewerComments[key];
		}
		public string GetViolationComments(string key)
		{
			return ViolationComments[key];
		}
		#endregion

		/// <summary>
		/// Clears only the per-run results; Recommendations, AdditionalComments and the loaded
		/// texts keep their values.
		/// </summary>
		public void Reset()
		{
			this.Comments.Remove(0, this.Comments.Length);
			this.Violations.Clear();
		}
		#region Formatting Violation Comments
		public string GetFormattedViolationComments(string key, object FormatValue)
		{
			string sunformat = this.ViolationComments[key];
			return string.Format(sunformat, FormatValue);
		}

		public string GetFormattedViolationComments(string key, object[] FormatValues)
		{
			string sunformat = this.ViolationComments[key];
			return string.Format(sunformat, FormatValues);
		}
		#endregion

		/// <summary>
		/// A value that is not exactly a member name, such as an empty string, yields None.
		/// </summary>
		private SeverityLevel ConvertStringToSeverity(String severity)
		{
			if (Enum.IsDefined(typeof(SeverityLevel), severity))
				return (SeverityLevel)Enum.Parse(typeof(SeverityLevel), severity, true);
			else
				return SeverityLevel.None;
		}

		/// <summary>
		/// The base check finds nothing and returns the item unchanged; derived checks override it.
		/// </summary>
		public virtual CheckItem Check(Project project)
		{
			return this;
		}
	}
}
