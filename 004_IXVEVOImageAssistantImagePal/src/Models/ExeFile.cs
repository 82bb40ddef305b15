using System.Runtime.InteropServices;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// A Windows executable (PE) file: the layouts of its headers as they are stored in the file.
    /// </summary>
    public class ExeFile
    {
        /// <summary>
        /// "PE\0\0", signature of the NT headers
        /// </summary>
        public const uint IMAGE_NT_SIGNATURE = 0x00004550;

        /// <summary>
        /// MS-DOS header at the start of every PE file (64 bytes)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct IMAGE_DOS_HEADER
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public char[] e_magic;      // Magic number "MZ"
            public ushort e_cblp;       // Bytes on last page of file
            public ushort e_cp;         // Pages in file
            public ushort e_crlc;       // Relocations
            public ushort e_cparhdr;    // Size of header in paragraphs
            public ushort e_minalloc;   // Minimum extra paragraphs needed
            public ushort e_maxalloc;   // Maximum extra paragraphs needed
            public ushort e_ss;         // Initial (relative) SS value
            public ushort e_sp;         // Initial SP value
            public ushort e_csum;       // Checksum
            public ushort e_ip;         // Initial IP value
            public ushort e_cs;         // Initial (relative) CS value
            public ushort e_lfarlc;     // File address of relocation table
            public ushort e_ovno;       // Overlay number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public ushort[] e_res1;     // Reserved words
            public ushort e_oemid;      // OEM identifier
            public ushort e_oeminfo;    // OEM information
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public ushort[] e_res2;     // Reserved words
            public int e_lfanew;        // File address of the NT headers
        }

        /// <summary>
        /// COFF file header (20 bytes)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// One entry of the data directory (8 bytes)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DATA_DIRECTORY
        {
            public uint VirtualAddress;
            public uint Size;
        }

        /// <summary>
        /// PE32 optional header (224 bytes)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER32
        {
            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            public uint BaseOfData;
            public uint ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public uint SizeOfStackReserve;
            public uint SizeOfStackCommit;
            public uint SizeOfHeapReserve;
            public uint SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// NT headers of a PE32 file (248 bytes): signature, file header and optional header
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS32
        {
            public uint Signature;
            public IMAGE_FILE_HEADER FileHeader;
            public IMAGE_OPTIONAL_HEADER32 OptionalHeader;
        }
    }
}
