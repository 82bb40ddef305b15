using System;
using System.Collections.Generic;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// OS entries are the same when they have the same supported OS id (or, without ids, the same name);
    /// they sort by name.
    /// </summary>
    public class OSInfoComparer : IEqualityComparer<OSInfo>, IComparer<OSInfo>
    {
        public bool Equals(OSInfo x, OSInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            // Ids decide only when both entries carry one; if either lacks it, the names decide,
            // so an entry with an id can equal one without an id.
            if (!string.IsNullOrEmpty(x.SupportedOSID) && !string.IsNullOrEmpty(y.SupportedOSID))
            {
                return string.Equals(x.SupportedOSID, y.SupportedOSID, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(OSInfo obj)
        {
            if (obj == null)
            {
                return 0;
            }
            // entries may match by id or by name, so no field is shared by every equal pair
            return 1;
        }

        public int Compare(OSInfo x, OSInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            // A null entry sorts before any other; entries whose names match ignoring case are
            // ordered by their ids.
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            int cmp = string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            return cmp != 0 ? cmp : string.Compare(x.SupportedOSID, y.SupportedOSID, StringComparison.OrdinalIgnoreCase);
        }
    }
}
