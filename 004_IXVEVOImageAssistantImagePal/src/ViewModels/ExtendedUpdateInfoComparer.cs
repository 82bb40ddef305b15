/*
 * Treats two ExtendedUpdateInfo objects as equal when their Id strings match, for use with
 * Distinct, dictionaries or hash sets.
 */
using IXVEVO.ImageAssistant.ImagePal.Models;
using System.Collections.Generic;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class ExtendedUpdateInfoComparer : IEqualityComparer<ExtendedUpdateInfo>
    {
        public bool Equals(ExtendedUpdateInfo x, ExtendedUpdateInfo y)
        {
            if (ReferenceEquals(x, y))
                return true;
            //Check whether any of the compared objects is null.
            if (x is null || y is null)
                return false;

            // Ordinal, case-sensitive string comparison; GetHashCode hashes the same Id so equal
            // items share a hash, and null items or null Ids hash to 0.
            return x.Id.Equals(y.Id);
        }

        public int GetHashCode(ExtendedUpdateInfo info)
        {
            if (info is null)
                return 0;

            return info.Id?.GetHashCode() ?? 0;
        }
    }
}
