// Stand-in for ImageCapture.exe, the separate program of IXVEVO Image Assistant that reads this PC's
// configuration. It takes the arguments ImageCaptureJob passes:
//   [/SKIPBIOSSETTINGS] [/LANG:<lcid>] /OUTHEXTSTRING (/FROMIMAGEPAL | "<output file>")
// and writes a capture XML (root <ImagePal>, SystemInfo/System with the fields TRKey and TRService.IsValid read)
// built from what Environment, the registry (Windows) or /sys and /etc/os-release (elsewhere) tell.
// With /FROMIMAGEPAL the XML goes over the named pipe "HPImagePalPipe" (UTF-16); otherwise to the file.
// Stdout: 3 header lines, then progress lines, hex-encoded UTF-16 when /OUTHEXTSTRING is given.
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace ImageCapture
{
  internal static class Program
  {
    private const string PIPE_NAME = "HPImagePalPipe";
    private const int PIPE_CONNECT_TIMEOUT = 30000;
    private const string BIOS_KEY = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
    private const string OS_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private static bool _hexOutput;

    private static int Main(string[] args)
    {
      bool fromImagePal = false;
      string outputFile = null;
      foreach (string arg in args)
      {
        if (arg.Equals("/OUTHEXTSTRING", StringComparison.OrdinalIgnoreCase))
          _hexOutput = true;
        else if (arg.Equals("/FROMIMAGEPAL", StringComparison.OrdinalIgnoreCase))
          fromImagePal = true;
        else if (arg.StartsWith("/LANG:", StringComparison.OrdinalIgnoreCase))
        {
          int lcid;
          if (int.TryParse(arg.Substring(6), out lcid))
          {
            try { Thread.CurrentThread.CurrentUICulture = new CultureInfo(lcid); } catch (CultureNotFoundException) { }
          }
        }
        else if (!arg.Equals("/SKIPBIOSSETTINGS", StringComparison.OrdinalIgnoreCase)) // this stand-in reads no BIOS settings anyway
          outputFile = arg.Trim('"');
      }

      Console.WriteLine("ImageCapture (stand-in)");
      Console.WriteLine("Capturing the configuration of " + Environment.MachineName);
      Console.WriteLine();

      if (!fromImagePal && string.IsNullOrEmpty(outputFile))
      {
        Console.Error.WriteLine("usage: ImageCapture [/SKIPBIOSSETTINGS] [/LANG:<lcid>] [/OUTHEXTSTRING] (/FROMIMAGEPAL | <output file>)");
        return 1;
      }

      Progress("Reading system information");
      string xml = Capture();

      try
      {
        if (fromImagePal)
        {
          Progress("Sending the configuration to Image Assistant");
          using (var pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.Out))
          {
            if (!pipe.WaitForConnectionAsync().Wait(PIPE_CONNECT_TIMEOUT))
            {
              Console.Error.WriteLine("No client connected to pipe " + PIPE_NAME);
              return 1;
            }
            using (var writer = new StreamWriter(pipe, Encoding.Unicode))
            {
              writer.Write(xml);
              writer.Flush();
              try { pipe.WaitForPipeDrain(); } catch (Exception) { } // not offered on every platform
            }
          }
        }
        else
        {
          Progress("Writing " + outputFile);
          File.WriteAllText(outputFile, xml, Encoding.UTF8);
        }
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
      Progress("Completed");
      return 0;
    }

    /// <summary>
    /// one progress line: hex of the UTF-16 text, as ImageCaptureJob decodes it
    /// </summary>
    private static void Progress(string msg)
    {
      Console.WriteLine(_hexOutput ? string.Concat(Encoding.Unicode.GetBytes(msg).Select(b => b.ToString("X2"))) : msg);
    }

    /// <summary>
    /// build the capture XML of this machine
    /// </summary>
    internal static string Capture()
    {
      bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
      string date = DateTime.Now.ToString("yyyyMMdd");

      string productName, systemId, systemFamily, biosVersion, biosDate;
      string osDescription, osVersion, osBuild, servicePack, editionId, releaseId, displayVersion;
      if (windows)
      {
        productName = Reg(BIOS_KEY, "SystemProductName");
        systemId = Reg(BIOS_KEY, "BaseBoardProduct");
        systemFamily = Reg(BIOS_KEY, "SystemFamily");
        biosVersion = Reg(BIOS_KEY, "BIOSVersion");
        biosDate = Reg(BIOS_KEY, "BIOSReleaseDate");
        osDescription = Reg(OS_KEY, "ProductName");
        osBuild = Reg(OS_KEY, "CurrentBuildNumber");
        string major = Reg(OS_KEY, "CurrentMajorVersionNumber");
        osVersion = major.Length > 0
          ? string.Format("{0}.{1}.{2}", major, Reg(OS_KEY, "CurrentMinorVersionNumber"), osBuild)
          : Environment.OSVersion.Version.ToString(3);
        servicePack = Environment.OSVersion.ServicePack;
        editionId = Reg(OS_KEY, "EditionID");
        releaseId = Reg(OS_KEY, "ReleaseId");
        displayVersion = Reg(OS_KEY, "DisplayVersion");
      }
      else
      {
        productName = Dmi("product_name");
        systemId = Dmi("board_name");
        systemFamily = Dmi("product_family");
        biosVersion = Dmi("bios_version");
        biosDate = Dmi("bios_date");
        osDescription = OsRelease("PRETTY_NAME");
        if (osDescription.Length == 0)
          osDescription = Environment.OSVersion.VersionString;
        osVersion = Environment.OSVersion.Version.ToString(3);
        osBuild = Environment.OSVersion.Version.Build.ToString();
        servicePack = Environment.OSVersion.ServicePack;
        editionId = OsRelease("ID");
        releaseId = OsRelease("VERSION_ID");
        displayVersion = OsRelease("VERSION");
      }

      var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
      var sb = new StringBuilder();
      using (var w = XmlWriter.Create(new StringWriter(sb), settings))
      {
        w.WriteStartElement("ImagePal");
        w.WriteElementString("Version", "3");
        w.WriteElementString("ToolVersion", "ImageCapture stand-in");
        w.WriteElementString("FromCapture", "1");
        w.WriteElementString("DateCreated", date);
        w.WriteElementString("DateLastModified", date);
        w.WriteStartElement("SystemInfo");
        w.WriteStartElement("System");
        w.WriteElementString("ComputerName", Environment.MachineName);
        w.WriteElementString("ProductName", productName);
        w.WriteElementString("SystemID", systemId);
        w.WriteElementString("SystemFamily", systemFamily);
        w.WriteElementString("BiosVersion", biosVersion);
        w.WriteElementString("BiosDate", biosDate);
        w.WriteElementString("OSDescription", osDescription);
        w.WriteElementString("OSVersion", osVersion);
        w.WriteElementString("OSBuildNumber", osBuild);
        w.WriteElementString("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
        w.WriteElementString("ServicePack", servicePack);
        w.WriteElementString("EditionId", editionId);
        w.WriteElementString("ReleaseId", releaseId);
        w.WriteElementString("DisplayVersion", displayVersion);
        w.WriteElementString("UserUILanguage", CultureInfo.CurrentUICulture.Name);
        w.WriteElementString("ConnectedStandby", "0");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
      }
      return sb.ToString();
    }

    private static string Reg(string key, string name)
    {
      try
      {
        return (Registry.GetValue(key, name, null) ?? string.Empty).ToString().Trim();
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }

    private static string Dmi(string name)
    {
      try
      {
        return File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }

    private static string OsRelease(string name)
    {
      try
      {
        string line = File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith(name + "="));
        return line == null ? string.Empty : line.Substring(name.Length + 1).Trim('"');
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }
  }
}
