/*
 * Checks how AppParam turns a command line into static AppParam properties and Settings.Default
 * values, and which lines VerifyParameters refuses. Every case goes through Start, which calls
 * AppState.Reset and then runs the same steps as startup. Tests read their results afterwards from
 * the static members and settings. Because that state outlives a single call, the reset at the top
 * of Start keeps the cases apart.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.ImageAssistant.ImagePal;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Xunit;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

namespace ImagePal.Tests
{
    public class AppParamTests
    {
        /// <summary>the command line as App.OnStartup takes it: construct, ParseParameters, VerifyParameters</summary>
        private static bool Start(string commandLine)
        {
            AppState.Reset();
            // The line is split on spaces with empty entries dropped. Quote marks therefore stay
            // part of a token, as in the single-quoted /SoftpaqDownloadFolder argument below, and
            // no value can hold a space.
            var appParam = new AppParam(commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            appParam.ParseParameters();
            return appParam.VerifyParameters();
        }

        [Fact]
        public void SilentAnalyzeLineIsAccepted()
        {
            Assert.True(Start("/Operation:Analyze /Action:Download /Silent /Category:Drivers,BIOS /Selection:Critical,Recommended '/SoftpaqDownloadFolder:sp'"));

            // The switch names differ from the enum names: Analyze becomes
            // WorkFlowType.AnalyzeImage and Download becomes JobOperation.DownloadOnly.
            Assert.Equal(WorkFlowType.AnalyzeImage, AppParam.Operation);
            Assert.Equal(JobOperation.DownloadOnly, AppParam.Action);
            // Both sides are sorted, so the order in which categories are stored does not matter.
            Assert.Equal(new[] { RecommendationCategory.BIOS, RecommendationCategory.Drivers }.OrderBy(c => c), AppParam.Categories.OrderBy(c => c));
            Assert.Equal(2, AppParam.Selections.Length);
            // The relative folder sp is resolved under the application base directory.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sp"), Settings.Default.DownloadFolder);
        }

        /// <summary>
        /// The lines naming no-such-list.txt and no-such-repository rely on those paths being
        /// absent from the test's working directory.
        /// </summary>
        [Theory]
        [InlineData("/AutoCleanup")]                                                          // AutoCleanup without /Silent
        [InlineData("/Silent")]                                                               // silent without an operation
        [InlineData("/Silent /Operation:Analyze /Action:Reboot")]                             // unknown action
        [InlineData("/Silent /Operation:Analyze /Category:Printers")]                         // unknown category
        [InlineData("/Silent /Operation:Analyze /Selection:Optional")]                        // unknown selection
        [InlineData("/Silent /Operation:Analyze /Action:Install /TargetFile:x.xml")]          // install on a captured file
        [InlineData("/Silent /Operation:Analyze /Action:UpdateCVA")]                          // action not offered by Analyze
        [InlineData("/Operation:DownloadSoftpaqs /Action:Install /Silent")]                   // action not offered by DownloadSoftpaqs
        [InlineData("/SelectLatest /Operation:Analyze")]                                      // SelectLatest outside DownloadSoftpaqs
        [InlineData("/Operation:DownloadSoftpaqs /SPList:no-such-list.txt")]                  // SPList file missing
        [InlineData("/Operation:Analyze /OfflineMode:no-such-repository")]                    // offline repository missing
        [InlineData("/Silent /Operation:Analyze /BIOSPwdFile:pwd.bin /BIOSPwdData:secret")]   // two password sources
        [InlineData("/Silent /Operation:Analyze /BIOSPwdData:")]                              // empty password
        public void RefusedCommandLines(string commandLine)
        {
            Assert.False(Start(commandLine));
        }

        [Fact]
        public void OfflineModeNeedsTheRepositoryFoldersAndAnalyze()
        {
            // The four relative folders from settings are created inside a temporary repository,
            // so the repository itself passes the existence check.
            string repo = AppState.TempDir();
            foreach (var folder in new[] { Settings.Default.OfflineReferenceRelativePath, Settings.Default.OfflinePlatformListRelativePath,
                                           Settings.Default.OfflineCDSRelativePath, Settings.Default.OfflineKBRelativePath })
                Directory.CreateDirectory(Path.Combine(repo, folder));

            Assert.True(Start("/Operation:Analyze /OfflineMode:" + repo));
            // Offline mode also turns on silent running, although the line has no /Silent.
            Assert.True(Settings.Default.UseRepository && Settings.Default.Silent);
            // With the folders in place, these refusals come only from the operation or from
            // /AutoCleanup, not from the repository.
            Assert.False(Start("/Operation:DownloadSoftpaqs /OfflineMode:" + repo));
            Assert.False(Start("/Operation:Analyze /AutoCleanup /OfflineMode:" + repo));
        }

        [Theory]
        [InlineData("/HTTPURL:downloads.example/ia", "HTTPURL2", "https://downloads.example/ia/")]
        [InlineData("/HTTPURL:http://127.0.0.1:8080/ia", "HTTPURL2", "https://127.0.0.1:8080/ia/")]   // the port's colon stays
        [InlineData("/HTTPURL:127.0.0.1:8080/ia", "HTTPURL2", "https://127.0.0.1:8080/ia/")]
        [InlineData("/FTPURL:ftp.example/pub", "FTPURL", "ftp://ftp.example/pub/")]
        [InlineData("/FTPURL:ftp.example/pub", "UseFTP", "True")]
        [InlineData("/ProxyURL:http://proxy.example", "ProxyURL", "proxy.example")]
        [InlineData("/ProxyURL:proxy.example:8080", "ProxyURL", "proxy.example:8080")]
        [InlineData("/ProxyPort:8080", "ProxyPort", "8080")]
        [InlineData("/ProxyUser:joe /ProxyDomain:corp", "ProxyUser", "")]                     // user without password is dropped
        [InlineData("/ProxyUser:joe /ProxyPassword:pw /ProxyDomain:corp", "ProxyDomain", "corp")]
        [InlineData("/Noninteractive", "Silent", "True")]
        [InlineData("/AUTOREPORT", "Action", "AutoReport")]
        [InlineData("/LogFolder:logs", "Log", "True")]
        public void SwitchesSetTheirSettings(string commandLine, string setting, string expected)
        {
            // The verdict is not asserted; only the setting left behind is checked.
            Start(commandLine);
            // Values are compared as strings through Convert.ToString, so a bool reads as True and
            // an empty string stays empty.
            Assert.Equal(expected, Convert.ToString(Settings.Default[setting]));
        }

        [Fact]
        public void SelectCriticalSelectsOnlyCritical()
        {
            Start("/Operation:Analyze /SELECTCRITICAL");
            // The result is compared as an exact one-element array, so no other selection may come
            // with the switch.
            Assert.Equal(new[] { RecommendationsAnalysis.SelectComponentsOption.Critical }, AppParam.Selections);
        }

        /// <summary>
        /// all gives every category except None and Accessories. Adding -Drivers takes Drivers out.
        /// The line -all,+Drivers,+Accessories keeps both Drivers and Accessories.
        /// </summary>
        [Theory]
        [InlineData("all", true, false)]               // all: every category but None and Accessories
        [InlineData("all,-Drivers", false, false)]
        [InlineData("-all,+Drivers,+Accessories", true, true)]
        public void CategoryListAddsAndRemoves(string categories, bool drivers, bool accessories)
        {
            Start("/Operation:Analyze /Category:" + categories);
            Assert.Equal(drivers, AppParam.Categories.Contains(RecommendationCategory.Drivers));
            Assert.Equal(accessories, AppParam.Categories.Contains(RecommendationCategory.Accessories));
            // In all three cases None must be absent from the result.
            Assert.DoesNotContain(RecommendationCategory.None, AppParam.Categories);
        }
    }
}
