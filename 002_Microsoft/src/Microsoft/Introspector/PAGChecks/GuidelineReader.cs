/*
 * Builds a Guideline for one check name by scanning the assembly's manifest resources whose names
 * end in Guidelines.xml, in any case. Each such resource is loaded as XML and searched for the
 * first guideline element with a matching name attribute. The first resource that contains a match
 * supplies every field and stops the scan. With no match anywhere, the result keeps Title set to
 * the check name and the other Guideline defaults.
 */
namespace Microsoft.Introspector.PAGChecks
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Xml.Linq;

	/// <summary>
	/// Reads the guideline of a check item from the guidelines XML embedded in its checklist assembly
	/// (a resource whose name ends with "Guidelines.xml"):
	/// &lt;guidelines&gt;&lt;guideline name="..." severity="..." category="..." escapeFormatting="false"&gt;
	/// &lt;title/&gt;&lt;description/&gt;&lt;content/&gt;&lt;implementation/&gt;&lt;references&gt;&lt;reference/&gt;&lt;/references&gt;
	/// &lt;reviewerComments&gt;&lt;comment key="..."/&gt;&lt;/reviewerComments&gt;&lt;violationComments&gt;&lt;comment key="..."/&gt;&lt;/violationComments&gt;
	/// &lt;/guideline&gt;&lt;/guidelines&gt;
	/// </summary>
	public static class GuidelineReader
	{
		private const string ResourceSuffix = "Guidelines.xml";

		/// <summary>
		/// Returns the guideline named checkName; a check without one gets empty texts.
		/// </summary>
		public static Guideline GetGuideline(string checkName, Assembly checklistAssembly)
		{
			Guideline guideline = new Guideline();
			// The title is preset so an unmatched check still has one. A matched element without a
			// title child overwrites it with "".
			guideline.Title = checkName;

			foreach (string resourceName in checklistAssembly.GetManifestResourceNames())
			{
				if (!resourceName.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
					continue;

				XDocument document;
				using (Stream stream = checklistAssembly.GetManifestResourceStream(resourceName))
					document = XDocument.Load(stream);

				// Only direct guideline children of the root are searched, and names compare
				// ordinally and case-sensitively. A guideline without a name attribute casts to
				// null and never matches.
				XElement element = document.Root.Elements("guideline").FirstOrDefault(g => (string)g.Attribute("name") == checkName);
				if (element == null)
					continue;

				guideline.Title = Text(element, "title");
				guideline.Description = Text(element, "description");
				// Casting a missing XAttribute gives null, so the defaults apply. The bool? cast
				// throws FormatException when escapeFormatting is present but not an XML boolean.
				guideline.Severity = (string)element.Attribute("severity") ?? "None";
				guideline.Category = (string)element.Attribute("category") ?? "";
				guideline.Content = Text(element, "content");
				guideline.Implementation = Text(element, "implementation");
				guideline.EscapeFormatting = (bool?)element.Attribute("escapeFormatting") ?? false;
				foreach (XElement reference in element.Elements("references").Elements("reference"))
					guideline.References.Add(reference.Value);
				foreach (XElement comment in element.Elements("reviewerComments").Elements("comment"))
					guideline.ReviewerComments[(string)comment.Attribute("key")] = comment.Value;
				foreach (XElement comment in element.Elements("violationComments").Elements("comment"))
					guideline.ViolationComments[(string)comment.Attribute("key")] = comment.Value;
				break;
			}
			return guideline;
		}

		/// <summary>
		/// Returns the concatenated text of the named child, or "" when the child is missing.
		/// </summary>
		private static string Text(XElement guideline, string name)
		{
			XElement element = guideline.Element(name);
			return element == null ? "" : element.Value;
		}
	}
}
