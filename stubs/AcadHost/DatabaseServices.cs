// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// Autodesk.AutoCAD.DatabaseServices: an in-memory drawing (objects by handle), transactions that
// undo their changes on Abort, dictionaries and Xrecords. DrawingFile.cs reads and writes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }

    public enum DxfCode
    {
        Start = 0,
    }

    /// <summary>An object's handle. ToString gives upper-case hexadecimal, e.g. "1A3".</summary>
    public struct Handle
    {
        internal readonly long Value;

        public Handle(long value)
        {
            Value = value;
        }

        public override string ToString() => Value.ToString("X");
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>Names an object by its database and handle, so it stays valid across
    /// transactions.</summary>
    public struct ObjectId
    {
        internal readonly Database Db;
        internal readonly long HandleValue;

        internal ObjectId(Database db, long handle)
        {
            Db = db;
            HandleValue = handle;
        }

        public bool IsNull => Db == null || HandleValue == 0;

        /// <summary>Opens the object through the top transaction.</summary>
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);

        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (IsNull)
                throw new InvalidOperationException("Null object id.");
            return Db.TransactionManager.GetObject(this, mode, openErased, false);
        }

        public override bool Equals(object obj) => obj is ObjectId o && o.Db == Db && o.HandleValue == HandleValue;
        public override int GetHashCode() => HandleValue.GetHashCode();
        public override string ToString() => "(" + HandleValue.ToString("X") + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> items = new List<ObjectId>();

        public int Add(ObjectId id)
        {
            items.Add(id);
            return items.Count - 1;
        }

        public int Count => items.Count;
        public ObjectId this[int index] => items[index];
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A group code and its value.</summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IDisposable
    {
        private readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = (TypedValue[])(values ?? new TypedValue[0]).Clone();
        }

        public TypedValue[] AsArray() => (TypedValue[])values.Clone();

        public void Dispose()
        {
        }
    }

    /// <summary>Base of every object of a drawing. Subclasses that can change save and restore
    /// their state, which is how a transaction undoes its changes.</summary>
    public class DBObject : IDisposable
    {
        internal Database Db;
        internal long HandleValue;
        internal bool Erased;
        private ObjectId extensionDictionary;
        /// <summary>The property sets attached to this object (AutoCAD Architecture).</summary>
        internal readonly List<ObjectId> PropertySetIds = new List<ObjectId>();

        public Handle Handle => new Handle(HandleValue);
        public ObjectId ObjectId => Db == null ? default : new ObjectId(Db, HandleValue);
        public Database Database => Db;
        public ObjectId ExtensionDictionary => extensionDictionary;

        public void CreateExtensionDictionary()
        {
            if (!extensionDictionary.IsNull)
                return;
            BeforeChange();
            var dictionary = new DBDictionary();
            Db.Add(dictionary, 0, true);
            extensionDictionary = dictionary.ObjectId;
        }

        public void UpgradeOpen() => BeforeChange();

        public void Dispose()
        {
        }

        /// <summary>Lets the top transaction record this object's state before a change.</summary>
        internal void BeforeChange() => Db?.TransactionManager.Top?.Record(this);

        internal virtual object SaveState() => (extensionDictionary, Erased);

        internal virtual void RestoreState(object state)
        {
            (extensionDictionary, Erased) = ((ObjectId, bool))state;
        }
    }

    public class BlockTable : DBObject
    {
        internal BlockTable()
        {
        }
    }

    /// <summary>Named entries (case-insensitive keys) pointing at other objects.</summary>
    public class DBDictionary : DBObject
    {
        internal Dictionary<string, ObjectId> Entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        internal DBDictionary()
        {
        }

        public ObjectId GetAt(string entryName)
        {
            if (!Entries.TryGetValue(entryName, out ObjectId id))
                throw new KeyNotFoundException("No dictionary entry \"" + entryName + "\".");
            return id;
        }

        /// <summary>Adds the object to the drawing under the key; an earlier object under the same
        /// key is erased.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            BeforeChange();
            if (Entries.TryGetValue(searchKey, out ObjectId old) && Db.TryGet(old.HandleValue, out DBObject oldObject) && oldObject != newValue)
            {
                oldObject.BeforeChange();
                oldObject.Erased = true;
            }
            if (newValue.Db == null)
                Db.Add(newValue, 0, true);
            Entries[searchKey] = newValue.ObjectId;
            return newValue.ObjectId;
        }

        internal override object SaveState() => (base.SaveState(), new Dictionary<string, ObjectId>(Entries, StringComparer.OrdinalIgnoreCase));

        internal override void RestoreState(object state)
        {
            var (baseState, entries) = ((object, Dictionary<string, ObjectId>))state;
            base.RestoreState(baseState);
            Entries = entries;
        }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];

        /// <summary>Gets a copy of the data; setting copies it in.</summary>
        public ResultBuffer Data
        {
            get => new ResultBuffer(data);
            set
            {
                BeforeChange();
                data = value == null ? new TypedValue[0] : value.AsArray();
            }
        }

        internal override object SaveState() => (base.SaveState(), data);

        internal override void RestoreState(object state)
        {
            var (baseState, saved) = ((object, TypedValue[]))state;
            base.RestoreState(baseState);
            data = saved;
        }
    }

    /// <summary>A drawing: its objects by handle, its transaction manager, and the file it came
    /// from. Created by DocumentCollection.Open.</summary>
    public class Database
    {
        internal readonly SortedDictionary<long, DBObject> Objects = new SortedDictionary<long, DBObject>();
        internal long NextHandle = 1;
        internal bool ReadOnly;
        /// <summary>The file the drawing was read from; null for a drawing never saved.</summary>
        internal string FilePath;
        /// <summary>Property set definitions and data formats, by name (case-insensitive).</summary>
        internal readonly Dictionary<string, ObjectId> SetDefinitions = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, ObjectId> Formats = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private readonly TransactionManager transactionManager;
        private ObjectId blockTableId;

        internal Database()
        {
            transactionManager = new TransactionManager(this);
        }

        public ObjectId BlockTableId => blockTableId;
        public TransactionManager TransactionManager => transactionManager;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (!Objects.ContainsKey(objHandle.Value))
                throw new ArgumentException("Unknown handle " + objHandle + ".");
            return new ObjectId(this, objHandle.Value);
        }

        /// <summary>Creates the block table; called once the objects with fixed handles are in.</summary>
        internal void CreateBlockTable() => blockTableId = Add(new BlockTable(), 0, false);

        /// <summary>Adds an object under the given handle, or a new one for 0. When created by the
        /// plug-in, the top transaction removes it again on Abort.</summary>
        internal ObjectId Add(DBObject obj, long handle, bool created)
        {
            if (handle == 0)
                handle = NextHandle;
            if (Objects.ContainsKey(handle))
                throw new InvalidDataException("Handle " + handle.ToString("X") + " is used twice.");
            NextHandle = Math.Max(NextHandle, handle + 1);
            obj.Db = this;
            obj.HandleValue = handle;
            Objects.Add(handle, obj);
            if (created)
                transactionManager.Top?.RecordCreated(obj);
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj) => Objects.Remove(obj.HandleValue);

        internal bool TryGet(long handle, out DBObject obj) => Objects.TryGetValue(handle, out obj);
    }

    public class TransactionManager
    {
        private readonly Database db;
        private readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager(Database db)
        {
            this.db = db;
        }

        internal Transaction Top => open.Count == 0 ? null : open[open.Count - 1];

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            open.Add(transaction);
            return transaction;
        }

        /// <summary>Opens an object through the top transaction.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Top == null)
                throw new InvalidOperationException("No transaction is open.");
            return Top.GetObject(id, mode, openErased);
        }

        /// <summary>Ends a transaction: on commit its undo records go to the transaction below it
        /// (if any), on abort they are played back.</summary>
        internal void End(Transaction transaction, bool commit)
        {
            int index = open.IndexOf(transaction);
            if (index < 0)
                return;
            open.RemoveAt(index);
            if (!commit)
                transaction.Undo();
            else if (index > 0)
                open[index - 1].TakeOver(transaction);
        }
    }

    /// <summary>Records each object's state the first time it changes (or is opened for write)
    /// within the transaction, and the objects it created; Abort, or Dispose without Commit,
    /// restores them.</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Dictionary<DBObject, object> saved = new Dictionary<DBObject, object>();
        private readonly List<DBObject> created = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull || !id.Db.TryGet(id.HandleValue, out DBObject obj))
                throw new InvalidOperationException("No object " + id + " in the drawing.");
            if (obj.Erased && !openErased)
                throw new InvalidOperationException("Object " + id + " was erased.");
            if (mode == OpenMode.ForWrite)
                Record(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Db != null)
                RecordCreated(obj);
        }

        public void Commit()
        {
            if (ended)
                return;
            ended = true;
            manager.End(this, true);
        }

        public void Abort()
        {
            if (ended)
                return;
            ended = true;
            manager.End(this, false);
        }

        public void Dispose() => Abort();

        internal void Record(DBObject obj)
        {
            if (!ended && !saved.ContainsKey(obj))
                saved.Add(obj, obj.SaveState());
        }

        internal void RecordCreated(DBObject obj)
        {
            if (!ended && !created.Contains(obj))
                created.Add(obj);
        }

        internal void Undo()
        {
            foreach (var entry in saved)
                entry.Key.RestoreState(entry.Value);
            foreach (DBObject obj in created)
                obj.Db.Remove(obj);
        }

        /// <summary>Takes the records of a committed inner transaction; a state this one already
        /// recorded is the older one and stays.</summary>
        internal void TakeOver(Transaction inner)
        {
            foreach (var entry in inner.saved)
                if (!saved.ContainsKey(entry.Key))
                    saved.Add(entry.Key, entry.Value);
            foreach (DBObject obj in inner.created)
                RecordCreated(obj);
        }
    }

    /// <summary>The host's services; Current points at this machine's settings.</summary>
    public class HostApplicationServices
    {
        private static readonly HostApplicationServices current = new HostApplicationServices();

        internal HostApplicationServices()
        {
        }

        public static HostApplicationServices Current => current;

        /// <summary>ACAD_ROAMABLE_ROOT, or ~/.acadstub/; always ends with a separator and is
        /// created when missing.</summary>
        public string RoamableRootFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("ACAD_ROAMABLE_ROOT");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".acadstub");
                if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    folder += Path.DirectorySeparatorChar;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
