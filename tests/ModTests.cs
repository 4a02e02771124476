/*
 * Runs Mod.exe end to end and checks what it does to files. Each test calls Run, which makes a
 * fresh temp folder and writes the source bytes and a mod.xml whose md5 is computed from those
 * bytes unless a test overrides it. Run then starts the executable there and returns its console
 * text. Tests assert on that text and on dest.bin, and Dispose deletes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Mod.Tests {
    /// <summary>
    /// Runs the built Mod.exe as a user does: in a new folder holding mod.xml (GB2312) and
    /// source.bin, with standard input closed so the key wait returns.
    /// </summary>
    public class ModTests : IDisposable {
        /// <summary>
        /// A new GUID per instance gives every test its own folder, because xUnit builds a new
        /// class instance for each test.
        /// </summary>
        readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string Dest => Path.Combine(Dir, "dest.bin");

        public void Dispose() {
            // The recursive delete removes source.bin, mod.xml and any dest.bin together.
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// The bytes run 1 to 128, so each offset holds a distinct nonzero value and a write at the
        /// wrong place shows up; for example, offset 0x10 holds 17 until a row overwrites it.
        /// </summary>
        static byte[] MakeSource() {
            var source = new byte[128];
            for (var i = 0; i < source.Length; i++) {
                source[i] = (byte)(i + 1);
            }
            return source;
        }

        /// <summary>
        /// Passing "0" for open disables the row. The attribute names are Chinese, which is why Run
        /// writes the file as GB2312.
        /// </summary>
        static string Row(string id, string offset, string type, string value, string open = "1") {
            return string.Format("<r id=\"{0}\" 有效=\"{1}\" 偏移=\"{2}\" 类型=\"{3}\" 值=\"{4}\"/>", id, open, offset, type, value);
        }

        string Run(byte[] source, string body, string args = "", string md5 = null) {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(Path.Combine(Dir, "source.bin"), source);
            // The hash is formatted as lowercase hex without dashes, so by default it matches the
            // source and the MD5 check passes.
            md5 = md5 ?? BitConverter.ToString(MD5.Create().ComputeHash(source)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(Dir, "mod.xml"),
                "<mod><source>source.bin</source><dest>dest.bin</dest><md5>" + md5 + "</md5>" + body + "</mod>",
                Encoding.GetEncoding("GB2312"));
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mod.exe"), args) {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info)) {
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full stdout pipe cannot block
                // the child while the test waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void PatchWritesEveryEnabledRowAtItsOffset() {
            var source = MakeSource();
            // Row off is disabled, so offset 60 keeps its source bytes. The ref row copies row i's
            // value to offset 64.
            var output = Run(source, "<map name=\"m\"><e type=\"int\" key=\"hp\" value=\"999\"/></map><data>" +
                Row("b", "0x10", "byte", "0xAB") + Row("sb", "20", "sbyte", "-2") + Row("bs", "24", "bytes", "AQID") +
                Row("i", "32", "int", "-100000") + Row("u", "36", "uint", "0xFFFFFFF0") + Row("f", "40", "float", "1.5") +
                Row("d", "48", "double", "-2.25") + Row("m", "56", "map:m", "hp") + Row("off", "60", "int", "7", "0") +
                "</data><ref><r refid=\"i\" id=\"r\" 有效=\"ref\" 偏移=\"64\" 类型=\"ref\" 值=\"ref\"/></ref>");
            var expected = (byte[])source.Clone();
            expected[0x10] = 0xAB;
            // The sbyte -2 is stored as its two's-complement byte, 0xFE.
            expected[20] = 0xFE;
            new byte[] { 1, 2, 3 }.CopyTo(expected, 24);
            BitConverter.GetBytes(-100000).CopyTo(expected, 32);
            BitConverter.GetBytes(0xFFFFFFF0).CopyTo(expected, 36);
            BitConverter.GetBytes(1.5f).CopyTo(expected, 40);
            BitConverter.GetBytes(-2.25).CopyTo(expected, 48);
            BitConverter.GetBytes(999).CopyTo(expected, 56);
            BitConverter.GetBytes(-100000).CopyTo(expected, 64);
            Assert.Contains("Finished.", output);
            Assert.Equal(expected, File.ReadAllBytes(Dest));
            // Patching writes only dest.bin and leaves source.bin unchanged.
            Assert.Equal(source, File.ReadAllBytes(Path.Combine(Dir, "source.bin")));
        }

        [Fact]
        public void RowsAndMapEntriesThatFailToParseAreReportedAndSkipped() {
            var source = MakeSource();
            // The three data failures are bad ("abc" is not an int), unknown (short is not
            // accepted) and the second ok row, since offset 12 stays untouched. Only entry a fails
            // in the map, and entry b still resolves to 5.
            var output = Run(source, "<map name=\"m\"><e type=\"int\" key=\"a\" value=\"x\"/><e key=\"b\" value=\"5\"/></map><data>" +
                Row("bad", "0", "int", "abc") + Row("unknown", "4", "short", "1") +
                Row("ok", "8", "map:m", "b") + Row("ok", "12", "int", "9") + "</data><ref/>");
            Assert.Equal(3, Regex.Matches(output, "Failed to parse data at row").Count);
            Assert.Single(Regex.Matches(output, "Failed to parse map at row"));
            var expected = (byte[])source.Clone();
            BitConverter.GetBytes(5).CopyTo(expected, 8);
            Assert.Equal(expected, File.ReadAllBytes(Dest));
        }

        [Fact]
        public void OffsetPastTheEndOfTheSourceWritesNoDest() {
            // Offset 200 is past the 128-byte source, so the output names FileManager.ModifyFile,
            // never reaches "Finished." and leaves no dest.bin.
            var output = Run(MakeSource(), "<data>" + Row("far", "200", "int", "1") + "</data><ref/>");
            Assert.Contains("FileManager.ModifyFile", output);
            Assert.DoesNotContain("Finished.", output);
            Assert.False(File.Exists(Dest));
        }

        [Fact]
        public void ValidateNamesTheOffsetsAndMapKeysThatDiffer() {
            var source = new byte[64];
            BitConverter.GetBytes(7).CopyTo(source, 0);
            BitConverter.GetBytes(9).CopyTo(source, 4);
            BitConverter.GetBytes(1.5f).CopyTo(source, 8);
            BitConverter.GetBytes(2.0).CopyTo(source, 16);
            BitConverter.GetBytes(3.5).CopyTo(source, 40);
            BitConverter.GetBytes(0.75f).CopyTo(source, 56);
            // In validate mode the exact line list shows what counts as a mismatch. Offset 4 is
            // reported (8 vs 9) and offset 16 is reported (2.5 vs 2.0). Offset 8 is not reported
            // (1.505 vs 1.5), and neither is the byte row at 24, but the disabled row at 28 is.
            // For map 2, value 0x400028 goes with 3.5 written at offset 40 and is not reported,
            // while 0x400030 goes with 4.5 and is reported.
            var output = Run(source,
                "<map name=\"2\"><e type=\"uint\" key=\"3.5\" value=\"0x400028\"/><e key=\"4.5\" value=\"0x400030\"/></map>" +
                "<map name=\"3\"><e type=\"uint\" key=\"0.75\" value=\"0x400038\"/><e key=\"1.25\" value=\"0x40003C\"/></map><data>" +
                Row("same", "0", "int", "7") + Row("differs", "4", "int", "8") + Row("near", "8", "float", "1.505") +
                Row("far", "16", "double", "2.5") + Row("byte", "24", "byte", "0xFF") + Row("off", "28", "uint", "1", "0") +
                "</data><ref/>", "validate");
            Assert.Equal(new[] {
                "Reading config...", "Validating...",
                "Something wrong at offset: 4", "Something wrong at offset: 16", "Something wrong at offset: 28",
                "All File Offsets Validated.", "Not match at double: 4.5", "Not match at float: 1.25",
                "All Number Offsets Validated.", "Finished.", "Press any key to exit."
            }, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.False(File.Exists(Dest));
        }

        [Fact]
        public void SourceWithAnotherMd5IsNotPatched() {
            // An md5 unlike the source's hash must stop the run before any dest.bin is written.
            var output = Run(MakeSource(), "<data>" + Row("i", "0", "int", "1") + "</data><ref/>",
                md5: "00000000000000000000000000000000");
            Assert.Contains("Validate MD5 failed!", output);
            Assert.False(File.Exists(Dest));
        }
    }
}
