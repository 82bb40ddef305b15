/*
 * Loads a whole PE file into memory and checks its MZ and PE signatures. The constructor records
 * where the section table starts and the RVA of the export directory, and GetExports later maps
 * that RVA to a file offset through the sections to read the export name table. The constructor
 * must finish before GetExports runs. Malformed layouts surface as BadImageFormatException.
 */
namespace Microsoft.Introspector.CorPEHeader
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;

    /// <summary>
    ///     Reads the headers of a PE file (a native or managed .dll/.exe) and the names in its export table.
    /// </summary>
    public class PEHeader
    {
        private byte[] image;
        private int sectionTable;
        private int sectionCount;
        private int exportRva;

        public PEHeader(string filePath)
        {
            image = File.ReadAllBytes(filePath);
            if (ReadUInt16(0) != 0x5A4D)
                throw new BadImageFormatException("No MZ header.", filePath);
            // The dword at 0x3C (e_lfanew) is the file offset of the PE signature.
            int peHeader = ReadInt32(0x3C);
            if (ReadInt32(peHeader) != 0x00004550)
                throw new BadImageFormatException("No PE signature.", filePath);

            // The 20-byte COFF header follows the 4-byte signature: NumberOfSections is at +2 and
            // SizeOfOptionalHeader is at +16.
            int coffHeader = peHeader + 4;
            sectionCount = ReadUInt16(coffHeader + 2);
            int optionalHeaderSize = ReadUInt16(coffHeader + 16);
            int optionalHeader = coffHeader + 20;
            // The section table starts right after the optional header. Its size is read from the
            // header rather than assumed, so PE32 and PE32+ images both work.
            sectionTable = optionalHeader + optionalHeaderSize;

            // PE32 keeps its data directories at offset 96 of the optional header, PE32+ at 112
            int dataDirectories = optionalHeader + (ReadUInt16(optionalHeader) == 0x20B ? 112 : 96);
            // NumberOfRvaAndSizes is the dword just before the data directories. The export
            // directory is entry 0, so a count of zero leaves exportRva at 0, meaning no exports.
            int directoryCount = ReadInt32(dataDirectories - 4);
            exportRva = directoryCount > 0 ? ReadInt32(dataDirectories) : 0;
        }

        /// <summary>
        ///     Returns the names of the functions the file exports (empty when it has no export table).
        /// </summary>
        public ArrayList GetExports()
        {
            ArrayList exports = new ArrayList();
            if (exportRva == 0)
                return exports;

            int exportDirectory = RvaToOffset(exportRva);
            // NumberOfNames is at +24 and AddressOfNames at +32. The latter is an array of 4-byte
            // RVAs, each pointing to a zero-terminated ASCII name, so exports by ordinal only are
            // not listed.
            int nameCount = ReadInt32(exportDirectory + 24);
            int names = RvaToOffset(ReadInt32(exportDirectory + 32));
            for (int i = 0; i < nameCount; i++)
                exports.Add(ReadAsciiZ(RvaToOffset(ReadInt32(names + i * 4))));
            return exports;
        }

        /// <summary>
        /// Each section header is 40 bytes: VirtualSize at +8, VirtualAddress at +12, SizeOfRawData
        /// at +16, PointerToRawData at +20. For example, RVA 0x3010 in a section at VirtualAddress
        /// 0x3000 with raw data at 0x1200 maps to 0x1210.
        /// </summary>
        private int RvaToOffset(int rva)
        {
            for (int i = 0; i < sectionCount; i++)
            {
                int section = sectionTable + i * 40;
                int virtualSize = ReadInt32(section + 8);
                int virtualAddress = ReadInt32(section + 12);
                int rawSize = ReadInt32(section + 16);
                if (rva >= virtualAddress && rva < virtualAddress + Math.Max(virtualSize, rawSize))
                    return rva - virtualAddress + ReadInt32(section + 20);
            }
            throw new BadImageFormatException("RVA outside of all sections.");
        }

        private int ReadUInt16(int offset)
        {
            return BitConverter.ToUInt16(image, offset);
        }

        private int ReadInt32(int offset)
        {
            return BitConverter.ToInt32(image, offset);
        }

        /// <summary>
        /// Reads bytes up to the first zero byte and returns them as ASCII, without the terminator.
        /// </summary>
        private string ReadAsciiZ(int offset)
        {
            int end = offset;
            while (image[end] != 0)
                end++;
            return Encoding.ASCII.GetString(image, offset, end - offset);
        }
    }
}
