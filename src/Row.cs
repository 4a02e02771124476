/*
 * Builds one patch entry from a data or ref element and registers it by id in the static Rows
 * table that FileManager walks.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Pal5Q_MOD {
    internal class Row {
        public static Dictionary<string, Row> Rows = new Dictionary<string, Row>();
        public bool Open;
        public long Offset;
        public string Type;
        public object Value;

        public Row(XElement element) {
            string id = null;
            Row refRow = null;
            string valueStr = null;
            // Attributes are read in document order, and any attribute whose value is ref copies
            // that field from refRow, so the refid attribute must come before them.
            foreach (var attr in element.Attributes()) {
                var isRef = attr.Value == "ref";
                switch (attr.Name.LocalName) {
                    case "refid":
                        refRow = Rows[attr.Value];
                        break;
                    case "id":
                        id = attr.Value;
                        break;
                    case "有效":
                        Open = isRef ? refRow.Open : attr.Value == "1";
                        break;
                    case "偏移":
                        var offsetType = "long";
                        // Offsets are parsed as long, so both decimal and 0x-prefixed hex are
                        // accepted.
                        Offset = isRef ? refRow.Offset : (long)Map.ParseStringToValue(attr.Value, ref offsetType);
                        break;
                    case "类型":
                        Type = isRef ? refRow.Type : attr.Value;
                        break;
                    case "值":
                        if (isRef)
                            Value = refRow.Value;
                        else
                            valueStr = attr.Value;
                        break;
                }
            }
            try {
                // The value is parsed after the loop so that Type is known whatever the attribute
                // order, and a map:name Type is replaced here with the map's concrete type.
                if (valueStr != null) {
                    Value = Map.ParseStringToValue(valueStr, ref Type);
                }
                // A null or duplicate id throws, so the row is reported and left unregistered.
                Rows.Add(id, this);
            } catch (Exception ex) {
                Console.Write("Failed to parse data at row: " + element.ToString());
                Console.WriteLine(": " + ex.Message);
            }
        }
    }
}
