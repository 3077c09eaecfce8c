// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
//
// The drawing file of the stand-in: UTF-8 text, one record a line, fields separated by one tab.
// Blank lines and lines starting with # are skipped. Within a field \t, \n, \r and \\ stand for
// a tab, line feed, carriage return and backslash, and a field of just \N stands for null.
// Handles are hexadecimal. Records (in any order; a prop belongs to the setdef above it):
//
//   readonly  1|0                                        the drawing is read-only (default 0)
//   format    NAME  NUMERIC-FORMAT                       property data format, e.g. Length 0.00
//   setdef    NAME                                       property set definition
//   prop      NAME  DATATYPE  manual|automatic  [FORMAT]  its next property (ids 1, 2, ...);
//                                                        DATATYPE as Autodesk.Aec.PropertyData.DataType
//   blockdef  HANDLE  NAME                               multi-view block definition
//   object    HANDLE  DXFNAME  mvblockref  BLOCKDEF-HANDLE   multi-view block reference
//   object    HANDLE  DXFNAME  entity                    other Aec entity (e.g. INSERT)
//   pset      OWNER-HANDLE  SETDEF  [PROP  VALUE]...     property set on a blockdef or object
//   auto      OBJECT-HANDLE  SETDEF  PROP  VALUE         automatic value the host computes for
//                                                        the object (e.g. a reference's Scale)
//   xrecord   KEY  [GROUPCODE  VALUE]...                 Xrecord in the block table's extension
//                                                        dictionary
//
// Values are typed by the property's data type: Real a double, Integer an int, TrueFalse a bool
// (True/False), others text; numbers in invariant culture. Xrecord values by group code: 90-99
// int, 70-79 short, 40-59 double, others text. The handles of blockdefs and objects are kept;
// the other objects (block table, dictionaries, sets, definitions, formats) get new handles
// above them on every load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadHost
{
    /// <summary>
    /// Loads and saves this stub's drawings as tab-separated text, where AutoCAD itself reads and
    /// writes binary DWG files. Read passes over the records four times, in this order: blockdefs
    /// and objects take their kept handles, then formats, then set definitions with their props,
    /// and then the block table and the rest. Format, overflow, argument and data errors are
    /// rethrown as an InvalidDataException that names the file and the line being read. Write puts
    /// each prop right after its setdef, so Read attaches it to the right definition.
    /// </summary>
    internal static class DrawingFile
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static void Read(Database db, string path)
        {
            var records = new List<(int Line, string[] Fields)>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Trim().Length > 0 && !lines[i].StartsWith("#"))
                    records.Add((i + 1, lines[i].Split('\t').Select(Unescape).ToArray()));

            int line = 0;
            try
            {
                // Objects with kept handles first, so that the others get handles above them.
                foreach (var (number, f) in records)
                {
                    line = number;
                    if (f[0] == "blockdef")
                        db.Add(new DictionaryRecord(Field(f, 2)), Hex(f, 1), false);
                    else if (f[0] == "object" && Field(f, 3) == "mvblockref")
                        db.Add(new MultiViewBlockReference(Field(f, 2), new ObjectId(db, Hex(f, 4))), Hex(f, 1), false);
                    else if (f[0] == "object" && Field(f, 3) == "entity")
                        db.Add(new Entity(Field(f, 2)), Hex(f, 1), false);
                    else if (f[0] == "object")
                        throw new InvalidDataException("unknown object kind \"" + Field(f, 3) + "\"");
                }
                // Formats, set definitions, property sets, dictionaries, Xrecords and the block
                // table get handles from NextHandle on each load, so their handles can differ
                // between loads of one file, whereas a DWG keeps the handle of every object.
                foreach (var (number, f) in records)
                {
                    line = number;
                    if (f[0] == "format")
                        db.Formats.Add(Field(f, 1), db.Add(new PropertyDataFormat(Field(f, 1), Field(f, 2)), 0, false));
                }
                PropertySetDefinition setDef = null;
                foreach (var (number, f) in records)
                {
                    line = number;
                    if (f[0] == "setdef")
                    {
                        setDef = new PropertySetDefinition(Field(f, 1));
                        db.SetDefinitions.Add(setDef.Name, db.Add(setDef, 0, false));
                    }
                    else if (f[0] == "prop")
                    {
                        if (setDef == null)
                            throw new InvalidDataException("prop before any setdef");
                        ObjectId formatId = default;
                        if (Field(f, 4).Length > 0 && !db.Formats.TryGetValue(Field(f, 4), out formatId))
                            throw new InvalidDataException("unknown format \"" + Field(f, 4) + "\"");
                        var dataType = (DataType)Enum.Parse(typeof(DataType), Field(f, 2), true);
                        setDef.Definitions.Add(new PropertyDefinition(Field(f, 1), setDef.Definitions.Count + 1, dataType, Field(f, 3) == "automatic", formatId));
                    }
                }
                db.CreateBlockTable();
                foreach (var (number, f) in records)
                {
                    line = number;
                    switch (f[0])
                    {
                        case "readonly":
                            db.ReadOnly = Field(f, 1) == "1";
                            break;
                        case "object":
                            if (Field(f, 3) == "mvblockref" && !(Lookup(db, Hex(f, 4)) is DictionaryRecord))
                                throw new InvalidDataException("no blockdef " + Field(f, 4));
                            break;
                        case "pset":
                            DBObject owner = Lookup(db, Hex(f, 1));
                            var set = new PropertySet(SetDef(db, Field(f, 2)));
                            db.Add(set, 0, false);
                            owner.PropertySetIds.Add(set.ObjectId);
                            for (int i = 3; i < f.Length; i += 2)
                            {
                                PropertyDefinition definition = Property(set.Definition, f[i]);
                                set.Values[definition.Id] = Parse(definition.DataType, Field(f, i + 1));
                            }
                            break;
                        case "auto":
                            if (!(Lookup(db, Hex(f, 1)) is Entity entity))
                                throw new InvalidDataException("auto values are for objects");
                            PropertySetDefinition autoSetDef = SetDef(db, Field(f, 2));
                            PropertyDefinition autoProperty = Property(autoSetDef, Field(f, 3));
                            // In this stub automatic values are read from the file and stored per
                            // object under the pair of set definition id and property id, while
                            // AutoCAD Architecture computes automatic properties from the object
                            // itself.
                            entity.AutoValues[(autoSetDef.ObjectId, autoProperty.Id)] = Parse(autoProperty.DataType, Field(f, 4));
                            break;
                        case "xrecord":
                            var blockTable = (DBObject)Lookup(db, db.BlockTableId.HandleValue);
                            blockTable.CreateExtensionDictionary();
                            var values = new List<TypedValue>();
                            for (int i = 2; i < f.Length; i += 2)
                            {
                                int code = int.Parse(f[i], Invariant);
                                values.Add(new TypedValue(code, ParseGroup(code, Field(f, i + 1))));
                            }
                            var xrecord = new Xrecord();
                            db.Add(xrecord, 0, false);
                            xrecord.Data = new ResultBuffer(values.ToArray());
                            ((DBDictionary)Lookup(db, blockTable.ExtensionDictionary.HandleValue)).Entries[Field(f, 1)] = xrecord.ObjectId;
                            break;
                        case "format":
                        case "setdef":
                        case "prop":
                        case "blockdef":
                            break;
                        default:
                            throw new InvalidDataException("unknown record \"" + f[0] + "\"");
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException)
            {
                throw new InvalidDataException(path + ", line " + line + ": " + ex.Message, ex);
            }
        }

        public static void Write(Database db, string path)
        {
            var text = new StringBuilder();
            void Line(params object[] fields) => text.Append(string.Join("\t", fields.Select(v => Escape(Text(v))))).Append('\n');

            text.Append("# Drawing of the AcadHost stand-in of the CAD host (format: stubs/AcadHost/DrawingFile.cs).\n");
            Line("readonly", db.ReadOnly ? "1" : "0");
            var all = db.Objects.Values.Where(o => !o.Erased).ToList();
            foreach (PropertyDataFormat format in all.OfType<PropertyDataFormat>())
                Line("format", format.Name, format.Format);
            foreach (PropertySetDefinition setDef in all.OfType<PropertySetDefinition>())
            {
                Line("setdef", setDef.Name);
                foreach (PropertyDefinition p in setDef.Definitions)
                    Line("prop", p.Name, p.DataType, p.Automatic ? "automatic" : "manual", p.FormatId.IsNull ? "" : ((DictionaryRecord)Lookup(db, p.FormatId.HandleValue)).Name);
            }
            var owners = all.Where(o => o.GetType() == typeof(DictionaryRecord) || o is Entity).ToList();
            foreach (DBObject o in owners)
            {
                if (o is MultiViewBlockReference reference)
                    Line("object", o.Handle, reference.DxfName, "mvblockref", new Handle(reference.BlockDefId.HandleValue));
                else if (o is Entity entity)
                    Line("object", o.Handle, entity.DxfName, "entity");
                else
                    Line("blockdef", o.Handle, ((DictionaryRecord)o).Name);
            }
            foreach (DBObject o in owners)
            {
                foreach (ObjectId id in o.PropertySetIds)
                {
                    var set = (PropertySet)Lookup(db, id.HandleValue);
                    var fields = new List<object> { "pset", o.Handle, set.Definition.Name };
                    foreach (PropertyDefinition p in set.Definition.Definitions)
                        if (set.Values.TryGetValue(p.Id, out object value))
                            fields.AddRange(new[] { p.Name, value });
                    Line(fields.ToArray());
                }
                if (o is Entity entity)
                {
                    foreach (var pair in entity.AutoValues)
                    {
                        var setDef = (PropertySetDefinition)Lookup(db, pair.Key.Item1.HandleValue);
                        Line("auto", o.Handle, setDef.Name, setDef.Find(pair.Key.Item2).Name, pair.Value);
                    }
                }
            }
            DBObject blockTable = Lookup(db, db.BlockTableId.HandleValue);
            if (!blockTable.ExtensionDictionary.IsNull)
            {
                foreach (var entry in ((DBDictionary)Lookup(db, blockTable.ExtensionDictionary.HandleValue)).Entries)
                {
                    if (Lookup(db, entry.Value.HandleValue) is Xrecord xrecord && !xrecord.Erased)
                    {
                        var fields = new List<object> { "xrecord", entry.Key };
                        foreach (TypedValue value in xrecord.Data.AsArray())
                            fields.AddRange(new[] { value.TypeCode, value.Value });
                        Line(fields.ToArray());
                    }
                }
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        private static DBObject Lookup(Database db, long handle)
        {
            if (!db.TryGet(handle, out DBObject obj))
                throw new InvalidDataException("no object with handle " + handle.ToString("X"));
            return obj;
        }

        private static PropertySetDefinition SetDef(Database db, string name)
        {
            if (!db.SetDefinitions.TryGetValue(name, out ObjectId id))
                throw new InvalidDataException("unknown setdef \"" + name + "\"");
            return (PropertySetDefinition)Lookup(db, id.HandleValue);
        }

        private static PropertyDefinition Property(PropertySetDefinition setDef, string name)
        {
            return setDef.Definitions.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("no property \"" + name + "\" in setdef " + setDef.Name);
        }

        private static string Field(string[] fields, int index) => index < fields.Length ? fields[index] ?? "" : "";

        private static long Hex(string[] fields, int index) => Convert.ToInt64(Field(fields, index), 16);

        private static object Parse(DataType type, string text)
        {
            if (text == null)
                return null;
            switch (type)
            {
                case DataType.Real: return double.Parse(text, NumberStyles.Float, Invariant);
                case DataType.Integer: return int.Parse(text, NumberStyles.Integer, Invariant);
                case DataType.TrueFalse: return bool.Parse(text);
                default: return text;
            }
        }

        private static object ParseGroup(int code, string text)
        {
            if (text == null)
                return null;
            if (code >= 90 && code <= 99)
                return int.Parse(text, NumberStyles.Integer, Invariant);
            if (code >= 70 && code <= 79)
                return short.Parse(text, NumberStyles.Integer, Invariant);
            if (code >= 40 && code <= 59)
                return double.Parse(text, NumberStyles.Float, Invariant);
            return text;
        }

        private static string Text(object value)
        {
            if (value is double d)
                return d.ToString("R", Invariant);
            if (value is IFormattable formattable)
                return formattable.ToString(null, Invariant);
            return value?.ToString();
        }

        private static string Escape(string text)
        {
            if (text == null)
                return "\\N";
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string field)
        {
            if (field == "\\N")
                return null;
            var text = new StringBuilder();
            for (int i = 0; i < field.Length; i++)
            {
                char c = field[i];
                if (c == '\\' && i + 1 < field.Length)
                {
                    char next = field[++i];
                    text.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                    text.Append(c);
            }
            return text.ToString();
        }
    }
}
