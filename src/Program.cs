/*
 * Scans an in-memory copy of a binary file one byte at a time for the little-endian marker 00 00
 * 10 00. Where the 30 bytes before a marker hold more than ten zeros, they become a name, and 1032
 * bytes from the marker on are written beside the input as name_key.bin if that path resolves
 * inside the input's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace VBMetaKeysExtractor
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("No input file");
            }
            else
            {
                var strInputFile = args[0];
                var strPath = Path.GetDirectoryName(strInputFile);
                var bReader = new BinaryReader(new MemoryStream(File.ReadAllBytes(strInputFile)));

                // Find after headers[keyID - 4] = "00 00 10 00"
                // Read key name 30 bytes and key data 1032 bytes
                while (true)
                {
                    // Stops once fewer than four bytes remain, so ReadInt32 never runs past the
                    // end.
                    if (bReader.BaseStream.Position > (bReader.BaseStream.Length - 4))
                    {
                        break;
                    }

                    var iHeader = bReader.ReadInt32();
                    // 1048576 is 0x00100000, stored little-endian as the bytes 00 00 10 00.
                    // A header needs the 30 name bytes before it, so one nearer the start is passed over.
                    if (iHeader == 1048576 && bReader.BaseStream.Position >= 34)
                    {
                        bReader.BaseStream.Seek(-34, SeekOrigin.Current); // -30 name, -4 header

                        var bName = bReader.ReadBytes(30);
                        var iZeroCount = bName.Count(a => a == 0);
                        if (iZeroCount > 10) // probably <set_string>
                        {
                            var strName = Encoding.Default.GetString(bName.Where(a => a != 0).ToArray());
                            var strFile = Path.Combine(strPath, strName + "_key.bin");
                            // Reading the name leaves the position at the marker, so the key bytes
                            // begin with the marker itself.
                            var bKey = bReader.ReadBytes(1032);
                            if (IsInsideFolder(strPath, strFile))
                            {
                                File.WriteAllBytes(strFile, bKey);
                            }
                        }
                        else
                        {
                            // Skips the marker so the scan resumes just after it.
                            bReader.BaseStream.Seek(4, SeekOrigin.Current);
                        }
                    }
                    else
                    {
                        // The four-byte read minus three is a net step of one byte, so a marker at
                        // any offset is found.
                        bReader.BaseStream.Seek(-3, SeekOrigin.Current);
                    }
                }
            }
        }

        private static bool IsInsideFolder(string strBase, string strFile)
        {
            // An empty base, as GetDirectoryName gives for a bare file name, means the current
            // directory.
            var strRoot = Path.GetFullPath(string.IsNullOrEmpty(strBase) ? "." : strBase);
            // The trailing separator keeps a sibling folder such as dir2 from matching the prefix
            // dir.
            if (!strRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strRoot += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(strFile).StartsWith(strRoot, StringComparison.OrdinalIgnoreCase);
        }
    }
}
