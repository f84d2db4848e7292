/*
 * Tests run the VBMetaKeysExtractor entry point through reflection on synthetic images made of Key
 * records: a 30-byte zero-padded name, the header 00 00 10 00, then nonzero data bytes. Each test
 * works in a fresh temp folder, then checks which <name>_key.bin files appear beside the image and
 * that each holds its record minus the name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace VBMetaKeysExtractor.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The args array is wrapped as the one parameter the entry point receives.
        /// </summary>
        private static void Run(params string[] args) =>
            Assembly.Load("VBMetaKeysExtractor").EntryPoint.Invoke(null, new object[] { args });

        private static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        // A 30-byte name padded with zeros, the header 00 00 10 00, then iData bytes with no zero pair.
        private static byte[] Key(string strName, int iData) =>
            strName.Select(c => (byte)c).Concat(new byte[30 - strName.Length]).Concat(new byte[] { 0, 0, 16, 0 })
                .Concat(Enumerable.Range(1, iData).Select(i => (byte)(i % 255 + 1))).ToArray();

        [Fact]
        public void ExtractsKeysNextToBareFileName()
        {
            var strDir = NewFolder();
            // The junk 9 0 0 16 sits between records and is the header shifted by one byte, so it
            // must not be read as a key.
            byte[] bBoot = Key("boot", 1028), bSystem = Key("system", 1028), bJunk = { 9, 0, 0, 16 };
            File.WriteAllBytes(Path.Combine(strDir, "vbmeta.img"), bJunk.Concat(bBoot).Concat(bJunk).Concat(bSystem).Concat(bJunk).ToArray());
            var strOld = Directory.GetCurrentDirectory();
            // The image is given as a bare file name, so the keys are expected in the current
            // directory, which finally restores.
            Directory.SetCurrentDirectory(strDir);
            try { Run("vbmeta.img"); } finally { Directory.SetCurrentDirectory(strOld); }
            // Skip(30) drops the name: 4 header bytes plus 1028 data bytes, 1032 in all.
            Assert.Equal(bBoot.Skip(30), File.ReadAllBytes(Path.Combine(strDir, "boot_key.bin")));
            Assert.Equal(bSystem.Skip(30), File.ReadAllBytes(Path.Combine(strDir, "system_key.bin")));
        }

        [Fact]
        public void SkipsNamelessAndEscapingKeysAndWritesShortKey()
        {
            var strDir = NewFolder();
            var strImage = Path.Combine(strDir, "vbmeta.img");
            var bShort = Key("tail", 100);
            // A header at the very start has no room for a name before it.
            var bNoName = new byte[] { 0, 0, 16, 0 }.Concat(Enumerable.Repeat((byte)'a', 30)).Concat(new byte[] { 0, 0, 16, 0 });
            // Only the last record, with just 100 data bytes, should produce a file.
            File.WriteAllBytes(strImage, bNoName.Concat(Key("../x", 1028)).Concat(bShort).ToArray());
            Run(strImage);
            Assert.Equal(bShort.Skip(30), File.ReadAllBytes(Path.Combine(strDir, "tail_key.bin")));
            // Listing the folder shows that neither the nameless header nor the ../x record
            // produced a file.
            Assert.Equal(new[] { "tail_key.bin", "vbmeta.img" }, Directory.GetFiles(strDir).Select(Path.GetFileName).Order());
            Assert.False(File.Exists(Path.Combine(strDir, "..", "x_key.bin")));
        }

        [Fact]
        public void PrintsNoInputFileWithoutArgument()
        {
            var swOut = new StringWriter();
            var old = Console.Out;
            Console.SetOut(swOut);
            try { Run(); } finally { Console.SetOut(old); }
            Assert.Equal("No input file", swOut.ToString().Trim());
        }
    }
}
