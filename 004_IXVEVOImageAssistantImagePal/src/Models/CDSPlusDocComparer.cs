/*
 * Treats two documents as equal when their original document id and full title, joined into one
 * string, match ignoring case under the current culture, so duplicate documents can be removed
 * from sets or Distinct queries.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{

    public class CDSPlusDocComparer : IEqualityComparer<CDSPlusDoc>
    {
        public bool Equals(CDSPlusDoc doc1, CDSPlusDoc doc2)
        {
            // Two nulls count as equal. Exactly one null counts as unequal, and only then are the
            // fields read.
            if (doc2 == null && doc1 == null)
            {
                return true;
            }
            else if (doc1 == null | doc2 == null)
            {
                return false;
            }
            //A==B if the docids and titles are the same
            var a = $"{doc1.OriginalDocId}{doc1.FullTitle}";
            // A null id or title becomes empty text under interpolation, so a missing field
            // compares as "".
            var b = $"{doc2.OriginalDocId}{doc2.FullTitle}";
            return a.Equals(b, System.StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetHashCode(CDSPlusDoc doc)
        {
            // Hashes the same joined string with the same culture-aware, case-insensitive comparer
            // as Equals, so documents that are equal always get the same hash code.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode($"{doc.OriginalDocId}{doc.FullTitle}");
        }
    }

}
