// Stands in for IXVEVO.Manageability.Core.DriverPack.DriverPackBuild (HP driver-pack builder, not in this repo).
// Build() packs the drivers found in the download folder (every file below it, except archives and CVA files)
// into one archive, under "<archive base name>\<OS bitness>\". Zip is written with System.IO.Compression;
// Cab and Wim are handed on to the tool the machine has: on Windows makecab (a directive file) and
// DISM /Capture-Image, elsewhere gcab and wimcapture (Debian's gcab and wimtools). A failing tool run throws
// with the tool's message.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IXVEVO.Manageability.Core.DriverPack
{
    public enum CompressionFormat
    {
        Cab,
        Wim,
        Zip,
    }

    public class DriverPackBuild
    {
        private static readonly string[] SkippedExtensions = { ".cab", ".wim", ".zip", ".cva" };

        private readonly string _sourceFolder;
        private readonly string _osBitness;
        private readonly string _archiveBaseName;
        private readonly CompressionFormat _format;
        private readonly string _destinationPath;
        private readonly bool _overwrite;

        public DriverPackBuild(string sourceFolder, string osBitness, string archiveBaseName, CompressionFormat format, string destinationPath, bool overwrite)
        {
            _sourceFolder = sourceFolder;
            _osBitness = osBitness;
            _archiveBaseName = archiveBaseName;
            _format = format;
            _destinationPath = destinationPath;
            _overwrite = overwrite;
        }

        public void Build()
        {
            if (!Directory.Exists(_sourceFolder))
            {
                throw new DirectoryNotFoundException("Driver pack source folder not found: " + _sourceFolder);
            }
            if (File.Exists(_destinationPath))
            {
                if (!_overwrite)
                {
                    throw new IOException("Driver pack already exists: " + _destinationPath);
                }
                File.Delete(_destinationPath);
            }

            string sourceRoot = Path.GetFullPath(_sourceFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string destination = Path.GetFullPath(_destinationPath);
            var files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories)
                .Where(f => !SkippedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Where(f => !string.Equals(Path.GetFullPath(f), destination, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (files.Length == 0)
            {
                throw new InvalidOperationException("No drivers to pack in " + _sourceFolder);
            }

            string entryRoot = string.IsNullOrEmpty(_osBitness) ? _archiveBaseName : _archiveBaseName + "/" + _osBitness;
            string[] entries = files.Select(f => entryRoot + "/" + f.Substring(sourceRoot.Length).Replace('\\', '/')).ToArray();
            if (_format == CompressionFormat.Cab && IsWindows)
            {
                BuildCabWithMakecab(files, entries, destination);
            }
            else if (_format != CompressionFormat.Zip)
            {
                // gcab names each file as given, DISM and wimcapture capture a folder: both read a copy laid out as in the pack
                string staging = Path.Combine(Path.GetTempPath(), "DriverPack-" + Guid.NewGuid().ToString("N"));
                try
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        string copy = Path.Combine(staging, entries[i].Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        File.Copy(files[i], copy);
                    }
                    if (_format == CompressionFormat.Cab)
                        Run("gcab", "-c -z " + Quote(destination) + " " + string.Join(" ", entries.Select(Quote)), staging);
                    else if (IsWindows)
                        Run("DISM.exe", "/Capture-Image /ImageFile:" + Quote(destination) + " /CaptureDir:" + Quote(staging) + " /Name:" + Quote(_archiveBaseName), null);
                    else
                        Run("wimcapture", Quote(staging) + " " + Quote(destination) + " " + Quote(_archiveBaseName), null);
                }
                finally
                {
                    if (Directory.Exists(staging))
                        Directory.Delete(staging, true);
                }
            }
            else
            {
                using (var archive = ZipFile.Open(destination, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        archive.CreateEntryFromFile(files[i], entries[i], CompressionLevel.Optimal);
                    }
                }
            }
        }

        private static bool IsWindows
        {
            get { return Path.DirectorySeparatorChar == '\\'; }
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static void BuildCabWithMakecab(string[] files, string[] entries, string destination)
        {
            string directive = Path.GetTempFileName();
            try
            {
                var lines = new[]
                {
                    ".OPTION EXPLICIT",
                    ".Set CabinetNameTemplate=" + Quote(Path.GetFileName(destination)),
                    ".Set DiskDirectoryTemplate=" + Quote(Path.GetDirectoryName(destination)),
                    ".Set MaxDiskSize=0",
                    ".Set CompressionType=MSZIP",
                    ".Set UniqueFiles=OFF",
                    ".Set InfFileName=NUL",
                    ".Set RptFileName=NUL",
                }.ToList();
                for (int i = 0; i < files.Length; i++)
                {
                    lines.Add(".Set DestinationDir=" + Quote(Path.GetDirectoryName(entries[i].Replace('/', '\\'))));
                    lines.Add(Quote(files[i]));
                }
                File.WriteAllLines(directive, lines);
                Run("makecab.exe", "/F " + Quote(directive), null);
            }
            finally
            {
                File.Delete(directive);
            }
        }

        private static void Run(string tool, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? string.Empty,
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException(string.Format("{0} failed (exit code {1}): {2}", tool, process.ExitCode, (error.Result + output).Trim()));
                }
            }
        }
    }
}
