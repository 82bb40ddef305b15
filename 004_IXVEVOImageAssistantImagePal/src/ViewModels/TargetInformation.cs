using System;
using System.Data;
using System.Linq;
using System.Windows;

using IXVEVO.ImageAssistant.ImagePal;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
	/// <summary>
	/// Encapsulates ImagePal target system information
	/// </summary>
	public class TargetInformation
	{
		#region Properties

		/// <summary>
		/// System information
		/// </summary>
		public TRSystemInfo SystemInfo
		{
			get; private set;
		}

		/// <summary>
		/// Security settings
		/// </summary>
		public TRSecurityCenter SecurityCenter
		{
			get; private set;
		}

		/// <summary>
		/// Installed software
		/// </summary>
		public TRSoftwareInstalled Software
		{
			get; private set;
		}

		/// <summary>
		/// Quality fix (windows update) list
		/// </summary>
		public TRQFEs QFEs
		{
			get; private set;
		}

		/// <summary>
		/// System firmware
		/// </summary>
		public TRFirmware Firmware
		{
			get; private set;
		}

		/// <summary>
		/// BIOS settings
		/// </summary>
		public TRBIOSSettings BIOSSettings
		{
			get; private set;
		}

		/// <summary>
		/// Device information
		/// </summary>
		public TRDevices DevicesInfo
		{
			get; private set;
		}

		/// <summary>
		/// Target disk information
		/// </summary>
		public InfoDisks Disks 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Computer name of the target system
		/// </summary>
		public string ComputerName 
		{ 
			get; private set; 
		}

		/// <summary>
		/// 4-character product id of the target system
		/// </summary>
		public string SystemID 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Marketing product name of the target system
		/// </summary>
		public string ProductName 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Product family identifer of the target system
		/// </summary>
		public string SystemFamily 
		{ 
			get; private set; 
		}

		/// <summary>
		/// BIOS revision string
		/// </summary>
		public string BIOSVersion 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Detailed BIOS revision string
		/// </summary>
		public string BIOSVersion2 
		{ 
			get; private set; 
		}

		/// <summary>
		/// BIOS family name
		/// </summary>
		public string BIOSFamily 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Windows 10 version number of the target system
		/// </summary>
		public string OSVersion 
		{ 
			get; private set; 
		}

		/// <summary>
		/// First number of the 3-part OS version
		/// </summary>
		public string OSVersionMajor 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Second number of the 3-part OS version
		/// </summary>
		public string OSVersionMinor 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Third number of the 3-part OS version
		/// </summary>
		public string OSVersionBuild 
		{ 
			get; private set; 
		}

		/// <summary>
		/// OS architecture string: x86, or x64
		/// </summary>
		public string OSArchitecture 
		{ 
			get; private set; 
		}

		/// <summary>
		/// For partial-year versions of Windows 10: "Edition ID" 
		/// </summary>
		public string OSServicePack 
		{
			get; private set; 
		}

		/// <summary>
		/// For full-year versions of Windows 10: "Edition ID" 
		/// </summary>
		public string OSEditionId 
		{ 
			get; private set; 
		}

		/// <summary>
		/// For partial-year versions of Windows 10: release indicator Feature Updates ex: "2009"
		/// </summary>
		public string OSReleaseId 
		{ 
			get; private set; 
		}

		/// <summary>
		/// OS user interface language identifier
		/// </summary>
		public string OSUILanguage 
		{ 
			get; private set; 
		}

		/// <summary>
		/// BIOS UEFI setting (0 / 1) 
		/// </summary>
		public string UEFI 
		{ 
			get; private set; 
		}

		/// <summary>
		/// BIOS Connected Standby setting (0 / 1)
		/// </summary>
		public string ConnectedStandby 
		{ 
			get; private set; 
		}

		/// <summary>
		/// Disk partitioning scheme ex: GPT, MBR
		/// </summary>
		public string PartitionScheme 
		{ 
			get; private set; 
		}

		/// <summary>
		/// BIOS feature support byte string
		/// </summary>
		public string Features 
		{ 
			get; private set; 
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Keeps the info chunks and fills the flat properties from sysInfo.DT, one row per
		/// property, so sysInfo must be non-null. Property names match exactly and
		/// case-sensitively. Unmatched rows are ignored, properties without a row stay null, and
		/// when a name repeats, the last row wins. Disks and PartitionScheme are set only by
		/// SetFromRefKey.
		/// </summary>
		public TargetInformation(
			TRSystemInfo sysInfo, 
			TRSecurityCenter securityCenter, 
			TRSoftwareInstalled software,
			TRQFEs qfes, 
			TRBIOSSettings biosSettings,
			TRFirmware firmware,
			TRDevices devicesInfo)
		{
			// Save info chunks
			this.SystemInfo    = sysInfo;
			this.SecurityCenter= securityCenter;
			this.Software      = software;
			this.QFEs          = qfes;
			this.Firmware      = firmware;
			this.BIOSSettings  = biosSettings;
			this.DevicesInfo   = devicesInfo;

			string propStr, custSys;

			foreach (DataRow row in sysInfo.DT.Rows)
			{
				propStr    = row["Property"].ToString();
				custSys    = row["CustomerSystem"].ToString();

				#region Value assignments

				if (propStr == "UEFI")
				{	// TRUE FALSE value
					UEFI = custSys;
				}
				else if (propStr == "Connected Standby")
				{	// TRUE FALSE value
					ConnectedStandby = custSys;
				}
				else if (propStr == "Features")
				{
					Features = custSys;
				}
				else if (propStr == "BIOS Version")
				{
					BIOSVersion = custSys;
				}
				else if (propStr == "BIOS Version 2")
				{
					// BIOSFamily is rebuilt from sysInfo.BIOSVersion2Raw, not from the adjusted
					// value. The raw text is split on single spaces, so "A Ver. 01.02" gives "A".
					// Fewer than three pieces, or a second piece other than "Ver." (in any case),
					// leaves it empty.
					BIOSVersion2 = TRSystemInfo.AdjustedBiosVersion2(custSys);

					// This is text that is displayed like an EQP in the UI with a format that may vary SKU by SKU
					// (Example from a desktop: "M11 Ver. 02.28.00") 
					// The value from WMI for BIOS version 2 may have a space 
					// in it that should no longer be there.  Changed during the development of version 5.0.0 around
					// 28 Mar 2019.
					BIOSFamily   = string.Empty;
					if (sysInfo != null && !string.IsNullOrEmpty(sysInfo.BIOSVersion2Raw))
					{
						// EQP-like text from SliceAndDice
						string[] bios2Array = sysInfo.BIOSVersion2Raw.Split(' ');
						if (bios2Array != null && bios2Array.Length > 2)
						{	// If version 2 has this format: standard "EQP" format
							if (string.Compare(bios2Array[1], "Ver.", true) == 0)
							{	
								BIOSFamily = bios2Array[0].Trim();
							}
						}
					}
				}
				else if (propStr == "Computer Name")
				{
					ComputerName = custSys;
				}
				else if (propStr == "Product Name")
				{	
					ProductName = custSys;
				}
				else if (propStr == "System ID")
				{	
					SystemID = custSys;
				}
				else if (propStr == "System Family")
				{	
					// Split always returns at least one element, so the first word is taken: "Name
					// Family X" gives "Name". A leading space yields an empty SystemFamily.
					string[] sysFamArray = custSys.Split(' ');
					if (sysFamArray.Length > 0)
					{	// First string in the array without spaces
						SystemFamily = sysFamArray[0].Trim();
					}
				}
				else if (propStr == "OS Version")
				{
					OSVersion = custSys;

					// Example: "10.0.19041" gives Major "10", Minor "0" and Build "19041". "10.0"
					// leaves Build empty, and parts after the third are ignored.
					string[] osVersArray = custSys.Split('.');

					// Default to something
					OSVersionMajor = string.Empty;
					OSVersionMinor = string.Empty;
					OSVersionBuild = string.Empty;

					if (osVersArray.Length > 0)
					{	// First string in the array without spaces
						OSVersionMajor = osVersArray[0].Trim();
					}
					if (osVersArray.Length > 1)
					{	// Second string in the array without spaces
						OSVersionMinor = osVersArray[1].Trim();
					}
					if (osVersArray.Length > 2)
					{	// Third string in the array without spaces
						OSVersionBuild = osVersArray[2].Trim();
					}
				}
				else if (propStr == "Service Pack")
				{
					OSServicePack = custSys;
				}
				else if (propStr == "Edition ID")
				{	
					OSEditionId = custSys;
				}
				else if (propStr == "Release ID")
				{	
					OSReleaseId = custSys;
				}
				else if (propStr == "OS Architecture")
				{	
					OSArchitecture = custSys;
				}
				else if (propStr == "OS UI Language")
				{	
					OSUILanguage = custSys;
				}

				#endregion
			}
		}

		#endregion

		#region Methods

		public void SetFromRefKey(TRKey refKey)
		{
			// A null or invalid key leaves PartitionScheme and Disks as they were, which is null
			// if never set.
			if (refKey == null || !refKey.IsValid)
			{
				return;
			}

			PartitionScheme = refKey.PartitionDisplay;
			Disks           = refKey.Disks;
		}

		/// <summary>
		/// Determines if the target system uses the Gondor BIOS
		/// </summary>
		/// <returns>True if Gondor BIOS, false otherwise</returns>
		public bool? IsGondorBIOS()
		{
			// There are three outcomes. Null means Features is missing. False means it is shorter
			// than eight characters or its pair of characters is not hex. Otherwise the bit test
			// below decides.
			if (string.IsNullOrEmpty(Features))
			{
				return null;
			}
			if (Features.Length < 8)
			{
				return false;
			}
				
			// 64-bit hex to integer bitmask value
			int supportInt;
			// Characters 6 and 7 are read as one hex byte, and bit 4 (0x10) decides. Example: "1A"
			// is 26, and 26 & 16 = 16, so true; "0F" is 15, so false.
			if(int.TryParse(Features.Substring(6, 2), 
				System.Globalization.NumberStyles.HexNumber, 
				System.Globalization.CultureInfo.InvariantCulture, 
				out supportInt))
			{
				return (supportInt & (1 << 4)) != 0;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Returns null when no Connected Standby row was found in the system info.
		/// </summary>
		public bool? IsConnectedStandby()
		{
            if (string.IsNullOrEmpty(ConnectedStandby))
            {
                return null;
            }

            // Any non-empty value other than exactly "0" counts as true, so "1" and any other text
            // both return true.
            return ConnectedStandby != "0" ? true : false;
        }

		#endregion
	}
}
