/*
 * Compares the device and driver inventory of a target system with a reference system, both loaded
 * from XML, and builds the results table DT of paired, new and missing devices with date and
 * version verdicts. Compare walks each target device through a fixed cascade of FindDevice
 * searches that loosen the id step by step through GetBaseDeviceId. It records each paired
 * reference view index in an exclusion list, so the reference rows left over become NotInstalled
 * entries, and it collects USB and UEFI firmware devices along the way. GetRecommendations then
 * works on that DT: it applies knowledge base driver entries, removes ignored rows and tags rows
 * that need an INF install. GetStatistics and GetSummary count DT rows by type to produce display
 * values and the overall result, and Find, FindContain and FindStartWith let knowledge rules query
 * DT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.Common.TR.TRBase;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Keeps state between calls: DT and OverallResult are filled by Compare and then edited by
    /// GetRecommendations, the two knowledge base caches are built on first use, and UsbDevices and
    /// UefiDevices are replaced on every Compare.
    /// </summary>
    public class TRDevices : TRBase
    {
        /// <summary>
        /// Node path handed to XmlHelper.LoadConfig for both the target and the reference stream,
        /// so both inputs must keep their device data under the same node.
        /// </summary>
        private const string XPATH = "/ImagePal/Devices";
        /// <summary>
        /// Sort order of every device DataView. The indices FindDevice returns, the exclusion list
        /// in Compare and the indices passed to CompareAndAddDeviceToResultTable all count rows in
        /// this order, so changing it changes which reference row a target is paired with when
        /// several qualify.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "ClassGuid ASC, DeviceId ASC";
        private const string CLASS_EXTENSION = "Extension";
        /// <summary>
        /// Class GUID value that marks a device with no installed driver; Compare,
        /// CompareAndAddDeviceToResultTable, SetAddRecommendation and IsDriverInstalled all test it
        /// with exact, case-sensitive string equality.
        /// </summary>
        private const string CLASS_GUID_NO_DRIVER = "0000-00-00-0000-000000000000";
        /// <summary>
        /// Replaces an empty FriendlyName whenever a row is added to DT.
        /// </summary>
        private const string UNKNOWN_DEVICE = "Unknown device";
        private const string COL_DEVICE = "Device";
        /// <summary>
        /// Column names shared by the input Device tables and DT. The Target and Base suffixed
        /// columns hold the raw value of each side, while the unsuffixed Manufacturer and Driver
        /// columns in DT hold the display value: either the shared value or both sides joined by
        /// CompareResult.JoinTargetAndReference.
        /// </summary>
        public const string COL_CLASS_GUID = "ClassGuid";
        public const string COL_DEVICEID = "DeviceId";
        public const string COL_FRIENDLY_NAME = "FriendlyName";
        public const string COL_CLASS_NAME = "ClassName";
        public const string COL_CLASS_DESC = "ClassDesc";
        public const string COL_HARDWAREID = "HardwareId";
        public const string COL_COMPHARDWAREID = "CompHardwareId";
        public const string COL_OFFLINE = "Offline";
        public const string COL_MANUFACTURER = "Manufacturer";
        public const string COL_DRIVER_PROVIDER = "DriverProvider";
        public const string COL_DRIVER_DATE = "DriverDate";
        public const string COL_DRIVER_VERSION = "DriverVersion";
        public const string COL_OFFLINE_TARGET = "OfflineTarget";
        public const string COL_MANUFACTURER_TARGET = "ManufacturerTarget";
        public const string COL_DRIVER_PROVIDER_TARGET = "DriverProviderTarget";
        public const string COL_DRIVER_DATE_TARGET = "DriverDateTarget";
        public const string COL_DRIVER_VERSION_TARGET = "DriverVersionTarget";
        public const string COL_OFFLINE_BASE = "OfflineBase";
        public const string COL_MANUFACTURER_BASE = "ManufacturerBase";
        public const string COL_DRIVER_PROVIDER_BASE = "DriverProviderBase";
        public const string COL_DRIVER_DATE_BASE = "DriverDateBase";
        public const string COL_DRIVER_VERSION_BASE = "DriverVersionBase";
        public const string COL_SAME_MANUFACTURER = "SameManufacturer";
        public const string COL_SAME_DRIVER_PROVIDER = "SameDriverProvider";
        public const string COL_SAME_DRIVER_DATE = "SameDriverDate";
        public const string COL_SAME_DRIVER_VERSION = "SameDriverVersion";
        /// <summary>
        /// Comma-separated device id prefixes on a reference row. Such a row pairs with a target
        /// device only when one prefix starts some DeviceId on the other system (see FindDevice),
        /// and AddDeviceToResultTable never reports such a row as NotInstalled.
        /// </summary>
        public const string COL_IFEXISTDEVICEIDS = "IfExistDeviceIds";
        public const string COL_FLAGS = "Flags";
        /// <summary>
        /// Value read from the reference row's Flags column. CompareAndAddDeviceToResultTable tests
        /// it by equality, not as a bit mask, so a Flags value of 3 does not trigger the
        /// system-driver skip.
        /// </summary>
        public const int FlagsUsesSystemDrivers = 0x00000001;

        /// <summary>
        /// Values stored in SameManufacturer and SameDriverProvider. SameDriverDate and
        /// SameDriverVersion instead store the raw comparison sign, where 0 means equal.
        /// </summary>
        private const int SAME = 1;
        private const int DIFF = 0;

        /// <summary>
        /// Upper-case prefixes: a device id starting with one of them, after upper-casing, is not
        /// written to DT by either result-adding method.
        /// </summary>
        private static readonly string[] DeviceIdsToIgnore = { @"ROOT\LEGACY_" };

        /// <summary>
        /// Subsets of KnowledgeBase.Items.Drivers built on first use: Ignore and IgnoreExcept
        /// entries for IgnoreDeviceFromKb, and InfRequired entries for
        /// DeviceRequireInfInstallFromKb. Once built, they are never refreshed for the life of the
        /// instance.
        /// </summary>
        private KnowledgeBase.KBDriver[] _devicesToIgnoreFromKb;
        private KnowledgeBase.KBDriver[] _devicesInfRequiredFromKb;

        /// <summary>
        /// Groups of bus enumerator prefixes treated as interchangeable. CompareDeviceId drops the
        /// enumerator from both ids when each id starts with a prefix from the same group, so
        /// HDAUDIO\FUNC_01&amp;VEN_10EC and INTELAUDIO\FUNC_01&amp;VEN_10EC both reduce to
        /// FUNC_01&amp;VEN_10EC and compare equal.
        /// </summary>
        static readonly string[][] SameBusEnumerators = {
            // Audio devices with one native and another based on DTCxxxCaps
            new[] { @"HDAUDIO\", @"INTELAUDIO\" },
        };

        /// <summary>
        /// Turns on the extra enumerator-free fallback in Compare. Compare sets it to false on
        /// entry, so it has an effect only if it is set again before that fallback branch is
        /// reached.
        /// </summary>
        public bool CmpIgnoreBusEnumerator { get; set; }

        /// <summary>
        /// Target devices with a driver class whose USB or HID id carries VID, PID and REV parts;
        /// rebuilt by each Compare.
        /// </summary>
        public TRDevices.FirmwareDevice[] UsbDevices { get; private set; }

        /// <summary>
        /// Target devices with a driver class whose id starts with UEFI\RES_{ and carries a GUID
        /// and a revision; rebuilt by each Compare.
        /// </summary>
        public TRDevices.FirmwareDevice[] UefiDevices { get; private set; }

        /// <summary>
        /// Display values computed by GetSummary. Counts are strings, and the brushes and
        /// visibilities depend on the workflow type.
        /// </summary>
        public struct SummaryDisplay
        {
            public string MissingLabel { get; set; }
            public string MissingRecommendationsCount { get; set; }
            public string MissingSoftPaqsCount{ get; set; }
            public System.Windows.Media.Brush MissingFontColor { get; set; }
            public Visibility MissingIconVisibility { get; set; }
            public string OutOfDateLabel { get; set; }
            public string OutOfDateRecommendationsCount { get; set; }
            public string OutOfDateSoftPaqsCount { get; set; }
            public System.Windows.Media.Brush OutOfDateFontColor { get; set; }
            public Visibility OutOfDateIconVisibility { get; set; }
            public Visibility OutOfDateCriticalIconVisibility { get; set; }
        }

        /// <summary>
        /// Treats rows with the same FriendlyName as equal, so GetStatistics can count each device
        /// once with Distinct. A null or empty name hashes to 0, and two rows whose names are both
        /// null or both empty compare equal.
        /// </summary>
        private class TRDeviceRowComparer : IEqualityComparer<DataRow>
        {
            // Two TDDevices are equal if their friendly name are equal
            public bool Equals(DataRow row1, DataRow row2)
            {
                if (object.ReferenceEquals(row1, row2))
                {
                    return true;
                }
                else if (row1 == null || row2 == null)
                {
                    return false;
                }
                else
                {
                    return row1.Field<string>(COL_FRIENDLY_NAME) == row2.Field<string>(COL_FRIENDLY_NAME);
                }
            }

            public int GetHashCode(DataRow row)
            {
                if (row == null || string.IsNullOrEmpty(row.Field<string>(COL_FRIENDLY_NAME)))
                {
                    return 0;
                }

                return row.Field<string>(COL_FRIENDLY_NAME).GetHashCode();
            }
        }

        /// <summary>
        /// Returns true and the DataView index of the first row in dvSearchIn that matches deviceId
        /// under the given normalization flags and is not in exclusionList; otherwise foundAt is
        /// -1. Candidates come from a LIKE prefilter on the whole table. Each candidate must then
        /// pass, in order, the class GUID test, the optional exact hardware id test,
        /// CompareDeviceId and the IfExistDeviceIds check, and candidates are tried in the order
        /// Select returns them.
        /// </summary>
        private bool FindDevice(DataView dvSearchIn, DataView dvSearchSrc, string classGuid, string deviceId, List<int> exclusionList, out int foundAt,
            bool ignoreRevInstance = false, bool ignoreSubsysAndRevision = false, bool ignoreSubsysOnly = false, bool ignoreEnumerator = false, string hardwareId = null, bool matchExtensionDrivers = false)
        {
            foundAt = -1;

            //find device faster through the DataRow.Select() API
            var filterdId = TRSrv.EscSqlLikeValue(GetBaseDeviceId(deviceId, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly, true));
            var selectFilter = new System.Text.StringBuilder($"DeviceId LIKE '%{filterdId}%'");
            // Rows of the Extension class are filtered out unless the caller asks for them; the
            // parentheses keep the LIKE term grouped once the AND clause is appended.
            if (!matchExtensionDrivers)
            {
                selectFilter.Insert(0, '(');
                selectFilter.Append(") AND (ClassName <> 'Extension')");
            }
            // Searches the underlying table, not the view, so the view's filter and sort do not
            // apply here; the position in the view is recovered further down.
            var filteredRows = dvSearchIn.Table.Select(selectFilter.ToString());
            if (filteredRows.Length < 1)
            {
                return false;
            }

            // The device might differ only on their IfExistDeviceIds
            bool checkDevIfExist = dvSearchIn.Table.Columns.Contains(COL_IFEXISTDEVICEIDS);

            foreach (var row in filteredRows)
            {
                // Compare class Guid first, if specified
                if (classGuid == null || CompareClassGuid(row[COL_CLASS_GUID].ToString(), classGuid) == 0)
                {
                    // Search if any device has matched hardware Id
                    // e.g., COL_HARDWAREID content - "ACPI\VEN_AUO&DEV_1017&SUBSYS_AU01103C", with specified input "ACPI\VEN_AUO&DEV_1017&SUBSYS_AUS4102A"
                    if (hardwareId != null)
                    {
                        var deviceHardwareId = row[COL_HARDWAREID].ToString();
                        // This test needs an exact, case-insensitive match, unlike the normalized
                        // device id test below.
                        if (string.Compare(hardwareId, deviceHardwareId, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            continue;
                        }
                    }

                    // Next, compare device Id. If the device Id in the INF is tagged in front with "PCI\",
                    // assemble a device Id string with "PCI\" and then check for match.
                    var deviceIdBusEnumFree = row[COL_DEVICEID].ToString();
                    // The searched id is normalized with the caller's flags, while the row's id
                    // gets only instance, USB and enumerator handling (useDeviceIdBaseAsIs). So
                    // with ignoreRevInstance the target USB\VID_413C&PID_A02B&REV_0001 matches a
                    // reference row holding USB\VID_413C&PID_A02B. The second call also accepts
                    // reference ids stored without their PCI\ prefix.
                    if (CompareDeviceId(deviceId, deviceIdBusEnumFree, true, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly, ignoreEnumerator) == 0 ||
                        CompareDeviceId(deviceId, @"PCI\" + deviceIdBusEnumFree, true, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly, ignoreEnumerator) == 0)
                    {

                        // The IfExist rule applies only when the searched table has the column and
                        // a source view is given. CompareAndAddDeviceToResultTable passes no
                        // source, so its duplicate check skips this rule.
                        if (checkDevIfExist && dvSearchSrc != null)
                        {
                            string deviIfExist = row[COL_IFEXISTDEVICEIDS] is DBNull ? null : row[COL_IFEXISTDEVICEIDS].ToString();
                            bool hasIfExist = true;
                            // An empty list counts as satisfied. Otherwise one listed id that
                            // prefixes any DeviceId in the other table is enough, and a candidate
                            // with no such id is skipped.
                            if (!string.IsNullOrEmpty(deviIfExist))
                            {
                                hasIfExist = false;
                                foreach (var devId in deviIfExist.Split(','))
                                {
                                    // search for the devId in the other result
                                    var result = dvSearchSrc.Table.Select($"DeviceId LIKE '{TRSrv.EscSqlLikeValue(devId)}%'");
                                    if (result != null && result.Length != 0)
                                    {
                                        hasIfExist = true;
                                        break;
                                    }
                                }
                            }

                            if (!hasIfExist)
                            {
                                continue;
                            }
                        }

                        // Device is already included in original table, we need to get its index relative to the DataView
                        // for the caller of this method's subsequent processing.
                        var rowIndex = row.Table.Rows.IndexOf(row);

                        // If the row is not visible in the view, this stays -1. Unless -1 is
                        // excluded, foundAt then becomes -1, the loop ends and the method returns
                        // false.
                        var foundRowIndex = -1;
                        for (int j = 0; j < dvSearchIn.Count; j++)
                        {
                            if (dvSearchIn[j].Row.Table.Rows.IndexOf(dvSearchIn[j].Row) == rowIndex)
                            {
                                foundRowIndex = j;
                                break;
                            }
                        }

                        // If the device is not on the exclusion list, it's a match!
                        if (exclusionList == null || !exclusionList.Contains(foundRowIndex))
                        {
                            foundAt = foundRowIndex;
                            // Stops at the first acceptable candidate; an excluded candidate lets
                            // the search go on to the next row.
                            break;
                        }
                    }
                }
            }

            return (foundAt != -1);
        }

        /// <summary>
        /// Collects a device's compatible hardware ids from either of two XML shapes. One is a
        /// single CompHardwareId column on the Device table; the other is a child table named
        /// CompHardwareId linked through Device_Id, where the first column of each child row holds
        /// one id. The child table is read only when the column is absent. Blank values are
        /// dropped, and null is returned instead of an empty array.
        /// </summary>
        private static string[] GetCompatibleHardwareIds(DataView dv, DataRowView row)
        {
            List<string> hardwareIds = new List<string>();

            // When no more than one compatible hardware Id (By means of extensions devices (drivers)), it is in text format
            if (dv.Table.Columns.Contains(COL_COMPHARDWAREID))
            {
                string hardwareId = row[COL_COMPHARDWAREID].ToString();
                if (!string.IsNullOrWhiteSpace(hardwareId))
                {
                    hardwareIds.Add(hardwareId);
                }
            }
            // More than one compatible hardware Id is contained in a respective separate tables.
            else if (dv.Table.DataSet.Tables.Contains(COL_COMPHARDWAREID))
            {
                // Narrows the child table to the rows that belong to this device through its
                // Device_Id key.
                DataView compatDV = new DataView(dv.Table.DataSet.Tables[COL_COMPHARDWAREID], $"{COL_DEVICE}_Id = {row["Device_Id"]}", string.Empty, DataViewRowState.CurrentRows);
                for (int j = 0; j < compatDV.Count; j++)
                {
                    string hardwareId = compatDV[j][0].ToString();
                    if (!string.IsNullOrWhiteSpace(hardwareId))
                    {
                        hardwareIds.Add(hardwareId);
                    }
                }
            }

            if (hardwareIds.Count > 0)
            {
                return hardwareIds.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Parses an id that contains \VID_, &amp;PID_ and &amp;REV_ anywhere, ignoring case, with
        /// each tag found past position 0, and takes four characters after each tag. For example,
        /// USB\VID_413C&amp;PID_A02B&amp;REV_0001 yields 413C, A02B and 0001. When the id fails to
        /// parse, all three outputs stay null.
        /// </summary>
        private static bool UsbDeviceWithRevision(string deviceId, out string vendorId, out string productId, out string revisionId)
        {
            vendorId = null;
            productId = null;
            revisionId = null;
            var startVendorId = deviceId.IndexOf(@"\vid_", 0, StringComparison.OrdinalIgnoreCase);
            if (startVendorId > 0)
            {
                var startProductId = deviceId.IndexOf(@"&pid_", 0, StringComparison.OrdinalIgnoreCase);
                if (startProductId > 0)
                {
                    var startRevisionId = deviceId.IndexOf(@"&rev_", 0, StringComparison.OrdinalIgnoreCase);
                    if (startRevisionId > 0)
                    {
                        vendorId = deviceId.Substring(startVendorId + @"\vid_".Length, 4);
                        productId = deviceId.Substring(startProductId + @"&pid_".Length, 4);
                        revisionId = deviceId.Substring(startRevisionId + @"&rev_".Length, 4);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Parses an id that contains \RES_{ and &amp;REV_. The GUID is the 36 characters after the
        /// brace, the length of a GUID without braces, and the revision runs from after &amp;REV_
        /// to the end. For example, UEFI\RES_{12345678-ABCD-1234-ABCD-123456789ABC}&amp;REV_10
        /// gives that GUID and 10. Outputs stay null when either tag is missing.
        /// </summary>
        private static bool UefiDeviceWithRevision(string deviceId, out string guid, out string revisionId)
        {
            guid = null;
            revisionId = null;
            var startGuid = deviceId.IndexOf(@"\res_{", 0, StringComparison.OrdinalIgnoreCase);
            if (startGuid > 0)
            {
                var startRevisionId = deviceId.IndexOf(@"&rev_", 0, StringComparison.OrdinalIgnoreCase);
                if (startRevisionId > 0)
                {
                    guid = deviceId.Substring(startGuid + @"\res_{".Length, 36);
                    revisionId = deviceId.Substring(startRevisionId + @"&rev_".Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records one FirmwareDevice for a target row whose device id starts with USB\ or HID\. It
        /// tries the device id, then the hardware id, then each compatible id, and keeps the first
        /// one UsbDeviceWithRevision can parse; a row where none parse is not recorded.
        /// </summary>
        private void ProcessTargetUsbDevice(List<FirmwareDevice> usbDevices, string classGuidTarget, string deviceId, string hardwareId, DataView dv, DataRowView row)
        {
            if ((0 == deviceId.IndexOf("usb\\", 0, StringComparison.OrdinalIgnoreCase)) ||
                (0 == deviceId.IndexOf("hid\\", 0, StringComparison.OrdinalIgnoreCase)))
            {
                // Test for usb devices with VID & PID
                string usbDeviceId = null;
                // Every attempt overwrites the out values and nulls them on failure, so after this
                // chain they belong to whichever id was accepted.
                if (UsbDeviceWithRevision(deviceId, out var vendorId, out var productId, out var revisionId))
                {
                    usbDeviceId = deviceId;
                }
                if (usbDeviceId == null && !string.IsNullOrEmpty(hardwareId))
                {
                    if (UsbDeviceWithRevision(hardwareId, out vendorId, out productId, out revisionId))
                    {
                        usbDeviceId = hardwareId;
                    }
                }
                if (usbDeviceId == null)
                {
                    var hardwareIds = GetCompatibleHardwareIds(dv, row);
                    if (hardwareIds != null)
                    {
                        foreach (var hlHardwareId in hardwareIds)
                        {
                            if (UsbDeviceWithRevision(hlHardwareId, out vendorId, out productId, out revisionId))
                            {
                                usbDeviceId = hlHardwareId;
                                break;
                            }
                        }
                    }
                }

                if (usbDeviceId != null)
                {
                    FirmwareDevice usbDevice = new FirmwareDevice
                    {
                        ClassGuid = classGuidTarget,
                        FriendlyName = row[COL_FRIENDLY_NAME].ToString(),
                        HardwareId = usbDeviceId,
                        VendorId = vendorId,
                        ProductId = productId,
                        RevisionId = revisionId
                    };
                    usbDevices.Add(usbDevice);
                }
            }
        }

        /// <summary>
        /// Applies the same cascade as the USB case to ids starting with UEFI\RES_{, parsing with
        /// UefiDeviceWithRevision; rows where no id parses are not recorded.
        /// </summary>
        private void ProcessTargetUefiDevice(List<FirmwareDevice> uefiDevices, string classGuidTarget, string deviceId, string hardwareId, DataView dv, DataRowView row)
        {
            if (0 == deviceId.IndexOf("uefi\\res_{", 0, StringComparison.OrdinalIgnoreCase))
            {
                // Test for UEFI capsule update devices
                string uefiDeviceId = null;
                if (UefiDeviceWithRevision(deviceId, out var guid, out var revisionId))
                {
                    uefiDeviceId = deviceId;
                }
                if (uefiDeviceId == null && !string.IsNullOrEmpty(hardwareId))
                {
                    if (UefiDeviceWithRevision(hardwareId, out guid, out revisionId))
                    {
                        uefiDeviceId = hardwareId;
                    }
                }
                if (uefiDeviceId == null)
                {
                    var hardwareIds = GetCompatibleHardwareIds(dv, row);
                    if (hardwareIds != null)
                    {
                        foreach (var hlHardwareId in hardwareIds)
                        {
                            if (UefiDeviceWithRevision(hlHardwareId, out guid, out revisionId))
                            {
                                uefiDeviceId = hlHardwareId;
                                break;
                            }
                        }
                    }
                }

                if (uefiDeviceId != null)
                {
                    FirmwareDevice uefiDevice = new FirmwareDevice
                    {
                        ClassGuid = classGuidTarget,
                        FriendlyName = row[COL_FRIENDLY_NAME].ToString(),
                        HardwareId = uefiDeviceId,
                        VendorId = string.Empty,
                        ProductId = guid, // Abusing ProductId for guid
                        RevisionId = revisionId
                    };
                    uefiDevices.Add(uefiDevice);
                }
            }
        }

        /// <summary>
        /// Loads both XML inventories, then pairs each target device with a reference device
        /// through a fixed cascade of FindDevice calls. It writes a compared row for each pair and
        /// a NotInReference row for each unpaired target device, and afterwards every unpaired
        /// reference row with a ClassDesc becomes NotInstalled. If either load throws, it returns
        /// false with the exception message, and errorInTarget tells which input failed.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Device/Drivers information");
            error = string.Empty;
            CmpIgnoreBusEnumerator = false;
            // Stays true until the target loads, so an exception in the first LoadConfig is
            // charged to the target and one in the second to the reference.
            errorInTarget = true;

            //Load configuration
            DataSet ds;
            DataSet dsRef;
            try
            {
                ds = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;
                dsRef = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }

            // A view is null when its DataSet lacks a Device table with all the required columns,
            // and the loop for that side is then skipped.
            var dvTarget = GetDataView(ds, DEFAULT_DATA_SORT);
            var dvReference = GetDataView(dsRef, DEFAULT_DATA_SORT);
            // Hands both views to the callbacks before any matching starts.
            NotifyGetDataView(callbacks, dvTarget, dvReference);

            // Each run starts with a fresh table and a Good result unless MergeDT asks to append
            // to an existing DT; then rows and OverallResult accumulate across runs.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // Comparing Target System with Reference
            // At the same time build DataView for the Target System that is not present on the Reference.
            List<int> exclusionList = new List<int>();

            // Id prefixes with special handling. Smart card root devices and USB\COMPOSITE
            // hardware ids keep their hardware id as an exact filter, and devices under the listed
            // filter root are skipped entirely.
            var smartCardDevRoots = new[] { @"ROOT\SMARTCARDREADER\" };
            var usbDevNotCompatibleId = new[] { @"USB\COMPOSITE" };
            var ignoredRootFilterDevRoots = new[] { @"{A87C2E0F-9A46-46B8-8EC4-E33355FBE1F7}\KEYBOARDFILTER\" };
            List<FirmwareDevice> usbDevices = new List<FirmwareDevice>();
            List<FirmwareDevice> uefiDevices = new List<FirmwareDevice>();

            if (dvTarget != null)
            {
                for (int i = 0; i < dvTarget.Count; i++)
                {
                    string classGuid = dvTarget[i][COL_CLASS_GUID].ToString();
                    string deviceId = dvTarget[i][COL_DEVICEID].ToString();
                    string hardwareId = dvTarget[i][COL_HARDWAREID].ToString();
                    // hardwareIdOrigin keeps the raw value for searches and firmware parsing.
                    // hardwareId becomes the optional exact-match filter for FindDevice and is
                    // null for most devices.
                    string hardwareIdOrigin = hardwareId;

                    // USB devices not compatible with PS/2 devices (but simply the composite USB driver) does not require to support pure HW Id compare (CME-20)
                    if (!usbDevNotCompatibleId.Contains(hardwareId.ToUpper()))
                    {
                        // Only a hardware id equal to USB\COMPOSITE, ignoring case, survives as
                        // the filter.
                        hardwareId = null;
                    }

                    // Some root devices - smart card readers for instance - inbox drivers are not compatible with these.
                    // Drivers for matching device should have a hardware-id with only the base part (like ROOT\SMARTCARDREADER) required for compare
                    if (hardwareId == null)
                    {
                        // Restores the raw hardware id as the filter for devices whose upper-cased
                        // id starts with ROOT\SMARTCARDREADER\.
                        foreach (var devRoot in smartCardDevRoots)
                        {
                            if (deviceId.ToUpper().StartsWith(devRoot))
                            {
                                hardwareId = dvTarget[i][COL_HARDWAREID].ToString();
                            }
                        }
                    }

                    // Some root devices should be ignored since they are filter devices on top and required to be like exactly so
                    bool isRootDevToIgnored = false;
                    // Devices under the listed root get no result row at all and are not recorded
                    // as firmware devices either.
                    foreach (var root in ignoredRootFilterDevRoots)
                    {
                        if (deviceId.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            isRootDevToIgnored = true;
                            break;
                        }
                    }

                    if (!isRootDevToIgnored)
                    {
                        // True when the device has a driver class GUID. Only such devices are
                        // recorded as USB or UEFI firmware devices and try the class-constrained
                        // searches; driver-less devices rely on the class-free ones.
                        var offlineDevice = (classGuid != CLASS_GUID_NO_DRIVER);

                        // capture USB devices on this platform.
                        if (offlineDevice)
                        {
                            ProcessTargetUsbDevice(usbDevices, classGuid, deviceId, hardwareIdOrigin, dvTarget, dvTarget[i]);
                            ProcessTargetUefiDevice(uefiDevices, classGuid, deviceId, hardwareIdOrigin, dvTarget, dvTarget[i]);
                        }

                        // Search if any device on the reference platform has matching class GUID and the device Id.
                        if ((offlineDevice && FindDevice(dvReference, dvTarget, classGuid, hardwareIdOrigin, exclusionList, out int foundAt)) ||
                            (FindDevice(dvReference, dvTarget, null, hardwareIdOrigin, exclusionList, out foundAt)))
                        {
                            // A match!
                            CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                            // Records the paired reference index. This tier used the target's
                            // hardware id as the search key against reference DeviceIds, first
                            // with the class GUID and then without it, and both searches honored
                            // the exclusion list.
                            exclusionList.Add(foundAt);
                        }
                        // No matching of class GUID and device Id, search on the reference platform with matching class GUID and the hardware Id.
                        else if (FindDevice(dvReference, dvTarget, classGuid, deviceId, exclusionList, out foundAt, false, false, false, false, hardwareId))
                        {
                            // A match!
                            CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                            // The second tier searched with the target device id and the optional
                            // exact hardware id filter, constrained to the class GUID.
                            exclusionList.Add(foundAt);
                        }
                        // Nope, that didn't work. Compare with device Id again, but this time ignore class Guid and exclusion list.
                        else if ((offlineDevice || !FindDevice(dvReference, dvTarget, null, deviceId, null, out foundAt, false, false, false, false, hardwareId)))
                        {
                            #region Fallback for revision not specified either on reference or target

                            //Check peripheral driver (has REV in devid but reference have not the rev, also check target not have)
                            //EX: USB\VID_413C&amp;PID_A02B&amp;REV_0001		USB\VID_413C&PID_A02B 
                            if (offlineDevice && FindDevice(dvReference, dvTarget, classGuid, deviceId, exclusionList, out foundAt, true, false, false, false, hardwareId) ||
                                FindDevice(dvReference, dvTarget, null, deviceId, null, out foundAt, true, false, false, false, hardwareId))
                            {
                                // A match!
                                CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                                // Each fallback pairs a class-constrained search, which honors the
                                // exclusion list, with a class-free search that passes null and so
                                // may reuse a reference row already paired. This one strips the
                                // revision and instance from the target id only.
                                exclusionList.Add(foundAt);
                            }
                            //Check peripheral driver (has SUBSYS in devid but reference have not the subsys and rev, also check target not have)
                            //EX: PCI\VEN_14C3&DEV_14D6&SUBSYS_31731043&REV_03		PCI\VEN_14C3&DEV_1852 
                            else if (offlineDevice && FindDevice(dvReference, dvTarget, classGuid, deviceId, exclusionList, out foundAt, true, true, false, false, hardwareId) ||
                                FindDevice(dvReference, dvTarget, null, deviceId, null, out foundAt, true, true, false, false, hardwareId))
                            {
                                // A match!
                                CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                                // Here the target id loses everything from &SUBSYS_ on; for
                                // example, PCI\VEN_14C3&DEV_14D6&SUBSYS_31731043&REV_03 becomes
                                // PCI\VEN_14C3&DEV_14D6, which the reference id must then equal
                                // after its own instance handling.
                                exclusionList.Add(foundAt);
                            }
                            //EX: PCI\VEN_14C3&DEV_B839&SUBSYS_1041104D		PCI\VEN_14C3&DEV_B839&SUBSYS_103A1043 
                            else if ((offlineDevice && FindDevice(dvReference, dvTarget, classGuid, deviceId, exclusionList, out foundAt, false, false, true, false, hardwareId)) ||
                                     FindDevice(dvReference, dvTarget, null, deviceId, null, out foundAt, false, false, true, false, hardwareId))
                            {
                                // A match!
                                CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                                // This tier cuts only the SUBSYS segment and keeps what follows;
                                // for example, PCI\VEN_14C3&DEV_B839&SUBSYS_1041104D&REV_00
                                // becomes PCI\VEN_14C3&DEV_B839&REV_00.
                                exclusionList.Add(foundAt);
                            }
                            else if (CmpIgnoreBusEnumerator &&
                                ((offlineDevice && FindDevice(dvReference, dvTarget, classGuid, deviceId, exclusionList, out foundAt, true, false, false, true, hardwareId)) ||
                                FindDevice(dvReference, dvTarget, null, deviceId, null, out foundAt, true, false, false, true, hardwareId)))
                            {
                                // A match!
                                CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                                // Reached only when CmpIgnoreBusEnumerator is set. Both ids lose
                                // their leading bus enumerator and the target also loses its
                                // revision, so PCI\VEN_1&DEV_2&REV_01 is compared as VEN_1&DEV_2.
                                exclusionList.Add(foundAt);
                            }
                            else
                            {
                                // Last tier: each compatible id is tried as the search key. Both
                                // searches honor the exclusion list and leave out Extension rows,
                                // and the first hit wins.
                                string[] hardwareIds = GetCompatibleHardwareIds(dvTarget, dvTarget[i]);

                                bool found = false;
                                if (hardwareIds != null)
                                {
                                    foreach (var hlHardwareId in hardwareIds)
                                    {
                                        if ((offlineDevice && FindDevice(dvReference, dvTarget, classGuid, hlHardwareId, exclusionList, out foundAt, false, false, false, false, hardwareId, false)) ||
                                            (FindDevice(dvReference, dvTarget, null, hlHardwareId, exclusionList, out foundAt, false, false, false, false, hardwareId, false)))
                                        {
                                            CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                                            exclusionList.Add(foundAt);
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                #endregion Fallback for revision not specified either on reference or target

                                if (!found)
                                {
                                    // An unpaired target device is reported as new unless its
                                    // Offline column parses to a non-zero integer; a missing or
                                    // unparsable value keeps the device.
                                    bool isIncludeDevice = true;
                                    // Filter out the hardware which are not available offline.
                                    if (dvTarget.Table.Columns.Contains(COL_OFFLINE) &&
                                        int.TryParse(dvTarget[i][COL_OFFLINE].ToString(), out int offline) &&
                                        (offline != 0))
                                    {
                                        isIncludeDevice = false;
                                    }
                                    // A New Device in Target System
                                    if (isIncludeDevice)
                                    {
                                        AddDeviceToResultTable(DT, dvTarget, i, CompareResultType.NotInReference);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A match!
                            CompareAndAddDeviceToResultTable(dvTarget, i, dvReference, foundAt);
                            // Reached only for a driver-less device that the class-free search
                            // above found while ignoring the exclusion list. That reference row
                            // may already be paired with another target device and is paired again
                            // here.
                            exclusionList.Add(foundAt);
                        }
                    }
                }
            }
            // Published even when the target view was null, in which case both arrays are empty.
            this.UsbDevices = usbDevices.ToArray();
            this.UefiDevices = uefiDevices.ToArray();

            // Comparing Reference System to Target used to build a table of devices on the Reference
            // that were not present on the Target System.
            if (dvReference != null)
            {
                // i counts reference view positions, the same index space FindDevice returned, so
                // the exclusion list lines up with it.
                for (int i = 0; i < dvReference.Count; i++)
                {
                    // We take only the missing device that has its name specified otherwise we still have a number of useless devices like:
                    // Bluetooth HCI transport, HD Mode, Open Hotspot mode,UMA receiver, etc.

                    if (!exclusionList.Contains(i))
                    {
                        if (!string.IsNullOrEmpty(dvReference[i][COL_CLASS_DESC].ToString()))
                        {
                            AddDeviceToResultTable(DT, dvReference, i, CompareResultType.NotInstalled);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies an Update knowledge entry to each DT row that is not NotInstalled, whose device
        /// id matches kb.DeviceId (row id normalized, KB id as is) and whose class matches when the
        /// KB gives one. With a KB driver version, a row is skipped when its target version is
        /// already at or above it, or when its base version is known and differs from it. For
        /// example, KB 2.0 with target 1.5 and base 2.0 qualifies, but base 1.8 does not.
        /// </summary>
        private void SetUpdateRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            foreach (DataRow row in DT.Rows)
            {
                string rowDeviceId = row[COL_DEVICEID].ToString();
                string rowClassGuid = row[COL_CLASS_GUID].ToString();

                if ((int)row["CompareResultType"] == (int)CompareResultType.NotInstalled)
                {
                    continue;
                }

                // Update the DT row properly if device Id matches 
                if (CompareDeviceId(rowDeviceId, kb.DeviceId, true) != 0)
                {
                    continue;
                }

                // And if ClassId is empty or matches
                if (!string.IsNullOrEmpty(kb.ClassGuid))
                {
                    if (CompareClassGuid(rowClassGuid, kb.ClassGuid) != 0)
                    {
                        continue;
                    }
                }

                // If the knowledge describes a driver version
                if (!string.IsNullOrEmpty(kb.DriverVersion))
                {
                    // If target driver version is already higher, we're done. Don't add recommendation.
                    var driverVersionTarget = row[COL_DRIVER_VERSION_TARGET].ToString();
                    if (!string.IsNullOrEmpty(driverVersionTarget))
                    {
                        // driverVersion is higher or equal to kb.DriverVersion?
                        if (TRSrv.CompareVersion(driverVersionTarget, kb.DriverVersion) >= 0)
                        {
                            continue;
                        }
                    }

                    // If the version match with the one defined in the knowledge, update the row.
                    var driverVersionBase = row[COL_DRIVER_VERSION_BASE].ToString();
                    if (!string.IsNullOrEmpty(driverVersionBase))
                    {
                        var versionResult = TRSrv.CompareVersion(driverVersionBase, kb.DriverVersion);
                        if (versionResult != 0)
                        {
                            continue;
                        }
                    }
                }

                // Any defined type marks the row out of date; only Critical sets the critical
                // flag, which also decides how far OverallResult is raised.
                if (kbInfo.Type != KnowledgeBase.KnowledgeType.Undefined)
                {
                    var critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                    RecommendationRowMethods.RecommendationOutOfDate(row, critical, null);
                    OverallResult = CompareOverallResultTypeMethods.Update(OverallResult, critical);
                }

                // Set the comments if defined
                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    row["RecommendationComments"] = kbInfo.Comments;
                }
            }
        }

        /// <summary>
        /// Turns matching DT rows into NotInstalledFromKnowledge entries filled from a Recommended
        /// or Critical KB entry; other types do nothing. NotInstalled rows match by hardware id or,
        /// failing that, by device id. Other rows match only when they carry the no-driver class
        /// GUID and a matching device id.
        /// </summary>
        private void SetAddRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended &&
                kbInfo.Type != KnowledgeBase.KnowledgeType.Critical)
            {
                return;
            }

            foreach (DataRow row in DT.Rows)
            {
                string rowDeviceId = row[COL_DEVICEID].ToString();
                string rowHardwareId = row[COL_HARDWAREID].ToString();
                string rowClassGuid = row[COL_CLASS_GUID].ToString();

                if ((int)row["CompareResultType"] == (int)CompareResultType.NotInstalled)
                {
                    // Update the DT row properly if device Id matches the base listed in the list
                    if (!string.IsNullOrEmpty(rowHardwareId) &&
                        CompareDeviceId(rowHardwareId, kb.DeviceId, true) == 0)
                    {
                        // ok digest
                    }
                    // or if
                    else if (string.IsNullOrEmpty(rowDeviceId))
                    {
                        // A row that failed the hardware id test and has no device id cannot
                        // match.
                        continue;
                    }
                    //  ... target device id matches the one in the knowledge.
                    else if (CompareDeviceId(rowDeviceId, kb.DeviceId, true) != 0)
                    {
                        continue;
                    }
                }
                else
                {
                    // MEBA-2488: - should only check not installed (not existing / maintained in registry) devices
                    if (rowClassGuid != CLASS_GUID_NO_DRIVER || CompareDeviceId(rowDeviceId, kb.DeviceId, true) != 0)
                    {
                        continue;
                    }
                }

                // If the base driver date is lower than what's described in the knowledge, update the row.
                if (!string.IsNullOrEmpty(kb.DriverDate))
                {
                    // The row is skipped when its base driver date is known and not older than the
                    // KB date; an unknown base date lets it through.
                    var driverDateBase = row[COL_DRIVER_DATE_BASE].ToString();
                    if (!string.IsNullOrEmpty(driverDateBase))
                    {
                        var dateResult = TRSrv.CompareDate(driverDateBase, kb.DriverDate);
                        if (dateResult >= 0)
                        {
                            continue;
                        }
                    }
                }

                // Time to put the result in the DataTable.
                #region Add class/device description if specified in the Knowledge
                if (!string.IsNullOrEmpty(kb.ClassName))
                {
                    // KB descriptions overwrite the row's class and name fields only where the KB
                    // provides a value.
                    row[COL_CLASS_NAME] = kb.ClassName;
                }

                if (!string.IsNullOrEmpty(kb.ClassDesc))
                {
                    row[COL_CLASS_DESC] = kb.ClassDesc;
                }

                if (!string.IsNullOrEmpty(kb.FriendlyName))
                {
                    row[COL_FRIENDLY_NAME] = kb.FriendlyName;
                }
                #endregion

                #region Prefix available offline driver info with 'Base:' and set columns with values from the knowledge

                // Notice that 'ManufacturerTarget', 'DriverProviderTarget', 'DriverDateTarget' and 'DriverVersionTarget' are left unchanged since no offline version is present...

                // Manufacturer
                if (!string.IsNullOrEmpty(kb.Manufacturer))
                {
                    // The KB values fill the Base columns and, further down, the display columns,
                    // joined with an empty target side.
                    row[COL_MANUFACTURER_BASE] = kb.Manufacturer;
                }

                // Driver Provider
                if (!string.IsNullOrEmpty(kb.DriverProvider))
                {
                    row[COL_DRIVER_PROVIDER_BASE] = kb.DriverProvider;
                }

                // Driver Date
                if (!string.IsNullOrEmpty(kb.DriverDate))
                {
                    row[COL_DRIVER_DATE_BASE] = kb.DriverDate;
                }

                // Driver Version
                if (!string.IsNullOrEmpty(kb.DriverVersion))
                {
                    row[COL_DRIVER_VERSION_BASE] = kb.DriverVersion;
                }

                // Manufacturer
                if (!string.IsNullOrEmpty(kb.Manufacturer))
                {
                    row[COL_MANUFACTURER] = CompareResult.JoinTargetAndReference(string.Empty, kb.Manufacturer);
                }
                // Driver Provider
                if (!string.IsNullOrEmpty(kb.DriverProvider))
                {
                    row[COL_DRIVER_PROVIDER] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverProvider);
                }

                // Driver Date
                if (!string.IsNullOrEmpty(kb.DriverDate))
                {
                    row[COL_DRIVER_DATE] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverDate);
                }

                // Driver Version
                if (!string.IsNullOrEmpty(kb.DriverVersion))
                {
                    row[COL_DRIVER_VERSION] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverVersion);
                }
                #endregion

                // The result type changes in place, so GetStatistics now counts the row as a
                // missing driver instead of as NotInstalled.
                row["CompareResultType"] = (int)CompareResultType.NotInstalledFromKnowledge;

                // The overall result goes to at least Warning, and Critical entries raise it to
                // Error and replace the recommendation level and comment.
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);

                row["Recommendation"] = (int)RecommendationType.Recommended;
                row["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;

                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                    row["Recommendation"] = (int)RecommendationType.Critical;
                    row["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
                }
                // Any solutions already on the row are replaced by one SolutionSoftpaq per KB
                // update info; without update info the row keeps its existing Solutions.
                if (kb.Solutions != null && kb.Solutions.UpdatesInfo != null && kb.Solutions.UpdatesInfo.Length > 0)
                {
                    List<SolutionSoftpaq> solutions = new List<SolutionSoftpaq>();
                    foreach (Solution.UpdateInfo info in kb.Solutions.UpdatesInfo)
                    {
                        var solSp = new SolutionSoftpaq(Solution.SolutionType.Softpaq, null, null, null)
                        {
                            Info = info
                        };
                        solutions.Add(solSp);
                    }
                    row["Solutions"] = solutions;
                }

                // Set the comments if defined in the knowledge
                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    // KB comments take priority over the defaults set above; without them, a
                    // provider that TRSrv.IsProviderMicrosoft recognizes gets its own comment.
                    row["RecommendationComments"] = kbInfo.Comments;
                }
                // Or comments if one argument is Microsoft?
                else if (!string.IsNullOrEmpty(kb.DriverProvider) && TRSrv.IsProviderMicrosoft(kb.DriverProvider))
                {
                    row["RecommendationComments"] = Strings.MICROSOFT_UPDATE_RECOMMENDED;
                }
            }
        }

        /// <summary>
        /// Dispatches on the entry's action: the two recommend actions add missing drivers, Update
        /// flags outdated ones, and any other action is ignored.
        /// </summary>
        private void SetRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            var action = kbInfo.Action;
            switch (action)
            {
                case KnowledgeBase.Action.Recommend:
                case KnowledgeBase.Action.RecommendDriver:
                    SetAddRecommendation(kb, kbInfo);
                    break;
                case KnowledgeBase.Action.Update:
                    SetUpdateRecommendation(kb, kbInfo);
                    break;
            }
        }

        /// <summary>
        /// Runs the base recommendations first, then applies each KB driver entry that has a
        /// DeviceId, yields KB info and is in Undefined mode. It then scans DT once, removing rows
        /// matched by Ignore entries and appending the INF-install note to rows whose solutions
        /// need it. When the KB lists no drivers, it returns before that scan.
        /// </summary>
        public override void GetRecommendations()
        {
            KnowledgeBase.KBDriver[] drivers = KnowledgeBase.Items.Drivers;
            Logger.Default.WriteLine("Setting up recommendations for Devices");
            base.GetRecommendations();
            if (drivers.Length == 0)
            {
                return;
            }

            foreach (var driver in drivers)
            {
                // If driver device id isn't defined, there's no point to actually do anything with the driver
                if (!string.IsNullOrEmpty(driver.DeviceId))
                {
                    // When ProcessKBInfos returns null the entry is skipped; entries in other
                    // modes reach the rows only through the cached lists used in the pass below.
                    var kbInfo = KnowledgeBase.Instance.ProcessKBInfos(driver.Info, KnowledgeBase.Action.Undefined);
                    if (kbInfo != null)
                    {
                        if (driver.Mode == KnowledgeBase.KBDriverModes.Undefined)
                        {
                            SetRecommendation(driver, kbInfo);
                        }
                    }
                }
            }

            // pass 1 on KB for removing rows
            var rowsToRemove = new List<DataRow>();
            // Rows are collected here and removed after the loop, because DT.Rows cannot be
            // changed while it is being enumerated.
            foreach (System.Data.DataRow row in DT.Rows)
            {
                // OfflineTarget is an int column, and DBNull counts as online.
                var rowOffline = (row[COL_OFFLINE_TARGET] is DBNull) ? false : ((int)row[COL_OFFLINE_TARGET] != 0);
                List<SolutionSoftpaq> solutions = null;
                if (!(row["Solutions"] is DBNull))
                {
                    solutions = (List<SolutionSoftpaq>)row["Solutions"];
                }
                var rowClassGuid = row[COL_CLASS_GUID].ToString();
                var rowDeviceId = row[COL_DEVICEID].ToString();

                if (IgnoreDeviceFromKb(rowClassGuid, rowDeviceId, rowOffline, solutions))
                {
                    rowsToRemove.Add(row);
                    continue;
                }

                // Mark rows whose SoftPaq requires an INF install
                if (DeviceRequireInfInstallFromKb(rowDeviceId, solutions))
                {
                    var comments = row["RecommendationComments"].ToString();
                    // The note is appended to any existing comment with a dash separator.
                    comments = string.IsNullOrEmpty(comments) ? Strings.INF_INSTALL_REQUIRED : comments + " - " + Strings.INF_INSTALL_REQUIRED;
                    row["RecommendationComments"] = comments;
                }
            }
            foreach (var row in rowsToRemove)
            {
                DT.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Nothing is set up here; DT, the result and the firmware device arrays are filled by
        /// Compare.
        /// </summary>
        public TRDevices() : base(null)
        {
        }

        /// <summary>
        /// Counts DT rows through GetStatistics, which can also raise OverallResult, and turns the
        /// counts into labels, count strings, colors and icon visibilities. In the OSMigration
        /// workflow the labels change and colors and icons stay neutral. The two summary rows are
        /// also written into a new ResultsHtml, replacing its previous content.
        /// </summary>
        public SummaryDisplay GetSummary(IXVEVO.ImageAssistant.ImagePal.Interfaces.IWorkflowCtrl workFlow)
        {
            var statistics = GetStatistics(workFlow, false);

            ResultsHtml = new System.Text.StringBuilder();
            // The out-of-date icon needs out-of-date rows and no critical ones, while the critical
            // icon needs at least one critical row, so at most one of the two is visible.
            var summary = new SummaryDisplay
            {
                MissingLabel = workFlow.WorkFlow == WorkFlowType.OSMigration ? Strings.RECOMMENDED : Strings.MISSING_DRIVERS,
                MissingRecommendationsCount = statistics.YellowBangRecommendation > 0 ? statistics.YellowBangRecommendation.ToString() : "0",
                MissingSoftPaqsCount = statistics.YellowBangSoftPaq > 0 ? statistics.YellowBangSoftPaq.ToString() : "0",
                MissingFontColor = ((statistics.YellowBangRecommendation > 0) && (workFlow.WorkFlow != WorkFlowType.OSMigration)) ? TRBase.ErrorColor : TRBase.OkColor,
                MissingIconVisibility = (statistics.YellowBangRecommendation > 0) && (workFlow.WorkFlow != WorkFlowType.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
                OutOfDateLabel = workFlow.WorkFlow == WorkFlowType.OSMigration ? Strings.OPTIONAL : Strings.OUT_OF_DATE,
                OutOfDateRecommendationsCount = statistics.OutOfDateRecommendation > 0 ? statistics.OutOfDateRecommendation.ToString() : "0",
                OutOfDateSoftPaqsCount = statistics.OutOfDateSoftPaq > 0 ? statistics.OutOfDateSoftPaq.ToString() : "0",
                OutOfDateFontColor = (statistics.OutOfDateRecommendation > 0) && (workFlow.WorkFlow != WorkFlowType.OSMigration) ? ((statistics.OutOfDateCriticalRecommendation > 0) ? TRBase.ErrorColor : TRBase.FairStatusColor) : TRBase.OkColor,
                OutOfDateIconVisibility = (statistics.OutOfDateRecommendation > 0) && (statistics.OutOfDateCriticalRecommendation < 1) && (workFlow.WorkFlow != WorkFlowType.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
                OutOfDateCriticalIconVisibility = (statistics.OutOfDateCriticalRecommendation > 0) && (workFlow.WorkFlow != WorkFlowType.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
            };

            // Each HTML row carries the label, the color of the brush chosen above and the count
            // string.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.MissingLabel, ReportHTML.ItemColor(summary.MissingFontColor), summary.MissingRecommendationsCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.OutOfDateLabel, ReportHTML.ItemColor(summary.OutOfDateFontColor), summary.OutOfDateRecommendationsCount);

            return summary;
        }

        /// <summary>
        /// Ordinal comparison ignoring case that returns the string.Compare sign; callers only test
        /// for 0.
        /// </summary>
        private static int CompareClassGuid(string classGuidTarget, string classGuidBase)
        {
            return (string.Compare(classGuidTarget, classGuidBase, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reduces a device id to the part used for matching. The optional steps run in order: cut
        /// the SUBSYS segment, then cut from SUBSYS, or else from REV, to the end. If neither of
        /// those two cuts happened, a USB id keeps only its first two segments; otherwise a
        /// trailing instance segment that starts with a digit is dropped. Finally the bus
        /// enumerator can be removed. A tag found at position 0 is ignored.
        /// </summary>
        public static string GetBaseDeviceId(string deviceId, bool ignoreRevision = false, bool ignoreSubsysAndRevision = false, bool ignoreSubsysOnly = false, bool ignoreEnumerator = false)
        {
            var baseDeviceId = deviceId;

            bool isBase = false;

            int idx;

            // Clip off -SUBSYS_#####
            if (ignoreSubsysOnly)
            {
                // For example, PCI\VEN_1&DEV_2&SUBSYS_3&REV_04 becomes PCI\VEN_1&DEV_2&REV_04, and
                // with no & after the tag the id is cut at the tag. This step does not mark the id
                // as base, so instance clipping can still follow.
                idx = baseDeviceId.LastIndexOf(@"&SUBSYS_", StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                {
                    var idxAmp = baseDeviceId.IndexOf('&', idx + 1);
                    if (idxAmp > 0)
                    {
                        baseDeviceId = baseDeviceId.Substring(0, idx) + baseDeviceId.Substring(idxAmp);
                    }
                    else
                    {
                        baseDeviceId = baseDeviceId.Substring(0, idx);
                    }
                }
            }

            // Clip off -REV_##### & -SUBSYS_#####
            if (ignoreSubsysAndRevision)
            {
                // Cuts everything from the last &SUBSYS_ on, which also removes REV and the
                // instance segment. When ignoreSubsysOnly is also set, the tag is already gone and
                // nothing is cut here.
                idx = baseDeviceId.LastIndexOf(@"&SUBSYS_", StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                {
                    baseDeviceId = baseDeviceId.Substring(0, idx);
                    isBase = true;
                }
            }
            // Clip off -REV_#####
            else if (ignoreRevision)
            {
                // Used only when ignoreSubsysAndRevision is off; USB\VID_413C&PID_A02B&REV_0001
                // becomes USB\VID_413C&PID_A02B, and any instance segment after the revision goes
                // with it.
                idx = baseDeviceId.LastIndexOf(@"&REV_", StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                {
                    baseDeviceId = baseDeviceId.Substring(0, idx);
                    isBase = true;
                }
            }

            if (!isBase)
            {
                // Special case for USB devices - shorten device Id to 'USB/VID_XXXX&PID_XXXX[...]' or 'HID/VID_XXXX&PID_XXXX[...]'

                var usbIdStrings = baseDeviceId.Split('\\');
                // Needs at least three segments, a first segment containing usb and a second
                // containing both vid_ and pid_. For example,
                // USB\VID_413C&PID_A02B&REV_0001\5&2F3&0&1 becomes USB\VID_413C&PID_A02B&REV_0001,
                // which keeps the revision.
                if (usbIdStrings.Length > 2 && usbIdStrings[0].ToLower().Contains("usb") && usbIdStrings[1].ToLower().Contains("vid_") && usbIdStrings[1].ToLower().Contains("pid_"))
                {
                    // Also, do not clip off the PID.
                    baseDeviceId = usbIdStrings[0] + "\\" + usbIdStrings[1];
                    isBase = true;
                }
            }

            // Clip off instance data on matching id's
            if (!isBase)
            {
                idx = baseDeviceId.LastIndexOf("\\", StringComparison.Ordinal);
                var idStrings = baseDeviceId.Split('\\');

                // Only a last segment that begins with a digit counts as instance data. For
                // example, ACPI\PNP0A08\0 becomes ACPI\PNP0A08, while ROOT\SYSTEM\0000 keeps its
                // instance, and an id whose first segment is SWC is restored to the unmodified
                // input.
                if (idx >= 0 && (baseDeviceId.Length > idx + 1) && char.IsDigit(baseDeviceId[idx + 1]))
                {

                    if (idStrings[0].ToLower() == "swc")
                    {
                        baseDeviceId = deviceId;
                        isBase = true;
                    }
                    else
                    {
                        var deviceIdBase = baseDeviceId.Substring(0, idx);
                        if (string.Compare(deviceIdBase, @"ROOT\SYSTEM", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            baseDeviceId = deviceIdBase;
                        }
                    }
                }
            }

            // Drops everything up to the first backslash, so an id that lost its instance above
            // ends up as only its hardware part, such as VEN_8086&DEV_1234.
            if (ignoreEnumerator)
            {
                // Remove bus enumerator from device identifier if any (MEBA-2479) -- handled above for other devices
                idx = baseDeviceId.IndexOf('\\');
                if (idx > 0)
                {
                    baseDeviceId = baseDeviceId.Substring(idx + 1);
                }
            }

            return (baseDeviceId);
        }

        // Comparing for equality of device Ids. Special attention to USB devices where only the product Id and
        // vendor Id at the beginning of USB device Id is being compared.
        public int CompareDeviceId(string deviceIdTarget, string deviceIdBase, bool useDeviceIdBaseAsIs = false,
            bool ignoreRevInstance = false, bool ignoreSubsysAndRevision = false, bool ignoreSubsysOnly = false, bool ignoreEnumerator = false)
        {
            // Even when the caller did not ask to drop enumerators, they are dropped if both ids
            // start with prefixes from one SameBusEnumerators group, ignoring case in the current
            // culture.
            if (!ignoreEnumerator)
            {
                // Compare ignoring bus enumerator for specific bus
                ignoreEnumerator =
                    SameBusEnumerators
                    .Select(sameEnumerator => new { sameEnumerator, enumTarget = sameEnumerator.Any(enumerator => deviceIdTarget.StartsWith(enumerator, StringComparison.CurrentCultureIgnoreCase)) })
                    .Select(a => new { a, enumBase = a.sameEnumerator.Any(enumerator => deviceIdBase.StartsWith(enumerator, StringComparison.CurrentCultureIgnoreCase)) })
                    .Where(a => a.a.enumTarget && a.enumBase)
                    .Select(a => a.a.enumTarget).ToArray().Any();
            }

            // Returns the string.Compare result of the two normalized ids, ignoring case, and
            // callers only test for 0. With useDeviceIdBaseAsIs the second id skips the REV and
            // SUBSYS clipping but still gets USB, instance and enumerator handling.
            var baseDeviceIdTarget = GetBaseDeviceId(deviceIdTarget, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly, ignoreEnumerator);
            var baseDeviceIdBase = useDeviceIdBaseAsIs
                ? GetBaseDeviceId(deviceIdBase, false, false, false, ignoreEnumerator)
                : GetBaseDeviceId(deviceIdBase, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly, ignoreEnumerator);
            return (string.Compare(baseDeviceIdTarget, baseDeviceIdBase, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds devices not included on one or the other system
        /// </summary>
        /// <param name="tableResult"></param>
        /// <param name="dv"> DataView of all the devices one system or the other</param>
        /// <param name="dvIndex">DataView index</param>
        /// <param name="resultType">Result type - present on Target but not Reference. Present on Reference but not Target.</param>
        private void AddDeviceToResultTable(DataTable tableResult, DataView dv, int dvIndex, CompareResultType resultType)
        {
            // The id is trimmed and upper-cased only for this prefix check; the row keeps the
            // original value.
            string devId = dv[dvIndex][COL_DEVICEID].ToString().Trim().ToUpper();

            if (DeviceIdsToIgnore.Any(ignore => devId.StartsWith(ignore)))
            {
                return;
            }

            // Reference rows that carry IfExistDeviceIds are never reported as NotInstalled,
            // whether or not the listed devices exist.
            if (resultType == CompareResultType.NotInstalled)
            {
                // Some devices need to be ignored because requried to exist on another device.

                // check for devices currently skipped (in KB or by any other reasons)
                var skip = (dv.Table.Columns.Contains(COL_IFEXISTDEVICEIDS) && !(dv[dvIndex][COL_IFEXISTDEVICEIDS] is DBNull)) ? dv[dvIndex][COL_IFEXISTDEVICEIDS].ToString() : null;
                if (!string.IsNullOrEmpty(skip))
                {
                    // skipped on target device, no record is NotInstalled
                    return;
                }
            }

            DataRow row = NewRow(tableResult);

            row[COL_CLASS_GUID] = dv[dvIndex][COL_CLASS_GUID];
            row[COL_CLASS_NAME] = dv[dvIndex][COL_CLASS_NAME];
            row[COL_CLASS_DESC] = dv[dvIndex][COL_CLASS_DESC];
            row[COL_FRIENDLY_NAME] = dv[dvIndex][COL_FRIENDLY_NAME];
            row[COL_DEVICEID] = dv[dvIndex][COL_DEVICEID];
            row[COL_HARDWAREID] = dv[dvIndex][COL_HARDWAREID];
            row[COL_MANUFACTURER] = dv[dvIndex][COL_MANUFACTURER];
            row[COL_DRIVER_PROVIDER] = dv[dvIndex][COL_DRIVER_PROVIDER];
            row[COL_DRIVER_DATE] = dv[dvIndex][COL_DRIVER_DATE];
            row[COL_DRIVER_VERSION] = dv[dvIndex][COL_DRIVER_VERSION];

            // NotInReference rows come from the target view, so the source values fill the Target
            // columns and the Base side is zero or empty; otherwise the source is the reference
            // and the sides swap.
            if (resultType.Equals(CompareResultType.NotInReference))
            {
                row[COL_OFFLINE_TARGET] = 0;

                if (dv.Table.Columns.Contains(COL_OFFLINE))
                {
                    row[COL_OFFLINE_TARGET] = dv[dvIndex][COL_OFFLINE];
                }
                row[COL_MANUFACTURER_TARGET] = dv[dvIndex][COL_MANUFACTURER];
                row[COL_DRIVER_PROVIDER_TARGET] = dv[dvIndex][COL_DRIVER_PROVIDER];
                row[COL_DRIVER_DATE_TARGET] = dv[dvIndex][COL_DRIVER_DATE];
                row[COL_DRIVER_VERSION_TARGET] = dv[dvIndex][COL_DRIVER_VERSION];
                row[COL_OFFLINE_BASE] = 0;
                row[COL_MANUFACTURER_BASE] = row[COL_DRIVER_PROVIDER_BASE] = row[COL_DRIVER_DATE_BASE] = row[COL_DRIVER_VERSION_BASE] = string.Empty;
            }
            else
            {
                row[COL_OFFLINE_BASE] = 0;

                if (dv.Table.Columns.Contains(COL_OFFLINE))
                {
                    row[COL_OFFLINE_BASE] = dv[dvIndex][COL_OFFLINE];
                }
                row[COL_MANUFACTURER_BASE] = dv[dvIndex][COL_MANUFACTURER];
                row[COL_DRIVER_PROVIDER_BASE] = dv[dvIndex][COL_DRIVER_PROVIDER];
                row[COL_DRIVER_DATE_BASE] = dv[dvIndex][COL_DRIVER_DATE];
                row[COL_DRIVER_VERSION_BASE] = dv[dvIndex][COL_DRIVER_VERSION];

                row[COL_OFFLINE_TARGET] = 0;
                row[COL_MANUFACTURER_TARGET] = row[COL_DRIVER_PROVIDER_TARGET] = row[COL_DRIVER_DATE_TARGET] = row[COL_DRIVER_VERSION_TARGET] = string.Empty;

                // Only rows from the reference side get the Available comment and the reference
                // row's solutions.
                row["RecommendationComments"] = Strings.AVAILABLE;

                bool showAutoRecommend;
                Solutions.SetSolutions(row, dv[dvIndex], out showAutoRecommend);
            }

            // Not Installed indicates a device was found on the base system but not the target.

            row["CompareResultType"] = (int)resultType;
            // Only the provider, date and version Same columns are written here, all as DIFF.
            row[COL_SAME_DRIVER_PROVIDER] = row[COL_SAME_DRIVER_DATE] = row[COL_SAME_DRIVER_VERSION] = DIFF;

            // Friendly names are empty on some devices
            if (string.IsNullOrEmpty(row[COL_FRIENDLY_NAME].ToString()))
            {
                row[COL_FRIENDLY_NAME] = UNKNOWN_DEVICE;
            }

            tableResult.Rows.Add(row);
        }

        /// <summary>
        /// Builds the DT row for a paired target and reference device. Manufacturer and provider
        /// are compared as strings, date and version through TRSrv. The verdict comes from the date
        /// when both dates exist and differ, and from the version otherwise. The row can still be
        /// dropped at the end: legacy ids, offline duplicates already in DT, and reference entries
        /// flagged for system drivers whose target has a driver.
        /// </summary>
        private void CompareAndAddDeviceToResultTable(DataView dvTarget, int dvTargetIndex, DataView dvBase, int dvBaseIndex)
        {
            string manufacturerTarget = dvTarget[dvTargetIndex][COL_MANUFACTURER].ToString();
            string driverProviderTarget = dvTarget[dvTargetIndex][COL_DRIVER_PROVIDER].ToString();
            string driverDateTarget = dvTarget[dvTargetIndex][COL_DRIVER_DATE].ToString();
            string driverVersionTarget = dvTarget[dvTargetIndex][COL_DRIVER_VERSION].ToString();

            string manufacturerBase = dvBase[dvBaseIndex][COL_MANUFACTURER].ToString();
            string driverProviderBase = dvBase[dvBaseIndex][COL_DRIVER_PROVIDER].ToString();
            string driverDateBase = dvBase[dvBaseIndex][COL_DRIVER_DATE].ToString();
            string driverVersionBase = dvBase[dvBaseIndex][COL_DRIVER_VERSION].ToString();

            var sameManufacturer = string.Compare(manufacturerTarget, manufacturerBase, StringComparison.OrdinalIgnoreCase) == 0 ? SAME : DIFF;
            var sameDriverProvider = string.Compare(driverProviderTarget, driverProviderBase, StringComparison.OrdinalIgnoreCase) == 0 ? SAME : DIFF;
            var driverDateComp = TRSrv.CompareDate(driverDateTarget, driverDateBase);
            var driverVersionComp = TRSrv.CompareVersion(driverVersionTarget, driverVersionBase);

            var validTargetDriverDate = !string.IsNullOrEmpty(driverDateTarget);
            var validBaseDriverDate = !string.IsNullOrEmpty(driverDateBase);

            var isTargetProviderMicrosoft = TRSrv.IsProviderMicrosoft(driverProviderTarget);
            var isBaseProviderMicrosoft = TRSrv.IsProviderMicrosoft(driverProviderBase);

            // Flags comes from the reference row; a missing column, DBNull or unparsable text
            // leaves it at 0.
            int flags = 0;
            if (dvBase.Table.Columns.Contains(COL_FLAGS))
            {
                if (!(dvBase[dvBaseIndex][COL_FLAGS] is DBNull))
                {
                    int.TryParse(dvBase[dvBaseIndex][COL_FLAGS].ToString(), out flags);
                }
            }

            // When both providers are known and differ exactly, case-sensitively, a provider that
            // IsProviderMicrosoft recognizes loses to the other regardless of the version numbers.
            // Such a provider on the reference makes the target count as newer (1), and on the
            // target makes it count as older (-1).
            if (!string.IsNullOrEmpty(driverProviderTarget) &&
                !string.IsNullOrEmpty(driverProviderBase) &&
                driverProviderTarget != driverProviderBase)
            {
                if (isBaseProviderMicrosoft && !isTargetProviderMicrosoft)
                {
                    driverVersionComp = 1;
                }
                else if (!isBaseProviderMicrosoft && isTargetProviderMicrosoft)
                {
                    driverVersionComp = -1;
                }
            }

            // Provisional type; the branches below set CompareResultType again for the equal and
            // the newer cases.
            var resultType = CompareResultType.NewerThanReference;

            if (sameManufacturer.Equals(SAME) &&
                sameDriverProvider.Equals(SAME) &&
                driverDateComp == 0 &&
                driverVersionComp == 0)
            {
                resultType = CompareResultType.Installed;
            }

            DataRow row = NewRow(DT);
            bool bSolutionsAssigned;
            Solutions.SetSolutions(row, dvBase[dvBaseIndex], out bSolutionsAssigned);

            row[COL_CLASS_GUID] = dvTarget[dvTargetIndex][COL_CLASS_GUID];
            // When the target carries the no-driver class GUID, class name, class description and
            // friendly name come from the reference row.
            bool isNoDriverinstalled = (row[COL_CLASS_GUID].ToString() == CLASS_GUID_NO_DRIVER);
            row[COL_CLASS_NAME] = isNoDriverinstalled ? dvBase[dvBaseIndex][COL_CLASS_NAME] : dvTarget[dvTargetIndex][COL_CLASS_NAME];
            row[COL_CLASS_DESC] = isNoDriverinstalled ? dvBase[dvBaseIndex][COL_CLASS_DESC] : dvTarget[dvTargetIndex][COL_CLASS_DESC];
            row[COL_FRIENDLY_NAME] = isNoDriverinstalled ? dvBase[dvBaseIndex][COL_FRIENDLY_NAME] : dvTarget[dvTargetIndex][COL_FRIENDLY_NAME];
            row[COL_DEVICEID] = dvTarget[dvTargetIndex][COL_DEVICEID];
            row[COL_HARDWAREID] = dvTarget[dvTargetIndex][COL_HARDWAREID];

            row[COL_OFFLINE_TARGET] = 0;
            if (dvTarget.Table.Columns.Contains(COL_OFFLINE))
            {
                row[COL_OFFLINE_TARGET] = dvTarget[dvTargetIndex][COL_OFFLINE];
            }
            row[COL_MANUFACTURER_TARGET] = manufacturerTarget;
            row[COL_DRIVER_PROVIDER_TARGET] = driverProviderTarget;
            row[COL_DRIVER_DATE_TARGET] = driverDateTarget;
            row[COL_DRIVER_VERSION_TARGET] = driverVersionTarget;

            row[COL_OFFLINE_BASE] = 0;
            if (dvBase.Table.Columns.Contains(COL_OFFLINE))
            {
                row[COL_OFFLINE_BASE] = dvBase[dvBaseIndex][COL_OFFLINE];
            }
            row[COL_MANUFACTURER_BASE] = manufacturerBase;
            row[COL_DRIVER_PROVIDER_BASE] = driverProviderBase;
            row[COL_DRIVER_DATE_BASE] = driverDateBase;
            row[COL_DRIVER_VERSION_BASE] = driverVersionBase;

            row[COL_MANUFACTURER] = sameManufacturer == SAME ? manufacturerTarget : CompareResult.JoinTargetAndReference(manufacturerTarget, manufacturerBase);
            row[COL_DRIVER_PROVIDER] = (sameDriverProvider == SAME) ? driverProviderTarget : CompareResult.JoinTargetAndReference(driverProviderTarget, driverProviderBase);
            row[COL_DRIVER_DATE] = (driverDateComp == 0) ? driverDateTarget : CompareResult.JoinTargetAndReference(driverDateTarget, driverDateBase);
            row[COL_DRIVER_VERSION] = (driverVersionComp == 0) ? driverVersionTarget : CompareResult.JoinTargetAndReference(driverVersionTarget, driverVersionBase);
            row["CompareResultType"] = (int)resultType;

            // For example, a target date of 2019-05-01 against a reference date of 2020-01-01
            // makes this negative and the row out of date even if the versions are equal. With
            // either date empty, the version result decides, including the provider override
            // above.
            var compResultValue = validBaseDriverDate && validTargetDriverDate && driverDateComp != 0 ? driverDateComp : driverVersionComp;

            // A blank driver version indicates that a driver is NOT 3rd party.
            // e.g. a vendor version is not Microsoft compatible (ATHR)
            if ((compResultValue < 0) || (isTargetProviderMicrosoft && !isBaseProviderMicrosoft))
            {
                // Target driver is outdated
                RecommendationRowMethods.RecommendationOutOfDate(row, bSolutionsAssigned, null);

                // An empty target version is shown as not available and calls for a manual check.
                if (string.IsNullOrEmpty(driverVersionTarget))
                {
                    row[COL_DRIVER_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                    row["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                }
                // If the reference provider is recognized by IsProviderMicrosoft, the base version
                // column is replaced through ReplaceBaseVersionWithTarget. Otherwise, if the
                // target's provider is recognized, the outdated recommendation is applied again
                // with the inbox-driver comment.
                if (isBaseProviderMicrosoft)
                {
                    TRBase.ReplaceBaseVersionWithTarget(row, COL_DRIVER_VERSION_BASE, COL_DRIVER_VERSION_TARGET, COL_DRIVER_VERSION);
                }
                else if (isTargetProviderMicrosoft)
                {
                    RecommendationRowMethods.RecommendationOutOfDate(row, bSolutionsAssigned, Strings.INBOX_DRIVER_FOUND_VENDOR_RECOMMENDED);
                }
            }
            else if (compResultValue == 0)
            {
                // No recommendation neccesary since target driver is same as reference
                row["CompareResultType"] = (int)CompareResultType.Installed;
                row["RecommendationComments"] = Strings.INSTALLED;
            }
            else
            {
                // Target driver is newer than reference
                row["CompareResultType"] = (int)CompareResultType.NewerThanReference;
            }

            row[COL_SAME_MANUFACTURER] = sameManufacturer;
            row[COL_SAME_DRIVER_PROVIDER] = sameDriverProvider;
            // These two store the raw comparison sign (0 equal, negative target older, positive
            // target newer), not SAME or DIFF.
            row[COL_SAME_DRIVER_DATE] = driverDateComp;
            row[COL_SAME_DRIVER_VERSION] = driverVersionComp;

            var classGuidTarget = row[COL_CLASS_GUID].ToString();
            var deviceIdTarget = row[COL_DEVICEID].ToString();

            // Friendly names are empty on some devices
            if (string.IsNullOrEmpty(row[COL_FRIENDLY_NAME].ToString()))
            {
                row[COL_FRIENDLY_NAME] = UNKNOWN_DEVICE;
            }

            // A target with no installed driver and no driver date becomes a critical missing
            // driver, and in that case the legacy-id check below is skipped.
            if ((!IsDriverInstalled(classGuidTarget, deviceIdTarget)) && string.IsNullOrEmpty(driverDateTarget))
            {
                row["CompareResultType"] = (int)CompareResultType.NotInstalledFromKnowledge;
                row["Recommendation"] = (int)RecommendationType.Critical;
                row["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
            }
            else if (DeviceIdsToIgnore.Any(ignore => deviceIdTarget.ToUpper().StartsWith(ignore)))
            {
                return;
            }

            // Only process if target is not offline
            var offline = (row[COL_OFFLINE_TARGET] is DBNull) ? false : ((int)row[COL_OFFLINE_TARGET] != 0);
            if (offline)
            {
                if (FindDevice(DT.DefaultView, null, null, row[COL_DEVICEID].ToString(), null, out _, true))
                {
                    return;
                }
            }

            // Exact equality with FlagsUsesSystemDrivers; a reference entry with this flag adds
            // nothing when the target already has a driver.
            if (flags == FlagsUsesSystemDrivers)
            {
                if (IsDriverInstalled(classGuidTarget, deviceIdTarget))
                {
                    return;
                }
            }

            DT.Rows.Add(row);
        }

        /// <summary>
        /// Returns true when an InfRequired KB entry's DeviceId prefixes the row's device id and
        /// the row's solutions include that entry's Softpaq id; that solution is marked
        /// InfInstallRequired and only the first such match is applied. The entry list is built
        /// once, but when the KB has no drivers the method returns false without building it, so
        /// the next call checks again.
        /// </summary>
        private bool DeviceRequireInfInstallFromKb(string deviceId, List<SolutionSoftpaq> solutions)
        {
            var requireInstall = false;

            // lazy load.
            if (_devicesInfRequiredFromKb == null)
            {
                KnowledgeBase.KBDriver[] drivers = KnowledgeBase.Items.Drivers;
                var list = new List<KnowledgeBase.KBDriver>();
                if (drivers.Length == 0)
                {
                    return false;
                }

                foreach (var driver in drivers)
                {
                    // If driver device id isn't defined, there's no point in adding it
                    if (!string.IsNullOrEmpty(driver.DeviceId) &&
                        (driver.Softpaq != null) &&
                        !string.IsNullOrEmpty(driver.Softpaq.Id) &&
                        (driver.Mode == KnowledgeBase.KBDriverModes.InfRequired))
                    {
                        list.Add(driver);
                    }
                }
                _devicesInfRequiredFromKb = list.ToArray();
            }

            // Check if the KB requires an INF install for this deviceId and one of its solutions
            if (solutions != null)
            {
                foreach (var kb in _devicesInfRequiredFromKb)
                {
                    if (deviceId.StartsWith(kb.DeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        var solution = solutions.Find(sol => { return string.Compare(sol.Info.Id, kb.Softpaq.Id, StringComparison.OrdinalIgnoreCase) == 0; });
                        if (solution != null)
                        {
                            requireInstall = true;
                            solution.InfInstallRequired = true;
                            break;
                        }
                    }
                }
            }
            return requireInstall;
        }

        /// <summary>
        /// Decides whether a DT row is dropped: true only when at least one Ignore entry and no
        /// IgnoreExcept entry fully matches. An entry is considered only if its Offline flag equals
        /// the row's, and then each criterion it defines must match, checked in order: class GUID,
        /// device id prefix, Softpaq id among the row's solutions. An entry whose only criterion is
        /// a Softpaq with an empty Id never matches.
        /// </summary>
        private bool IgnoreDeviceFromKb(string classGuid, string deviceId, bool offlineDevice, List<SolutionSoftpaq> solutions)
        {
            var toIgnore = false;
            var toIgnoreExcept = false;

            // lazy load.
            if (_devicesToIgnoreFromKb == null)
            {
                KnowledgeBase.KBDriver[] drivers = KnowledgeBase.Items.Drivers;
                List<KnowledgeBase.KBDriver> list = new List<KnowledgeBase.KBDriver>();
                if (drivers.Length == 0)
                {
                    return false;
                }

                foreach (var driver in drivers)
                {
                    // If all condition filters are empty, there is no point in actually ignoring any devices.
                    if (!string.IsNullOrEmpty(driver.DeviceId) ||
                        !string.IsNullOrEmpty(driver.ClassGuid) ||
                        (driver.Softpaq != null))
                    {
                        // Only those with specific 'Ignore' or 'IgnoreExcept' modes are of interest.
                        if (driver.Mode == KnowledgeBase.KBDriverModes.Ignore ||
                            driver.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                        {
                            list.Add(driver);
                        }
                    }
                }
                _devicesToIgnoreFromKb = list.ToArray();
            }

            foreach (var kb in _devicesToIgnoreFromKb)
            {
                bool matchesIgnore = false;
                bool matchesIgnoreExcept = false;

                // Reset for each entry, but a matching IgnoreExcept entry breaks the loop, so this
                // ends true only when the last entry examined was such a match.
                toIgnoreExcept = false;

                if (kb.Offline == offlineDevice)
                {
                    if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore || kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                    {
                        // Match Class Guid before other tests
                        if (!string.IsNullOrEmpty(kb.ClassGuid))
                        {
                            bool isClassGuidMatched = (CompareClassGuid(classGuid, kb.ClassGuid) == 0);
                            if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                            {
                                matchesIgnore = isClassGuidMatched;
                            }
                            else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                            {
                                matchesIgnoreExcept = isClassGuidMatched;
                            }
                            if (!matchesIgnore && !matchesIgnoreExcept)
                            {
                                // ClassGuids didn't match, bail.
                                // No match for either category, ok to skip and continue
                                continue;
                            }
                        }

                        // Match Device Id before Solutions
                        if (!string.IsNullOrEmpty(kb.DeviceId))
                        {
                            bool isDeviceIdMatched = deviceId.StartsWith(kb.DeviceId, StringComparison.OrdinalIgnoreCase);
                            if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                            {
                                matchesIgnore = isDeviceIdMatched;
                            }
                            else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                            {
                                matchesIgnoreExcept = isDeviceIdMatched;
                            }
                            if (!matchesIgnore && !matchesIgnoreExcept)
                            {
                                // DeviceId didn't match, bail.
                                // No match for either category, ok to skip and continue
                                continue;
                            }
                        }

                        // If even one SPID matches, mark it as matched.
                        if (kb.Softpaq != null && !string.IsNullOrEmpty(kb.Softpaq.Id))
                        {
                            // A null solutions list counts as no match.
                            var isSpMatched = solutions?.Find(sol => { return string.Compare(sol.Info.Id, kb.Softpaq.Id, StringComparison.OrdinalIgnoreCase) == 0; }) != null;
                            if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                            {
                                matchesIgnore = isSpMatched;
                            }
                            else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                            {
                                matchesIgnoreExcept = isSpMatched;
                            }
                            if (!matchesIgnore && !matchesIgnoreExcept)
                            {
                                // SoftPaq didn't match, bail.
                                // No match for either category, ok to skip and continue
                                continue;
                            }
                        }

                        // If there was a match on the 'Ignore' criteria context, set that flag.
                        if (matchesIgnore)
                        {
                            toIgnore = true;
                        }

                        // If there was a match on the 'IgnoreExcept' criteria context, don't process further, break.
                        if (matchesIgnoreExcept)
                        {
                            toIgnoreExcept = true;
                            break;
                        }
                    }
                }
            }
            return toIgnore && !toIgnoreExcept;
        }

        /// <summary>
        /// Declares the 24 comparison columns. OfflineTarget, OfflineBase and the four Same columns
        /// are int, which the int casts in GetRecommendations and CompareAndAddDeviceToResultTable
        /// rely on, and the rest are strings.
        /// </summary>
        private DataTable CreateResultsTable()
        {
            DataColumn[] columns = new DataColumn[]
            {
                new DataColumn(COL_CLASS_GUID, typeof(string)),
                new DataColumn(COL_CLASS_NAME, typeof(string)),
                new DataColumn(COL_CLASS_DESC, typeof(string)),
                new DataColumn(COL_FRIENDLY_NAME, typeof(string)),
                new DataColumn(COL_DEVICEID, typeof(string)),
                new DataColumn(COL_HARDWAREID, typeof(string)),
                new DataColumn(COL_MANUFACTURER, typeof(string)),
                new DataColumn(COL_DRIVER_PROVIDER, typeof(string)),
                new DataColumn(COL_DRIVER_DATE, typeof(string)),
                new DataColumn(COL_DRIVER_VERSION, typeof(string)),
                new DataColumn(COL_OFFLINE_TARGET, typeof(int)),
                new DataColumn(COL_MANUFACTURER_TARGET, typeof(string)),
                new DataColumn(COL_DRIVER_PROVIDER_TARGET, typeof(string)),
                new DataColumn(COL_DRIVER_DATE_TARGET, typeof(string)),
                new DataColumn(COL_DRIVER_VERSION_TARGET, typeof(string)),
                new DataColumn(COL_OFFLINE_BASE, typeof(int)),
                new DataColumn(COL_MANUFACTURER_BASE, typeof(string)),
                new DataColumn(COL_DRIVER_PROVIDER_BASE, typeof(string)),
                new DataColumn(COL_DRIVER_DATE_BASE, typeof(string)),
                new DataColumn(COL_DRIVER_VERSION_BASE, typeof(string)),
                new DataColumn(COL_SAME_MANUFACTURER, typeof(int)),
                new DataColumn(COL_SAME_DRIVER_PROVIDER, typeof(int)),
                new DataColumn(COL_SAME_DRIVER_DATE, typeof(int)),
                new DataColumn(COL_SAME_DRIVER_VERSION, typeof(int))
            };

            return (CreateResultsTable(columns, true, true));
        }

        /// <summary>
        /// Counts filled by GetStatistics; the SoftPaq fields stay 0 in the WorkFlowType overload.
        /// </summary>
        public struct Statistic
        {
            public int OutOfDateRecommendation;
            public int OutOfDateCriticalRecommendation;
            public int YellowBangRecommendation;
            public int OutOfDateSoftPaq;
            public int OutOfDateCriticalSoftPaq;
            public int YellowBangSoftPaq;
        }

        /// <summary>
        /// For OSMigration, counts distinct solution ids: Installed rows feed
        /// YellowBangRecommendation and NotInstalled rows feed OutOfDateRecommendation, with no
        /// critical count and no change to OverallResult. Otherwise it counts rows by type and
        /// raises OverallResult to Error for missing or critical rows, or else to Warning for
        /// out-of-date ones.
        /// </summary>
        public Statistic GetStatistics(WorkFlowType workFlow)
        {
            var stats = new Statistic();
            DataRow[] rows;

            if (workFlow == WorkFlowType.OSMigration)
            {
                var solutions = new List<string>();
                rows = DT.Select("CompareResultType = " + (int)CompareResultType.Installed);
                foreach (var row in rows)
                {
                    var rowSolutions = row["Solutions"];
                    if (!(rowSolutions is DBNull))
                    {
                        foreach (var solution in (List<SolutionSoftpaq>)rowSolutions)
                        {
                            solutions.Add(solution.Info.Id);
                        }
                    }
                }
                // Distinct makes a solution shared by several rows count once; for example, two
                // rows listing solution A and one listing B give 2.
                stats.YellowBangRecommendation = solutions.Distinct().Count();

                solutions.Clear();
                rows = DT.Select("CompareResultType = " + (int)CompareResultType.NotInstalled);
                foreach (var row in rows)
                {
                    var rowSolutions = row["Solutions"];
                    if (!(rowSolutions is DBNull))
                    {
                        foreach (var solution in (List<SolutionSoftpaq>)rowSolutions)
                        {
                            solutions.Add(solution.Info.Id);
                        }
                    }
                }
                stats.OutOfDateRecommendation = solutions.Distinct().Count();
                stats.OutOfDateCriticalRecommendation = 0;
            }
            else
            {
                rows = DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate);
                stats.OutOfDateRecommendation = rows.Length;
                rows = DT.Select("Recommendation = " + (int)RecommendationType.CriticalOutOfDate);
                stats.OutOfDateCriticalRecommendation = rows.Length;

                rows = DT.Select("CompareResultType = " + (int)CompareResultType.NotInstalledFromKnowledge);
                stats.YellowBangRecommendation = rows.Length;

                // Calculate the overall result.
                if (stats.YellowBangRecommendation > 0 || stats.OutOfDateCriticalRecommendation > 0)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                }
                else if (stats.OutOfDateRecommendation > 0)
                {
                    OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                }
            }

            return stats;
        }

        /// <summary>
        /// In AnalyzeImage without unactionable items, rows are deduplicated by FriendlyName and
        /// counted through GetCount: the call with true fills the Recommendation fields and the
        /// call with false fills the SoftPaq fields. Critical counts are then added into the
        /// out-of-date totals, so counts of 3 and 1 give OutOfDateRecommendation 4. Other cases
        /// count raw rows with GetSoftPaqCount and skip that addition. Both paths raise
        /// OverallResult the same way.
        /// </summary>
        public Statistic GetStatistics(IXVEVO.ImageAssistant.ImagePal.Interfaces.IWorkflowCtrl workFlow, bool showUnactionableItems)
        {
            var stats = new Statistic();
            DataRow[] rows;

            if (workFlow.WorkFlow == WorkFlowType.AnalyzeImage && !showUnactionableItems)
            {
                var filteredRows = from row in DT.AsEnumerable()
                                   where row.Field<int>("CompareResultType") == (int)CompareResultType.OutOfDate
                                   select row;
                // Rows with the same FriendlyName collapse to one, and Distinct keeps the first in
                // DT order.
                rows = filteredRows.Distinct(new TRDeviceRowComparer()).ToArray();

                stats.OutOfDateRecommendation = GetCount(rows, workFlow, TRBase.Parameter.OutOfDateDrivers, TRSrv.ReferenceGeneralInfo.FromHP, true);
                stats.OutOfDateSoftPaq = GetCount(rows, workFlow, TRBase.Parameter.OutOfDateDrivers, TRSrv.ReferenceGeneralInfo.FromHP, false);

                filteredRows = from row in DT.AsEnumerable()
                               where row.Field<int>("Recommendation") == (int)RecommendationType.CriticalOutOfDate
                               select row;
                rows = filteredRows.Distinct(new TRDeviceRowComparer()).ToArray();
                stats.OutOfDateCriticalRecommendation = GetCount(rows, workFlow, TRBase.Parameter.CriticalOutOfDateDrivers, TRSrv.ReferenceGeneralInfo.FromHP, true);
                stats.OutOfDateCriticalSoftPaq = GetCount(rows, workFlow, TRBase.Parameter.CriticalOutOfDateDrivers, TRSrv.ReferenceGeneralInfo.FromHP, false);

                stats.OutOfDateRecommendation += stats.OutOfDateCriticalRecommendation;
                stats.OutOfDateSoftPaq += stats.OutOfDateCriticalSoftPaq;

                filteredRows = from row in DT.AsEnumerable()
                               where row.Field<int>("CompareResultType") == (int)CompareResultType.NotInstalledFromKnowledge
                               select row;
                rows = filteredRows.Distinct(new TRDeviceRowComparer()).ToArray();
                stats.YellowBangRecommendation = GetCount(rows, workFlow, TRBase.Parameter.MissingDrivers, TRSrv.ReferenceGeneralInfo.FromHP, true);
                stats.YellowBangSoftPaq = GetCount(rows, workFlow, TRBase.Parameter.MissingDrivers, TRSrv.ReferenceGeneralInfo.FromHP, false);
            }
            else
            {
                rows = DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate);
                stats.OutOfDateRecommendation = rows.Length;
                stats.OutOfDateSoftPaq = GetSoftPaqCount(rows);
                rows = DT.Select("Recommendation = " + (int)RecommendationType.CriticalOutOfDate);
                stats.OutOfDateCriticalRecommendation = rows.Length;
                stats.OutOfDateCriticalSoftPaq = GetSoftPaqCount(rows);

                rows = DT.Select("CompareResultType = " + (int)CompareResultType.NotInstalledFromKnowledge);
                stats.YellowBangRecommendation = rows.Length;
                stats.YellowBangSoftPaq = GetSoftPaqCount(rows);
            }

            // Calculate the overall result.
            if (stats.YellowBangRecommendation > 0 || stats.OutOfDateCriticalRecommendation > 0)
            {
                OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
            }
            else if (stats.OutOfDateRecommendation > 0)
            {
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
            }

            return stats;
        }

        /// <summary>
        /// Treats a device as having a driver when its class GUID is not the no-driver value, or
        /// when its id contains HTREE\ or BTHENUM\ (case-sensitive), even with the no-driver class.
        /// </summary>
        private static bool IsDriverInstalled(string classGuid, string deviceId)
        {
            return ((classGuid != CLASS_GUID_NO_DRIVER) || (deviceId.Contains(@"HTREE\") || deviceId.Contains(@"BTHENUM\")));
        }

        /// <summary>
        /// Returns null unless the DataSet has a Device table with all ten columns the comparison
        /// reads; other columns such as Offline, Flags, IfExistDeviceIds and CompHardwareId are
        /// optional and checked where they are used.
        /// </summary>
        private static DataView GetDataView(DataSet ds, string sort = DEFAULT_DATA_SORT)
        {
            DataView dv = null;

            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables.Contains(COL_DEVICE))
                    {
                        DataTable dt = ds.Tables[COL_DEVICE];
                        if (dt.Columns.Contains(COL_CLASS_GUID) &&
                            dt.Columns.Contains(COL_CLASS_NAME) &&
                            dt.Columns.Contains(COL_CLASS_DESC) &&
                            dt.Columns.Contains(COL_FRIENDLY_NAME) &&
                            dt.Columns.Contains(COL_DEVICEID) &&
                            dt.Columns.Contains(COL_HARDWAREID) &&
                            dt.Columns.Contains(COL_MANUFACTURER) &&
                            dt.Columns.Contains(COL_DRIVER_PROVIDER) &&
                            dt.Columns.Contains(COL_DRIVER_DATE) &&
                            dt.Columns.Contains(COL_DRIVER_VERSION))
                        {
                            dv = new DataView(dt, string.Empty, sort, DataViewRowState.CurrentRows);
                        }
                    }
                }
            }
            return (dv);
        }

        /// <summary>
        /// Search for a driver in the results table. Mainly used by KnowledgeBase
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="classGuid"></param>
        /// <param name="manufacturer"></param>
        /// <param name="driverVersion"></param>
        /// <param name="targetOnly"></param>
        /// <returns></returns>
        public KnowledgeBase.ComparisonOp Find(string deviceId, string classGuid, string manufacturer, string driverVersion, bool targetOnly)
        {
            var result = KnowledgeBase.ComparisonOp.Undefined;

            if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(classGuid))
            {
                result = KnowledgeBase.ComparisonOp.NotExist;
                // Filter out all rows having the matching class GUID.
                DataRow[] rows = DT.Select("ClassGuid= '" + TRSrv.EscSqlValue(classGuid) + "'");
                foreach (var row in rows)
                {
                    // only process rows in Target if specified
                    if (!(targetOnly && !CompareResultTypeMethods.InTarget((CompareResultType)row["CompareResultType"])))
                    {
                        // Only consider the device Id's from the knowledge. Then process further:
                        if (row[COL_DEVICEID].ToString().IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Driver manufacturer is described in the knowledge
                            if (string.IsNullOrEmpty(manufacturer) || (string.Compare(row[COL_MANUFACTURER_TARGET].ToString(), manufacturer, StringComparison.OrdinalIgnoreCase) == 0))
                            {
                                result = KnowledgeBase.ComparisonOp.Exist;

                                // Check for driver version match only if it is described in the knowledge with driver version != 0
                                if (string.IsNullOrEmpty(driverVersion))
                                {
                                    // No driver version info described in the knowledge? We can be done here.
                                    break;
                                }

                                var versionResult = TRSrv.CompareVersion(row[COL_DRIVER_VERSION_TARGET].ToString(), driverVersion);
                                if (versionResult == 0)
                                {
                                    result = KnowledgeBase.ComparisonOp.EqualTo;
                                    break;
                                }
                                else if (versionResult < 0)
                                {
                                    result = KnowledgeBase.ComparisonOp.LessThan;
                                    break;
                                }
                                else if (versionResult > 0)
                                {
                                    result = KnowledgeBase.ComparisonOp.GreaterThan;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return (result);
        }

        /// <summary>
        /// Search for a driver in the results table using Contains. Mainly used by KnowledgeBase
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="classGuid"></param>
        /// <param name="manufacturer"></param>
        /// <param name="driverVersion"></param>
        /// <param name="targetOnly"></param>
        /// <returns></returns>
        public KnowledgeBase.ComparisonOp FindContain(string deviceId, string classGuid, string manufacturer, string driverVersion, bool targetOnly)
        {
            var result = KnowledgeBase.ComparisonOp.Undefined;

            if (!string.IsNullOrEmpty(classGuid))
            {
                result = KnowledgeBase.ComparisonOp.NotExist;
                DataRow[] rows = DT.Select("ClassGuid= '" + TRSrv.EscSqlValue(classGuid) + "'");
                foreach (var row in rows)
                {
                    // only process rows in Target if specified
                    if (!(targetOnly && !CompareResultTypeMethods.InTarget((CompareResultType)row["CompareResultType"])))
                    {
                        if (string.IsNullOrEmpty(deviceId) || (row[COL_DEVICEID].ToString().IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            // Driver manufacturer is described in the knowledge
                            if (string.IsNullOrEmpty(manufacturer) || (row[COL_MANUFACTURER_TARGET].ToString().IndexOf(manufacturer, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                result = KnowledgeBase.ComparisonOp.Exist;
                                if (string.IsNullOrEmpty(driverVersion) || (row[COL_DRIVER_VERSION_TARGET].ToString().IndexOf(driverVersion, StringComparison.OrdinalIgnoreCase) >= 0))
                                {
                                    break;
                                }
                                else
                                {
                                    result = KnowledgeBase.ComparisonOp.NotExist;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return (result);
        }

        /// <summary>
        /// Search for a driver in the results table using StartWith. Mainly used by KnowledgeBase
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="classGuid"></param>
        /// <param name="manufacturer"></param>
        /// <param name="driverVersion"></param>
        /// <param name="targetOnly"></param>
        /// <returns></returns>
        public KnowledgeBase.ComparisonOp FindStartWith(string deviceId, string classGuid, string manufacturer, string driverVersion, bool targetOnly)
        {
            var result = KnowledgeBase.ComparisonOp.Undefined;

            if (!string.IsNullOrEmpty(classGuid))
            {
                result = KnowledgeBase.ComparisonOp.NotExist;
                DataRow[] rows = DT.Select("ClassGuid= '" + TRSrv.EscSqlValue(classGuid) + "'");
                foreach (var row in rows)
                {
                    // only process rows in Target if specified
                    if (!(targetOnly && !CompareResultTypeMethods.InTarget((CompareResultType)row["CompareResultType"])))
                    {
                        if (string.IsNullOrEmpty(deviceId) || row[COL_DEVICEID].ToString().StartsWith(deviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            // Driver manufacturer is described in the knowledge
                            if (string.IsNullOrEmpty(manufacturer) || row[COL_MANUFACTURER_TARGET].ToString().StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
                            {
                                result = KnowledgeBase.ComparisonOp.Exist;
                                if (string.IsNullOrEmpty(driverVersion) || row[COL_DRIVER_VERSION_TARGET].ToString().StartsWith(driverVersion, StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }
                                else
                                {
                                    result = KnowledgeBase.ComparisonOp.NotExist;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// One USB, HID or UEFI device captured from the target by Compare, with its id parts
        /// parsed from the first of its ids that parsed.
        /// </summary>
        public struct FirmwareDevice
        {
            public string ClassGuid;
            public string FriendlyName;
            public string HardwareId;
            public string VendorId;
            public string ProductId;
            public string RevisionId;
        }
    }
}
