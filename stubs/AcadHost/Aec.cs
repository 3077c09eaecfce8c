// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// Autodesk.Aec.*: entities, multi-view block references and property data (definitions, sets,
// formats, automatic values), as far as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>A drawing object of AutoCAD Architecture, selected by its DXF name. It may hold
    /// the automatic values the host computes for it (e.g. a reference's Scale).</summary>
    public class Entity : DBObject
    {
        internal string DxfName;
        /// <summary>Automatic property values by (set definition, property id).</summary>
        internal readonly Dictionary<(ObjectId, int), object> AutoValues = new Dictionary<(ObjectId, int), object>();

        internal Entity(string dxfName)
        {
            DxfName = dxfName;
        }
    }

    /// <summary>A reference to a multi-view block definition.</summary>
    public class MultiViewBlockReference : Entity
    {
        internal MultiViewBlockReference(string dxfName, ObjectId blockDefId)
            : base(dxfName)
        {
            BlockDefId = blockDefId;
        }

        /// <summary>The block definition's id (the plug-in reads it by reflection).</summary>
        public ObjectId BlockDefId { get; }
    }

    /// <summary>A named object of the drawing: a block definition, a property set definition or
    /// a property data format.</summary>
    public class DictionaryRecord : DBObject
    {
        internal DictionaryRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ObjectIdAndBlockReferencePath
    {
        public ObjectIdAndBlockReferencePath(ObjectId id)
        {
            BlockReferencePath = new ObjectIdCollection();
            BlockReferencePath.Add(id);
        }

        public ObjectIdCollection BlockReferencePath { get; }
    }

    public class ObjectIdAndBlockReferencePathCollection
    {
        private readonly List<ObjectIdAndBlockReferencePath> items = new List<ObjectIdAndBlockReferencePath>();

        public int Add(ObjectIdAndBlockReferencePath path)
        {
            items.Add(path);
            return items.Count - 1;
        }

        public ObjectIdAndBlockReferencePath this[int index] => items[index];
    }
}

namespace Autodesk.Aec.PropertyData
{
    public enum DataType
    {
        Text,
        List,
        Integer,
        Real,
        TrueFalse,
        AlphaIncrement,
        AutoIncrement,
        Graphic,
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    /// <summary>The drawing's property set definitions.</summary>
    public class DictionaryPropertySetDefinitions
    {
        private readonly Database db;

        public DictionaryPropertySetDefinitions(Database database)
        {
            db = database;
        }

        public ObjectIdCollection Records
        {
            get
            {
                var ids = new ObjectIdCollection();
                foreach (ObjectId id in db.SetDefinitions.Values)
                    ids.Add(id);
                return ids;
            }
        }

        public ObjectId GetAt(string name)
        {
            if (!db.SetDefinitions.TryGetValue(name, out ObjectId id))
                throw new KeyNotFoundException("No property set definition \"" + name + "\".");
            return id;
        }
    }

    public class PropertyDefinition
    {
        internal PropertyDefinition(string name, int id, Autodesk.Aec.PropertyData.DataType dataType, bool automatic, ObjectId formatId)
        {
            Name = name;
            Id = id;
            DataType = dataType;
            Automatic = automatic;
            FormatId = formatId;
        }

        public string Name { get; }
        public int Id { get; }
        public Autodesk.Aec.PropertyData.DataType DataType { get; }
        public bool Automatic { get; }
        /// <summary>The property data format; null when the property has none.</summary>
        public ObjectId FormatId { get; }
    }

    public class PropertySetDefinition : DictionaryRecord
    {
        internal PropertySetDefinition(string name)
            : base(name)
        {
        }

        /// <summary>The properties, with ids 1, 2, ... in their order.</summary>
        public List<PropertyDefinition> Definitions { get; } = new List<PropertyDefinition>();

        /// <summary>The value of the property for the object (see PropertyDataServices.Evaluate).</summary>
        public object GetValue(int propertyId, ObjectId objectId, ObjectIdCollection ids)
        {
            if (objectId.IsNull || !objectId.Db.TryGet(objectId.HandleValue, out DBObject obj))
                throw new InvalidOperationException("No object " + objectId + " in the drawing.");
            return PropertyDataServices.Evaluate(obj, ObjectId, propertyId);
        }

        internal PropertyDefinition Find(int id) => Definitions.Find(d => d.Id == id);
    }

    /// <summary>A .NET numeric format string (e.g. 0.00) under a name.</summary>
    internal class PropertyDataFormat : DictionaryRecord
    {
        internal readonly string Format;

        internal PropertyDataFormat(string name, string format)
            : base(name)
        {
            Format = format;
        }
    }

    /// <summary>The values of one property set definition's properties on one object.</summary>
    public class PropertySet : DBObject
    {
        internal Dictionary<int, object> Values = new Dictionary<int, object>();
        internal readonly PropertySetDefinition Definition;

        internal PropertySet(PropertySetDefinition definition)
        {
            Definition = definition;
        }

        public ObjectId PropertySetDefinition => Definition.ObjectId;
        public string PropertySetDefinitionName => Definition.Name;

        /// <summary>The property's value; throws when it has none.</summary>
        public object GetAt(int propertyId)
        {
            if (!Values.TryGetValue(propertyId, out object value))
                throw new InvalidOperationException("Property " + propertyId + " of set " + Definition.Name + " has no value.");
            return value;
        }

        public void SetAt(int propertyId, object value)
        {
            if (Definition.Find(propertyId) == null)
                throw new ArgumentException("No property " + propertyId + " in set " + Definition.Name + ".");
            BeforeChange();
            Values[propertyId] = value;
        }

        internal override object SaveState() => (base.SaveState(), new Dictionary<int, object>(Values));

        internal override void RestoreState(object state)
        {
            var (baseState, values) = ((object, Dictionary<int, object>))state;
            base.RestoreState(baseState);
            Values = values;
        }
    }

    public class PropertyValueUnitPair
    {
        internal PropertyValueUnitPair(object value)
        {
            Value = value;
        }

        /// <summary>Always null: the stand-in has no units.</summary>
        public object UnitType => null;
        public object Value { get; }
    }

    public static class PropertyDataServices
    {
        /// <summary>The object's own property sets (none for a reference whose sets are on its
        /// block definition).</summary>
        public static ObjectIdCollection GetPropertySets(DBObject dbObject)
        {
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in dbObject.PropertySetIds)
                ids.Add(id);
            return ids;
        }

        /// <summary>The object's property set of the given definition; throws when it has none.</summary>
        public static ObjectId GetPropertySet(DBObject dbObject, ObjectId propertySetDefinitionId)
        {
            PropertySet set = OwnSet(dbObject, propertySetDefinitionId);
            if (set == null)
                throw new InvalidOperationException("The object has no property set of that definition.");
            return set.ObjectId;
        }

        /// <summary>For "SetName:PropertyName": the set definition's id, and the property's id in
        /// index; a null id when either is missing.</summary>
        public static ObjectId PropertyExists(Database db, string name, ref int index)
        {
            int colon = name.IndexOf(':');
            if (colon < 0 || !db.SetDefinitions.TryGetValue(name.Substring(0, colon), out ObjectId setDefId))
                return default;
            db.TryGet(setDefId.HandleValue, out DBObject obj);
            string propertyName = name.Substring(colon + 1);
            PropertyDefinition definition = ((PropertySetDefinition)obj).Definitions.Find(d => string.Equals(d.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
                return default;
            index = definition.Id;
            return setDefId;
        }

        /// <summary>The property's value for the object (the path is not needed here).</summary>
        public static PropertyValueUnitPair GetPropertyValueUnitExt(DBObject dbObject, ObjectIdCollection blockReferencePath, ObjectId propertySetDefinitionId, int propertyIndex)
        {
            return new PropertyValueUnitPair(Evaluate(dbObject, propertySetDefinitionId, propertyIndex));
        }

        /// <summary>Formats a number with the format's numeric format string (invariant culture);
        /// the value comes back unchanged for a null format id or a value that is no number.</summary>
        public static object FormatValue(ObjectId formatId, object unitType, object value, Autodesk.AutoCAD.Runtime.ErrorStatus status)
        {
            if (formatId.IsNull || !formatId.Db.TryGet(formatId.HandleValue, out DBObject obj) || !(obj is PropertyDataFormat format))
                return value;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (value is double || value is float || value is int || value is long || value is short || value is decimal)
                return Convert.ToDouble(value, invariant).ToString(format.Format, invariant);
            if (value is string text && double.TryParse(text, NumberStyles.Float, invariant, out double number))
                return number.ToString(format.Format, invariant);
            return value;
        }

        /// <summary>A property's value for an object: from the object's own set of that definition,
        /// else the automatic values the object holds, else its block definition's set.</summary>
        internal static object Evaluate(DBObject obj, ObjectId setDefId, int propertyId)
        {
            PropertySet set = OwnSet(obj, setDefId);
            if (set != null && set.Values.TryGetValue(propertyId, out object value))
                return value;
            if (obj is Entity entity && entity.AutoValues.TryGetValue((setDefId, propertyId), out value))
                return value;
            if (obj is MultiViewBlockReference reference && !reference.BlockDefId.IsNull
                && reference.Database.TryGet(reference.BlockDefId.HandleValue, out DBObject blockDef))
                return Evaluate(blockDef, setDefId, propertyId);
            throw new InvalidOperationException("No value of property " + propertyId + " for object " + obj.Handle + ".");
        }

        private static PropertySet OwnSet(DBObject obj, ObjectId setDefId)
        {
            foreach (ObjectId id in obj.PropertySetIds)
                if (obj.Database.TryGet(id.HandleValue, out DBObject set) && ((PropertySet)set).PropertySetDefinition.Equals(setDefId))
                    return (PropertySet)set;
            return null;
        }
    }
}
