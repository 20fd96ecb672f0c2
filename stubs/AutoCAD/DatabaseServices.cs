// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): a drawing held in memory,
// its objects found by handle. AddDBObject and AttributeCollection.AppendAttribute let a host build
// one; a transaction that is not committed undoes what was changed through objects opened ForWrite.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    public enum DxfCode
    {
        Start = 0,
        HasSubentities = 66
    }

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

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal IEnumerable<DBObject> Objects => _objects.Values;

        public ObjectId AddDBObject(DBObject obj)
        {
            obj.Database = this;
            // Handles count up from 1 in order of adding in this stub, whereas AutoCAD takes them
            // from the drawing's handle seed.
            obj.Handle = new Handle(_objects.Count + 1);
            _objects.Add(obj.Handle.Value, obj);
            return obj.ObjectId;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            DBObject obj;
            if (!_objects.TryGetValue(objHandle.Value, out obj)) throw new ArgumentException("eUnknownHandle " + objHandle);
            return obj.ObjectId;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        private readonly List<KeyValuePair<DBObject, object>> _undo = new List<KeyValuePair<DBObject, object>>();
        private bool _committed;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            // Only ForWrite keeps an undo copy, and the mode is not enforced: an object opened
            // ForRead can still be changed here, unlike AutoCAD, which throws eNotOpenForWrite.
            if (mode == OpenMode.ForWrite) _undo.Add(new KeyValuePair<DBObject, object>(id.Target, id.Target.Copy()));
            return id.Target;
        }

        public void Commit()
        {
            _committed = true;
        }

        public void Dispose()
        {
            if (_committed) return;
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                for (var type = _undo[i].Key.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(_undo[i].Key, field.GetValue(_undo[i].Value));
                }
            }
            _undo.Clear();
        }
    }

    public abstract class DBObject
    {
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => new ObjectId(this);

        internal object Copy()
        {
            return MemberwiseClone();
        }

        // Whether this object passes one condition of a selection filter.
        internal virtual bool Matches(TypedValue condition)
        {
            return false;
        }
    }

    public class BlockTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class AttributeReference : DBObject
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
    }

    public class AttributeCollection : List<ObjectId>
    {
        private readonly BlockReference _owner;

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = _owner.Database.AddDBObject(attribute);
            Add(id);
            return id;
        }
    }

    public class BlockReference : DBObject
    {
        private ObjectId? _dynamicBlockTableRecord;

        public BlockReference(ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public ObjectId BlockTableRecord { get; }

        // The defining block of a dynamic block, whose references point to anonymous records.
        public ObjectId DynamicBlockTableRecord
        {
            get { return _dynamicBlockTableRecord ?? BlockTableRecord; }
            set { _dynamicBlockTableRecord = value; }
        }

        public bool IsDynamicBlock => !DynamicBlockTableRecord.Equals(BlockTableRecord);

        public AttributeCollection AttributeCollection { get; }

        internal override bool Matches(TypedValue condition)
        {
            switch (condition.TypeCode)
            {
                case (short)DxfCode.Start: return "INSERT".Equals(condition.Value as string, StringComparison.OrdinalIgnoreCase);
                case (short)DxfCode.HasSubentities: return Convert.ToInt32(condition.Value) == (AttributeCollection.Count > 0 ? 1 : 0);
                default: return false;
            }
        }
    }
}
