/*
 * Checks parsing of the supported-platforms list and the lookups built on it. These are the
 * support check by system, OS release and feature flags, the reference file names, and TRService's
 * version and date comparisons. Load parses the list and stores it in SupportedPlatforms.Items,
 * which IsSupported and Filenames read, so each test using them calls Load first. Key builds a
 * TRKey with a fixed family and architecture, passing the last dotted part of the OS version.
 */
using System;
using System.IO;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using Xunit;

namespace ImagePal.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// The first platform has two products and two OS entries: one with flags and a release
        /// file name, one with neither. The second platform has one OS and no release id.
        /// </summary>
        private const string PlatformList =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><ImagePal>" +
            "<Platform DateAdded=\"2019-01-01\" DateLastModified=\"2021-03-01\"><SystemID>83B2</SystemID><SystemFamily>EliteBook</SystemFamily>" +
            "<ProductName Id=\"1\" DPBCompliant=\"true\">EliteBook 840 G5</ProductName><ProductName Id=\"2\" DPBCompliant=\"false\">ZBook 14u G5</ProductName>" +
            "<OS Id=\"10\" FeatureFlags=\"4\"><OSVersion>10.0</OSVersion><OSArchitecture>64</OSArchitecture><OSDescription>Microsoft Windows 10</OSDescription>" +
            "<OSReleaseId>2009</OSReleaseId><OSReleaseIdDisplay>20H2</OSReleaseIdDisplay><OSReleaseIdFilename>2009</OSReleaseIdFilename><OSBuildId>19042</OSBuildId></OS>" +
            "<OS Id=\"11\"><OSVersion>10.0</OSVersion><OSArchitecture>64</OSArchitecture><OSDescription>Microsoft Windows 10 Enterprise LTSC</OSDescription>" +
            "<OSReleaseId>1809</OSReleaseId><OSReleaseIdDisplay>1809</OSReleaseIdDisplay><OSBuildId>17763</OSBuildId></OS>" +
            "</Platform>" +
            "<Platform><SystemID>8549</SystemID><SystemFamily>ProBook</SystemFamily><ProductName Id=\"3\">ProBook 450 G3</ProductName>" +
            "<OS Id=\"12\" FeatureFlags=\"9\"><OSVersion>6.3</OSVersion><OSArchitecture>64</OSArchitecture><OSDescription>Microsoft Windows 8.1</OSDescription></OS></Platform>" +
            "</ImagePal>";

        private static SupportedPlatforms.Platform[] Load()
        {
            var platforms = new SupportedPlatforms(new StringBuilder(PlatformList)).Platforms;
            SupportedPlatforms.Items = platforms;
            return platforms;
        }

        private static TRKey Key(string systemId, string osVersion, string releaseId, string branch = "", string displayVersion = "")
        {
            string[] v = osVersion.Split('.');
            // For 10.0.19042 the last part passed is 19042, and for 6.3.9600 it is 9600.
            return new TRKey(systemId, "EliteBook", osVersion, "64", "Microsoft Windows", "0", releaseId, branch, v[v.Length - 1], displayVersion);
        }

        [Fact]
        public void PlatformListIsParsed()
        {
            var platforms = Load();

            Assert.Equal(2, platforms.Length);
            Assert.Equal(new[] { "EliteBook 840 G5", "ZBook 14u G5" }, Array.ConvertAll(platforms[0].ProductNames, p => p.Name));
            Assert.True(platforms[0].ProductNames[0].DPBCompliant);
            Assert.Equal("20H2", platforms[0].OSes[0].OSReleaseIdDisplay);
            Assert.Equal(SupportedPlatforms.FeatureFlag.DownloadSoftpaqs, platforms[0].OSes[0].FeatureFlags);
            Assert.True(platforms[1].OSes[0].IsDriverPackSupported());
            // A product name is found by its Id attribute across all platforms.
            Assert.Equal("ZBook 14u G5", SupportedPlatforms.ProductNameFromId(platforms, "2"));
        }

        /// <summary>
        /// System ids match regardless of case, as the lowercase 83b2 row shows; the 8549 row has
        /// no release id and still matches its one OS.
        /// </summary>
        [Theory]
        [InlineData("83B2", "10.0.19042", "2009", WorkFlowType.DownloadSoftpaqs, true)]
        [InlineData("83B2", "10.0.19042", "2009", WorkFlowType.AnalyzeImage, false)]   // flags name DownloadSoftpaqs only
        [InlineData("83b2", "10.0.17763", "1809", WorkFlowType.AnalyzeImage, true)]    // no flags: every workflow
        [InlineData("83B2", "10.0.19041", "2004", WorkFlowType.AnalyzeImage, false)]   // release not listed
        [InlineData("8549", "6.3.9600", "", WorkFlowType.AnalyzeImage, true)]
        [InlineData("1234", "6.3.9600", "", WorkFlowType.AnalyzeImage, false)]         // system id not listed
        public void IsSupportedMatchesSystemOsReleaseAndFeatureFlags(string systemId, string osVersion, string releaseId, WorkFlowType workflow, bool supported)
        {
            Load();
            Assert.Equal(supported, SupportedPlatforms.IsSupported(Key(systemId, osVersion, releaseId), workflow));
        }

        /// <summary>
        /// Names are the lowercase system id, the architecture, the OS major.minor, then the
        /// release part and extension. 10.0.19042 with release file name 2009 gives
        /// 83b2_64_10.0.2009.cab, and an unlisted release drops the release part.
        /// </summary>
        [Theory]
        [InlineData("10.0.19042", "2009", "", "20H2", ".cab", "83b2/83b2_64_10.0.2009.cab")]         // release file name from the platform list
        [InlineData("10.0.17763", "1809", "LTSC", "", ".xml", "83b2/83b2_64_10.0.1809.ltsc.xml")]  // no file name listed: the release id; branch appended
        [InlineData("10.0.10240", "1507", "", "", ".cab", "83b2/83b2_64_10.0.cab")]                 // release not listed
        [InlineData("6.3.9600", "", "", "", ".cab", "83b2/83b2_64_6.3.cab")]
        public void ReferenceFilenamesFollowTheServerLayout(string osVersion, string releaseId, string branch, string displayVersion, string ext, string expected)
        {
            Load();
            string legacy, cds;
            Assert.Equal(expected, Key("83B2", osVersion, releaseId, branch, displayVersion).Filenames(ext, out legacy, out cds));
            // The CDS name depends only on the system id and the extension.
            Assert.Equal("83b2/83b2_cds" + ext, cds);
        }

        /// <summary>
        /// Only CompareVersion and CompareDate are used, so this service returns no configuration
        /// of its own.
        /// </summary>
        private class Service : TRService
        {
            public override StreamReader GetThisComputerConfig() => null;
        }

        /// <summary>
        /// Results are compared by sign only, so any positive or negative value counts.
        /// </summary>
        [Theory]
        [InlineData("1.2.10", "1.2.9", false, 1)]     // parts compare as numbers (zero padded)
        [InlineData("1.02", "1.2", false, 0)]
        [InlineData("1.2", "1.2.0", false, -1)]       // more parts is newer...
        [InlineData("1.2", "1.2.0", true, 0)]         // ...unless missing parts are ignored
        [InlineData("F.10", "F.09", false, 1)]
        public void CompareVersion(string v1, string v2, bool ignoreMissing, int expected)
        {
            Assert.Equal(expected, Math.Sign(new Service().CompareVersion(v1, v2, ignoreMissing)));
        }

        /// <summary>
        /// Dates are month/day/year text. For 9/30/2021 against 10/01/2021 the year 2021 ties, then
        /// 9 is compared with 10 as numbers, so the first date is earlier.
        /// </summary>
        [Theory]
        [InlineData("12/31/2020", "01/01/2021", -1)]  // year first
        [InlineData("02/01/2021", "01/31/2021", 1)]
        [InlineData("9/30/2021", "10/01/2021", -1)]   // month and day by value, not by text
        [InlineData("03/2021", "04/2020", 1)]         // fewer parts: from the last part on
        [InlineData("9/2021", "10/2021", -1)]
        [InlineData("01/01/2021", "2021", 1)]         // more parts wins
        public void CompareDate(string d1, string d2, int expected)
        {
            Assert.Equal(expected, Math.Sign(new Service().CompareDate(d1, d2)));
        }
    }
}
