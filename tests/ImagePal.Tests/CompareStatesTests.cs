/*
 * Tests that build small XML captures in memory, feed them to the device, BIOS and security
 * analysers, and check the compare states those analysers record through statistics, the overall
 * result and DataTable row filters produced by CompareFilter. They also cover the
 * supported-platforms view model and selecting critical recommendations. A static constructor
 * first registers an assembly resolver that builds empty WPF types, so these classes can load
 * without WPF. The Device, Capture and Reader helpers build the XML, and Only builds a filter
 * string with exactly one chosen state.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Services;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Xunit;

namespace ImagePal.Tests
{
    /// <summary>The compare states the analysers write meet the statistics and the CompareFilter row filters that read them.</summary>
    public class CompareStatesTests
    {
        /// <summary>
        /// Runs once, before any test in this class touches an analyser type, so the resolver is in
        /// place before the WPF assemblies are first requested.
        /// </summary>
        static CompareStatesTests()
        {
            // Mono has no WPF: the analysers and view models only declare fields of these types (colours, visibilities,
            // the main window), so empty types of those names let them load; nothing here draws.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // The requested name is a full display name; the text before the first comma is
                // the simple assembly name.
                var name = e.Name.Split(',')[0];
                // Returning null for any other name leaves its resolution to the runtime's normal
                // failure path.
                if (name != "PresentationCore" && name != "PresentationFramework") return null;
                // Run access keeps the assembly in memory only; it is never saved.
                var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run);
                var module = assembly.DefineDynamicModule(name);
                if (name == "PresentationFramework")
                {
                    // Only Window is needed from PresentationFramework; it is a public class with
                    // no members.
                    module.DefineType("System.Windows.Window", TypeAttributes.Public).CreateType();
                    return assembly;
                }
                // PresentationCore gets an abstract Brush and the Visibility enum, the two types
                // named by fields there.
                module.DefineType("System.Windows.Media.Brush", TypeAttributes.Public | TypeAttributes.Abstract).CreateType();
                // Visibility is backed by int, with Visible, Hidden and Collapsed as 0, 1 and 2.
                var visibility = module.DefineEnum("System.Windows.Visibility", TypeAttributes.Public, typeof(int));
                visibility.DefineLiteral("Visible", 0);
                visibility.DefineLiteral("Hidden", 1);
                visibility.DefineLiteral("Collapsed", 2);
                visibility.CreateType();
                return assembly;
            };
        }

        /// <summary>
        /// Builds one Net-class Device element: id fills both DeviceId and HardwareId, and name
        /// fills both ClassDesc and FriendlyName. The strings are joined raw, so callers must pass
        /// XML-escaped text, which is why the ids use &amp;amp;.
        /// </summary>
        private static string Device(string id, string name, string version, string date)
        {
            return "<Device><ClassGuid>{4d36e972-e325-11ce-bfc1-08002be10318}</ClassGuid><ClassName>Net</ClassName><ClassDesc>" + name +
                   "</ClassDesc><FriendlyName>" + name + "</FriendlyName><DeviceId>" + id + "</DeviceId><HardwareId>" + id +
                   "</HardwareId><Manufacturer>Intel</Manufacturer><DriverProvider>Intel</DriverProvider><DriverDate>" + date +
                   "</DriverDate><DriverVersion>" + version + "</DriverVersion></Device>";
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes in a MemoryStream that the returned reader owns.
        /// </summary>
        private static StreamReader Reader(string xml)
        {
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        /// <summary>
        /// Wraps the given Device elements in the ImagePal/Devices root; with no arguments the
        /// Devices element is empty.
        /// </summary>
        private static StreamReader Capture(params string[] devices)
        {
            return Reader("<ImagePal><Devices>" + string.Concat(devices) + "</Devices></ImagePal>");
        }

        /// <summary>
        /// UnselectAll clears every state first, so the generated expression matches only the
        /// states the callback turns back on.
        /// </summary>
        private static string Only(Action<CompareFilter> select)
        {
            var filter = new CompareFilter();
            filter.UnselectAll();
            select(filter);
            return filter.Generate();
        }

        [Fact]
        public void AnOlderDriverIsCountedAndFilteredAsOutOfDateAndAMissingOneByTheInTargetFilter()
        {
            // The knowledge base and service must be initialised before TRDevices is built and
            // compared.
            KnowledgeBase.Init(true, null);
            TRServiceEx.Init();
            var devices = new TRDevices();
            string error;
            bool errorInTarget;
            Assert.True(devices.Compare(
                Capture(Device(@"PCI\VEN_8086&amp;DEV_15F3", "Ethernet", "1.0.0.0", "01/01/2020")),
                Capture(Device(@"PCI\VEN_8086&amp;DEV_15F3", "Ethernet", "2.0.0.0", "01/01/2022"), Device(@"PCI\VEN_8086&amp;DEV_2723", "Wireless", "3.0.0.0", "01/01/2022")),
                out error, out errorInTarget), error);
            // The recommendations are produced before the statistics are read below.
            devices.GetRecommendations();

            Assert.Equal(1, devices.GetStatistics(WorkFlowType.AnalyzeImage).OutOfDateRecommendation);
            // With only OutOfDate selected, the older Ethernet driver is the single matching row.
            Assert.Equal(new[] { "Ethernet" }, devices.DT.Select(Only(f => f.OutOfDate = true)).Select(r => r["FriendlyName"]));
            // A filter built without UnselectAll still includes the out-of-date Ethernet row.
            Assert.Contains("Ethernet", devices.DT.Select(new CompareFilter().Generate()).Select(r => r["FriendlyName"]));
            // Wireless appears only in the second capture and is the single row the InTarget
            // filter keeps.
            Assert.Equal(new[] { "Wireless" }, devices.DT.Select(Only(f => f.InTarget = true)).Select(r => r["FriendlyName"]));
        }

        [Fact]
        public void ABiosSettingWithoutAValueIsComparedAsEmpty()
        {
            TRServiceEx.Init();
            // Asset Tag has no Value element, while Boot Order has one.
            string settings = "<ImagePal><BIOSSettings>" +
                "<BIOSSetting><Name>Boot Order</Name><Path>Boot</Path><Value>1</Value><DisplayInUI>1</DisplayInUI><IsReadOnly>0</IsReadOnly></BIOSSetting>" +
                "<BIOSSetting><Name>Asset Tag</Name><Path>Main</Path><DisplayInUI>1</DisplayInUI><IsReadOnly>0</IsReadOnly></BIOSSetting>" +
                "</BIOSSettings></ImagePal>";
            var bios = new TRBIOSSettings();
            string error;
            bool errorInTarget;

            // The same XML is used for both sides, so only the missing value differs from the
            // normal case.
            Assert.True(bios.Compare(Reader(settings), Reader(settings),
                out error, out errorInTarget), error);
            // Two rows show the setting without a value still produced its own row.
            Assert.Equal(2, bios.DT.Rows.Count);
        }

        [Fact]
        public void AnAntiSpywareThatIsOffMakesTheSecurityResultAnError()
        {
            TRServiceEx.Init();
            // Firewall and AntiVirus are On and AntiSpyware is Off; the AntiVirus Timestamp is
            // empty.
            string capture = "<ImagePal><SystemInfo>" +
                "<Firewall><Name>Windows Firewall</Name><State>On</State></Firewall>" +
                "<AntiVirus><Name>Defender</Name><State>On</State><Timestamp></Timestamp><Status>Up-to-date</Status></AntiVirus>" +
                "<AntiSpyware><Name>Defender</Name><State>Off</State><Status>Up-to-date</Status></AntiSpyware>" +
                "</SystemInfo></ImagePal>";
            var security = new TRSecurityCenter();
            string error;
            bool errorInTarget;

            Assert.True(security.Compare(Reader(capture), Reader(capture),
                out error, out errorInTarget), error);
            try
            {
                security.GetSummary(WorkFlowType.AnalyzeImage);
            }
            catch (TypeLoadException)
            {
                // the report rows, written after the result is set, take their colours from WPF, which Mono lacks
            }
            // The Off AntiSpyware alone sets the overall result to Error, read after the exception
            // was caught.
            Assert.Equal(CompareResultOverallType.Error, security.OverallResult);
        }

        /// <summary>
        /// An ISupportedPlatformsService whose downloads do nothing, so the view model can be built
        /// without network access.
        /// </summary>
        private class PlatformsService : ISupportedPlatformsService
        {
            public void Download(WebDownloadJob job)
            {
            }

            public void Download(bool force = false)
            {
            }
        }

        [Fact]
        public void TheSupportedPlatformsFilterKeepsEveryFamily()
        {
            // Five families whose ids also serve as SystemID and SystemFamily.
            var families = new[] { "103C_5330US", "103C_5336AN", "103C_53307F", "103C_53335X", "103C_5333BQ" };
            // SupportedPlatforms.Items is static, so this assignment is seen by everything reading
            // it in the process.
            SupportedPlatforms.Items = families.Select(f => new SupportedPlatforms.Platform
            {
                SystemID = f,
                SystemFamily = f,
                ProductNames = new[] { new SupportedPlatforms.ProductNameInfo { Name = "Product " + f } },
                OSes = new[] { new SupportedPlatforms.OS { OSDescription = "Microsoft Windows 10", OSArchitecture = "64" } }
            }).ToArray();

            var viewModel = new SupportedPlatformsViewModel(new PlatformsService());
            // Runs the filter with its default settings before the view is read.
            viewModel.FilterChangedCommand.Execute(null);

            // ColFamily holds an int per row; once sorted, the values 1 to 5 show that each of the
            // five families kept exactly one row.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, viewModel.DataView.Cast<DataRowView>().Select(r => (int)r[SupportedPlatforms.ColFamily]).OrderBy(f => f));
        }

        private class Analysis : RecommendationsAnalysis
        {
            /// <summary>
            /// Items starts as an empty collection, so Add builds the list from nothing.
            /// </summary>
            public Analysis()
            {
                Items = new ObservableCollection<Recommendation>();
            }

            /// <summary>a recommendation as the analysers write it: its row's compare state, its image and its type</summary>
            public Recommendation Add(RecommendationType type, CompareResultType imageId)
            {
                // Each recommendation gets its own one-row table with the two int columns its row
                // is read through.
                var table = new DataTable();
                table.Columns.Add("CompareResultType", typeof(int));
                table.Columns.Add("Recommendation", typeof(int));
                // The row stores both enums as ints, and ImageId repeats the compare state on the
                // recommendation itself.
                var r = new Recommendation(table.Rows.Add((int)imageId, (int)type), RecommendationCategory.Software, "Audio", "1.0") { ImageId = imageId };
                // Hands the recommendation to the base analysis the way the analysers do, together
                // with its type.
                OnNewRecommendation(r, type);
                return r;
            }
        }

        [Fact]
        public void SelectingCriticalSelectsEveryCriticalRecommendationAndNoOther()
        {
            var analysis = new Analysis();
            var critical = analysis.Add(RecommendationType.AddCritical, CompareResultType.OnlyInBase);
            var additional = analysis.Add(RecommendationType.AddCritical, CompareResultType.YellowBang);   // as Recommendations.Add writes it
            var recommended = analysis.Add(RecommendationType.AddRecommended, CompareResultType.OnlyinSubset);

            // Selecting critical must go by recommendation type, not by image.
            analysis.CheckCritical(true);

            // Both AddCritical items are selected even though their images differ (OnlyInBase and
            // YellowBang).
            Assert.True(critical.IsSelected && additional.IsSelected);
            // The AddRecommended item is left unselected.
            Assert.False(recommended.IsSelected);
        }
    }
}
