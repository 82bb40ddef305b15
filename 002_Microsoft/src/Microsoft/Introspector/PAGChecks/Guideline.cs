namespace Microsoft.Introspector.PAGChecks
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The texts of one check item: its guideline, severity and the comments it reports.
	/// </summary>
	public class Guideline
	{
		public string Title = "";
		public string Description = "";
		public string Severity = "None";
		public string Category = "";
		public string Content = "";
		public string Implementation = "";
		public List<string> References = new List<string>();
		public Dictionary<string, string> ReviewerComments = new Dictionary<string, string>();
		public Dictionary<string, string> ViolationComments = new Dictionary<string, string>();
		public bool EscapeFormatting;
	}
}
