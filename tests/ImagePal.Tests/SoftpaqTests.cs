/*
 * Checks how Softpaq turns a numeric id into download addresses and file names, and how its
 * private CabOffset finds a cabinet header inside a small PE image written to a temp file. The
 * theory cases trace how ids are grouped into folders of 500, how the scheme changes, and how a
 * prefixed id is rejected. CabOffset is reached through reflection because it is not public.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Models;
using Xunit;

namespace ImagePal.Tests
{
    public class SoftpaqTests
    {
        [Theory]
        [InlineData("12345", false, "ftp://ftp.vendor.example/pub/softpaq/sp12001-12500/sp12345.exe")]
        [InlineData("12500", true, "https://ftp.vendor.example/pub/softpaq/sp12001-12500/sp12500.exe")]
        [InlineData("12501", true, "https://ftp.vendor.example/pub/softpaq/sp12501-13000/sp12501.exe")]
        [InlineData("sp12501", true, null)]
        public void UriGroupsSoftpaqsByRangesOf500(string id, bool http, string expected)
        {
            string cva, html;
            Assert.Equal(expected, Softpaq.Uri(id, out cva, out html, http));
            // The .cva and .html companions are checked only when an address was produced.
            if (expected != null)
            {
                // Path.ChangeExtension works on the URL text, so each companion keeps the folder
                // and base name of the .exe and differs only in extension.
                Assert.Equal(Path.ChangeExtension(expected, ".cva"), cva);
                Assert.Equal(Path.ChangeExtension(expected, ".html"), html);
            }
        }

        [Fact]
        public void InstallCommandQuotesAreKept()
        {
            // Double quotes around arguments must pass through sanitising unchanged.
            Assert.Equal("setup.exe \"a\" \"b\"", IXVEVO.ImageAssistant.ImagePal.ViewModels.Solution.SanitizeInstallCmd("setup.exe \"a\" \"b\""));
        }

        [Fact]
        public void Filenames()
        {
            string cva, html;
            Assert.Equal("sp98765.exe", Softpaq.Filenames("98765", out cva, out html));
            Assert.Equal("sp98765.cva", cva);
            Assert.Equal("sp98765.html", html);
        }

        /// <summary>
        /// a minimal PE32: DOS header (e_lfanew 0x40), "PE\0\0", file header, optional header with
        /// SectionAlignment 0x200 and SizeOfImage 0x800, then a cabinet header ("MSCF") at cabAt
        /// </summary>
        private static string SmallPe(bool mz, int cabAt)
        {
            var pe = new byte[0x700];
            if (mz)
                Encoding.ASCII.GetBytes("MZ").CopyTo(pe, 0);
            // e_lfanew at 0x3C points to the PE signature at 0x40. The 20-byte file header follows
            // at 0x44, so the optional header starts at 0x58.
            BitConverter.GetBytes(0x40).CopyTo(pe, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(pe, 0x40);
            // 0x10B is the PE32 magic. SectionAlignment sits 32 bytes into the optional header and
            // SizeOfImage sits 56 bytes in.
            BitConverter.GetBytes((ushort)0x10B).CopyTo(pe, 0x58);
            BitConverter.GetBytes(0x200).CopyTo(pe, 0x58 + 32);
            BitConverter.GetBytes(0x800).CopyTo(pe, 0x58 + 56);
            if (cabAt > 0)
                Encoding.ASCII.GetBytes("MSCF").CopyTo(pe, cabAt);
            // Every call overwrites the same sp1.exe in the temp folder.
            string file = Path.Combine(AppState.TempDir(), "sp1.exe");
            File.WriteAllBytes(file, pe);
            return file;
        }

        /// <summary>
        /// With SizeOfImage 0x800 and SectionAlignment 0x200, the bound is 0x800 - 2 * 0x200 =
        /// 0x400. A cabinet at 0x600 lies past it and its offset is returned, while 0x3F0 lies
        /// before it and gives -1.
        /// </summary>
        [Theory]
        [InlineData(true, 0x600, 0x600)]
        [InlineData(true, 0x3F0, -1)]     // before SizeOfImage - 2 * SectionAlignment
        [InlineData(true, 0, -1)]         // no cabinet
        [InlineData(false, 0x600, -1)]    // not an MZ file
        public void CabOffsetFindsTheCabinetAfterTheImage(bool mz, int cabAt, long expected)
        {
            var softpaq = new Softpaq(SmallPe(mz, cabAt));
            var cabOffset = typeof(Softpaq).GetMethod("CabOffset", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(expected, (long)cabOffset.Invoke(softpaq, null));
        }
    }
}
