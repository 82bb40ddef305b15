// Stands in for IXVEVO.Manageability.Core.DriverPack.DriverPackBuild (HP driver-pack builder, not in this repo).
// Build() packs the drivers found in the download folder (every file below it, except archives and CVA files)
// into one archive, under "<archive base name>\<OS bitness>\". Zip is written with System.IO.Compression;
// Cab and Wim need Windows tools (makecab, DISM) and fail with a clear message.
using System;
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
            if (_format != CompressionFormat.Zip)
            {
                throw new PlatformNotSupportedException(string.Format(
                    "Building a {0} driver pack needs the Windows tools ({1}), which this build does not have; choose ZIP.",
                    _format.ToString().ToUpperInvariant(), _format == CompressionFormat.Cab ? "makecab" : "DISM"));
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
            using (var archive = ZipFile.Open(destination, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    string relative = file.Substring(sourceRoot.Length).Replace('\\', '/');
                    archive.CreateEntryFromFile(file, entryRoot + "/" + relative, CompressionLevel.Optimal);
                }
            }
        }
    }
}
