/*
 * Holds an ordered list of knowledge-base find/replace rules and exposes it as an ICollection.
 * FindReplace walks the rules in the order they were added and applies only the first rule that
 * matches, then stops. An input that no rule matches comes back unchanged. Apart from FindReplace
 * and the read-only indexer, every member passes straight through to the inner List.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
	public class KBFindReplaceItems : ICollection<KnowledgeBase.KBFindReplace>
	{
		
		private List<KnowledgeBase.KBFindReplace> _findReplaceItems;

		public KBFindReplaceItems()
		{
			_findReplaceItems = new List<KnowledgeBase.KBFindReplace>();
		}

		/// <summary>
		/// Rule order matters: an earlier rule hides any later rule that would also match. An
		/// unknown rule type throws as soon as the loop reaches it, even when a later rule would
		/// have matched.
		/// </summary>
		public string FindReplace(string find)
		{
			foreach (var fi in _findReplaceItems)
			{
				switch (fi.FindReplaceType)
				{
					case KnowledgeBase.FindReplaceType.RegexMatch:
						if (Regex.IsMatch(find, fi.Find))
						{
							// Here Replace is a regex substitution pattern, so $1-style group
							// references work. Every match in the input is replaced, not just the
							// first.
							return Regex.Replace(find, fi.Find, fi.Replace);
						}
						break;

					case KnowledgeBase.FindReplaceType.PartialMatch:
					case KnowledgeBase.FindReplaceType.PartialMatchIgnoreCase:
						var findType = fi.FindReplaceType == KnowledgeBase.FindReplaceType.PartialMatch
							? StringComparison.InvariantCulture
							: StringComparison.InvariantCultureIgnoreCase;
						// The case-sensitive path uses string.Replace, which replaces every exact
						// occurrence. The ignore-case path uses an escaped regex. Doubling "$"
						// keeps the replacement literal, and a null Replace becomes empty. For
						// example, "Foo bar foo" with Find "foo" and Replace "x" becomes "x bar
						// x".
						if (find.IndexOf(fi.Find, findType) >= 0)
						{
							return fi.FindReplaceType == KnowledgeBase.FindReplaceType.PartialMatch
								? find.Replace(fi.Find, fi.Replace)
								: Regex.Replace(find, Regex.Escape(fi.Find), (fi.Replace ?? string.Empty).Replace("$", "$$"),
									RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
						}
						break;

					case KnowledgeBase.FindReplaceType.FullMatch:
					case KnowledgeBase.FindReplaceType.FullMatchIgnoreCase:
						var fullType = fi.FindReplaceType == KnowledgeBase.FindReplaceType.FullMatch
							? StringComparison.InvariantCulture
							: StringComparison.InvariantCultureIgnoreCase;
						if (find.Equals(fi.Find, fullType))
						{
							// A full match replaces the whole input. A null Replace yields an
							// empty string, not null.
							return fi.Replace ?? string.Empty;
						}
						break;

					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			return find;
		}

		public int Count
		{
			get { return _findReplaceItems.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Add(KnowledgeBase.KBFindReplace item)
		{
			_findReplaceItems.Add(item);
		}

		public void Clear()
		{
			_findReplaceItems.Clear();
		}

		public bool Contains(KnowledgeBase.KBFindReplace item)
		{
			return _findReplaceItems.Contains(item);
		}

		public void CopyTo(KnowledgeBase.KBFindReplace[] array, int arrayIndex)
		{
			_findReplaceItems.CopyTo(array, arrayIndex);
		}

		public IEnumerator<KnowledgeBase.KBFindReplace> GetEnumerator()
		{
			return _findReplaceItems.GetEnumerator();
		}

		public bool Remove(KnowledgeBase.KBFindReplace item)
		{
			return _findReplaceItems.Remove(item);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _findReplaceItems.GetEnumerator();
		}

		public KnowledgeBase.KBFindReplace this[int i] => _findReplaceItems[i];
	}
}
