using System;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// Windows naming shared by the reference files, platform list and captures
    /// </summary>
    public static class OSWindows
    {
        /// <summary>
        /// Value of OSArchitecture (as TRKey keeps it) for a 32 bits OS
        /// </summary>
        public const string ARCHITECTURE_32 = "32";

        /// <summary>
        /// Branch of the embedded editions (POSReady, Embedded, IoT)
        /// </summary>
        public const string BRANCH_EMBEDDED = "embedded";

        /// <summary>
        /// Branch of the long term servicing editions (LTSB, LTSC)
        /// </summary>
        public const string BRANCH_LTSC = "ltsc";

        private static readonly string[] EmbeddedMarkers = { "Embedded", "POSReady", "IoT" };
        private static readonly string[] LtscMarkers = { "LTSB", "LTSC" };

        /// <summary>
        /// Gets the branch of Windows named by an OS description (caption), empty for the general branch
        /// </summary>
        public static string BranchFromDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return string.Empty;
            }

            foreach (string marker in EmbeddedMarkers)
            {
                if (description.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BRANCH_EMBEDDED;
                }
            }

            foreach (string marker in LtscMarkers)
            {
                if (description.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BRANCH_LTSC;
                }
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Windows 10 / 11 builds
    /// </summary>
    public static class OSWin10
    {
        /// <summary>
        /// Build number of Windows 10 version 1607 (Redstone 1)
        /// </summary>
        public const int RS1_BUILDID = 14393;
    }

    /// <summary>
    /// Display helpers for Windows 10 / 11 descriptions
    /// </summary>
    public static class ImagePalOsWin10
    {
        /// <summary>
        /// Appends the release (1909, 21H2...) to an OS description, unless it is empty or already in it.
        /// </summary>
        public static string AddVersionReleaseToDescription(string description, string release)
        {
            if (string.IsNullOrEmpty(description) || string.IsNullOrEmpty(release))
            {
                return description;
            }

            release = release.Trim();
            if (release.Length == 0 || description.IndexOf(release, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return description;
            }

            return string.Format("{0} ({1})", description.TrimEnd(), release);
        }
    }
}
