/*
 * Equality comparer that treats two dependencies as the same when their DisplayName followed by
 * DisplayNameLink match, ignoring case under the current culture.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class IComponentDependenciesComparer : IEqualityComparer<IComponentDependency>
    {
        public bool Equals(IComponentDependency d1, IComponentDependency d2)
        {
            // Two nulls count as equal, and one null against a non-null value counts as unequal,
            // so the code never reads the properties of a null argument.
            if (d2 == null && d1 == null)
                return true;
           
            if (d1 == null | d2 == null)
                return false;

            var x = $"{d1.DisplayName}{d1.DisplayNameLink}";
            var y = $"{d2.DisplayName}{d2.DisplayNameLink}";

            return x.Equals(y, StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetHashCode(IComponentDependency dep)
        {
            var x = $"{dep.DisplayName}{dep.DisplayNameLink}";

            return x.GetHashCode();
        }
    }
}
