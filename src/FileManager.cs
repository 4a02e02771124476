/*
 * Patches a binary file from an XML config, or checks the file against that config. ParseConfig
 * must run first: it loads the source file into a shared MemoryStream, checks its MD5 and fills
 * the static Map and Row tables. ModifyFile writes each enabled row's value at its offset and
 * saves the stream to OutputPath, while Validate reads the values back and compares them. Each
 * wraps the shared stream in a writer or reader that closes it on disposal, so only one of them
 * can run per ParseConfig.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Pal5Q_MOD {
    static class FileManager {
        public static string OutputPath;
        static string ConfigPath = "mod.xml";
        static MemoryStream InputMemory;

        public static void ParseConfig() {
            XElement config;
            // The config is decoded as GB2312, so it must be saved in that encoding for its
            // non-ASCII attribute names to match.
            using (var reader = new StreamReader(ConfigPath, System.Text.Encoding.GetEncoding("GB2312"))) {
                config = XElement.Load(reader);
            }
            var sourcePath = config.Element(XName.Get("source")).Value;
            InputMemory = new MemoryStream(File.ReadAllBytes(sourcePath));
            // Hashing leaves the stream at its end, which does no harm because every later access
            // seeks first; a mismatch throws before any map or row is built.
            ValidateMD5(config.Element(XName.Get("md5")).Value);
            OutputPath = config.Element(XName.Get("dest")).Value;

            // Maps come first because a row type of the form map:name looks up an already
            // registered map, and ref rows come last because they copy fields from rows already
            // registered by id.
            foreach (var e in config.Elements(XName.Get("map"))) {
                new Map(e);
            }
            foreach (var e in config.Element(XName.Get("data")).Elements()) {
                new Row(e);
            }
            foreach (var e in config.Element(XName.Get("ref")).Elements()) {
                new Row(e);
            }
        }

        public static void ModifyFile() {
            using(var writer = new BinaryWriter(InputMemory)) {
                foreach (var row in Row.Rows.Values) {
                    if (row.Open == false) {
                        continue;
                    }
                    // Values are written little-endian starting at Offset, so an int overwrites
                    // four bytes and a bytes row overwrites its whole array length.
                    InputMemory.Seek(row.Offset, SeekOrigin.Begin);
                    switch (row.Type) {
                        case "byte":
                            writer.Write((byte)row.Value);
                            break;
                        case "sbyte":
                            writer.Write((sbyte)row.Value);
                            break;
                        case "bytes":
                            writer.Write((byte[])row.Value);
                            break;
                        case "int":
                            writer.Write((int)row.Value);
                            break;
                        case "uint":
                            writer.Write((uint)row.Value);
                            break;
                        case "float":
                            writer.Write((float)row.Value);
                            break;
                        case "double":
                            writer.Write((double)row.Value);
                            break;
                        // A type that parses but has no case here, such as long, throws before the
                        // output file is created.
                        default:
                            throw new Exception("Unkown error.");
                    }
                }

                using(var outstream = File.Create(OutputPath)) {
                    InputMemory.WriteTo(outstream);
                }
            }
        }
        public static void Validate() {
            using (var reader = new BinaryReader(InputMemory)) {
                foreach (var row in Row.Rows.Values) {
                    // Every row is compared whether it is enabled or not; byte and bytes rows
                    // match no case and are not checked.
                    InputMemory.Seek(row.Offset, SeekOrigin.Begin);
                    switch (row.Type) {
                        case "sbyte":
                            if (reader.ReadSByte() != (sbyte)row.Value)
                                Console.WriteLine("Something wrong at offset: " + row.Offset);
                            break;
                        case "int":
                            if (reader.ReadInt32() != (int)row.Value)
                                Console.WriteLine("Something wrong at offset: " + row.Offset);
                            break;
                        case "uint":
                            if (reader.ReadUInt32() != (uint)row.Value)
                                Console.WriteLine("Something wrong at offset: " + row.Offset);
                            break;
                        case "float":
                            // Floats count as equal within 0.01, so reading 1.005 where 1.0 is
                            // expected passes.
                            if (Math.Abs(reader.ReadSingle() - (float)row.Value) > 1E-2f)
                                Console.WriteLine("Something wrong at offset: " + row.Offset);
                            break;
                        case "double":
                            if (Math.Abs(reader.ReadDouble() - (double)row.Value) > 1E-2)
                                Console.WriteLine("Something wrong at offset: " + row.Offset);
                            break;
                    }
                }
                Console.WriteLine("All File Offsets Validated.");
                // Map 2 must exist and hold uint values, because unboxing fails for any other
                // boxed type; each value minus 0x400000 is the stream offset, so 0x401000 seeks to
                // 0x1000, and the key is the expected double.
                foreach (var map in Map.Maps["2"].Entries) {
                    InputMemory.Seek((uint)map.Value - 0x400000U, SeekOrigin.Begin);
                    if (Math.Abs(reader.ReadDouble() - double.Parse(map.Key)) > 1E-3) {
                        Console.WriteLine("Not match at double: " + map.Key);
                    }
                }
                foreach (var map in Map.Maps["3"].Entries) {
                    InputMemory.Seek((uint)map.Value - 0x400000U, SeekOrigin.Begin);
                    if (Math.Abs(reader.ReadSingle() - float.Parse(map.Key)) > 1E-3f) {
                        Console.WriteLine("Not match at float: " + map.Key);
                    }
                }
                Console.WriteLine("All Number Offsets Validated.");
            }
        }
        static void ValidateMD5(string md5string) {
            var md5 = System.Security.Cryptography.MD5.Create();
            // The hash becomes uppercase hex without dashes and is compared ignoring case.
            var fileMd5 = BitConverter.ToString(md5.ComputeHash(InputMemory)).Replace("-", "");
            if (!md5string.Equals(fileMd5, StringComparison.CurrentCultureIgnoreCase)) {
                throw new Exception("Validate MD5 failed!");
            }
        }
    }
}
