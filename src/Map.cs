/*
 * Holds named lookup tables read from map elements and converts config strings to typed values.
 * Each Map registers itself in the static Maps table under its element's first attribute. Later
 * maps and rows can then refer to it through a type of the form map:name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Pal5Q_MOD {
    class Map {
        public static Dictionary<string, Map> Maps = new Dictionary<string, Map>();
        public string Type;
        public Dictionary<string, object> Entries = new Dictionary<string, object>();

        public Map(XElement element) {
            foreach (var e in element.Elements()) {
                string key = null, value = null;
                foreach (var attr in e.Attributes()) {
                    switch (attr.Name.LocalName) {
                        case "type":
                            // Type is shared by all entries and keeps the last type attribute
                            // seen, so a type attribute on an early entry also applies to the
                            // entries after it.
                            Type = attr.Value;
                            break;
                        case "key":
                            key = attr.Value;
                            break;
                        case "value":
                            value = attr.Value;
                            break;
                    }
                }
                // A null or duplicate key, or a value that fails to parse, only prints the entry
                // and skips it.
                try {
                    Entries.Add(key, ParseStringToValue(value, ref Type));
                } catch (Exception ex)
                {
                    Console.Write("Failed to parse map at row: " + e.ToString());
                    Console.WriteLine(": " + ex.Message);
                }                
            }
            // A duplicate map name throws here without being caught and aborts config parsing.
            Maps.Add(element.FirstAttribute.Value, this);
        }
        public static object ParseStringToValue(string str, ref string Type) {
            // With base 16, Convert accepts the prefix, so "0x1F" gives 31; float and double
            // ignore numberBase.
            var numberBase = str.StartsWith("0x") || str.StartsWith("0X") ? 16 : 10;
            switch (Type) {
                case "byte":
                    return Convert.ToByte(str, numberBase);
                case "sbyte":
                    return Convert.ToSByte(str, numberBase);
                case "bytes":
                    return Convert.FromBase64String(str);
                case "int":
                    return Convert.ToInt32(str, numberBase);
                case "uint":
                    return Convert.ToUInt32(str, numberBase);
                case "float":
                    return Convert.ToSingle(str);
                case "double":
                    return Convert.ToDouble(str);
                case "long":
                    return Convert.ToInt64(str, numberBase);
                default:
                    // A map:name type treats the string as a key in that map and rewrites the
                    // caller's Type to the map's type, so with Type map:3 the caller gets that
                    // map's entry value and ends up holding map 3's Type, such as uint.
                    if (Type.StartsWith("map:")) {
                        var map = Maps[Type.Substring(4)];
                        Type = map.Type;
                        return map.Entries[str];
                    }
                    throw new Exception("Type Unkown");
            }

        }
    }
}
