// Stand-in for the host's Teigha.DatabaseServices API (the drawing program can't be had here):
// an in-memory drawing with only the objects and members that the plug-in calls.
// The drawing stays in model space; polylines have straight segments only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    /// <summary>
    /// Keeps a drawing in memory. Database hands out ids with handles counting up from one and maps
    /// each handle to its object. Symbol tables, block records, dictionaries and attribute
    /// collections add new objects through their owner's database, so an owner must already be in a
    /// drawing. A new Database holds the block, layer and text-style tables, a table-style
    /// dictionary, model and paper space, layer "0" and text style "Standard", with model space as
    /// the current space. A Transaction here only looks objects up by id. Polyline measures
    /// straight segments only, and Table keeps cell texts, column widths and row heights.
    /// </summary>
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    public enum DxfCode
    {
        Operator = -4,
        Start = 0,
        BlockName = 2,
        LayerName = 8
    }

    [Flags]
    public enum RowType
    {
        DataRow = 1,
        TitleRow = 2,
        HeaderRow = 4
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
            return Value.ToString("X", CultureInfo.InvariantCulture);
        }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = new Handle(handle);
        }

        public static ObjectId Null => new ObjectId();

        public Database Database { get; }
        public Handle Handle { get; }
        public bool IsNull => Database == null;
        public bool IsErased => !IsNull && Database.GetObject(this).IsErased;

        public bool Equals(ObjectId other)
        {
            return Database == other.Database && Handle.Value == other.Handle.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Handle.Value.GetHashCode();
        }

        public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);
        public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);

        public override string ToString()
        {
            return Handle.ToString();
        }
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public Database Database => ObjectId.Database;

        /// <summary>
        /// Does nothing here. In the library this call moves an object opened for read to write,
        /// but this stub never tracks the open mode.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        public void Erase()
        {
            IsErased = true;
        }

        /// <summary>
        /// The stand-in's objects live in managed memory alone, so there is no native object to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A non-resident object can't own others: it must be added to the drawing first.
        /// </summary>
        internal Database ResidentDatabase()
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNoDatabase: the object is not in a drawing yet");
            return Database;
        }
    }

    /// <summary>
    /// The working drawing, which SetDatabaseDefaults uses for objects not yet in a drawing.
    /// </summary>
    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> m_Objects = new Dictionary<long, DBObject>();
        private long m_NextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager();
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
            TableStyleDictionaryId = Add(new DBDictionary(), ObjectId.Null);

            var blockTable = (BlockTable)GetObject(BlockTableId);
            CurrentSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            Clayer = ((LayerTable)GetObject(LayerTableId)).Add(new LayerTableRecord { Name = "0" });
            ((TextStyleTable)GetObject(TextStyleTableId)).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId Clayer { get; set; }

        /// <summary>
        /// TILEMODE: the stand-in drawing stays in model space.
        /// </summary>
        public bool TileMode => true;

        internal ObjectId Add(DBObject obj, ObjectId ownerId)
        {
            if (!obj.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb: the object is in a drawing already");
            var id = new ObjectId(this, m_NextHandle++);
            m_Objects.Add(id.Handle.Value, obj);
            obj.ObjectId = id;
            obj.OwnerId = ownerId;
            return id;
        }

        internal DBObject GetObject(ObjectId id)
        {
            if (id.Database != this || !m_Objects.TryGetValue(id.Handle.Value, out DBObject obj))
                throw new ArgumentException("eInvalidObjectId: no such object in this drawing");
            return obj;
        }

        /// <summary>
        /// The object with this handle, or ObjectId.Null where there is none.
        /// </summary>
        internal ObjectId GetObjectId(long handle)
        {
            return m_Objects.ContainsKey(handle) ? new ObjectId(this, handle) : ObjectId.Null;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    /// <summary>
    /// Opens objects by id and takes new ones. The stand-in keeps no undo, so Commit and Abort
    /// both leave the drawing as it is.
    /// </summary>
    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored, so an object opened ForRead can still be changed here. The library
        /// throws eNotOpenForWrite when such an object is modified. Erased objects are returned as
        /// well.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            return id.Database.GetObject(id);
        }

        /// <summary>
        /// Only checks that the object is already in a drawing. The library also takes the object
        /// into the transaction, which closes it on Commit or drops the addition on Abort.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) obj.ResidentDatabase();
        }

        public void Commit()
        {
        }

        public void Abort()
        {
        }

        /// <summary>
        /// The library aborts a transaction that is disposed without Commit and undoes its changes.
        /// Here nothing is undone.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> m_Records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string key)
        {
            return m_Records.ContainsKey(key);
        }

        public ObjectId this[string key]
        {
            get
            {
                if (!m_Records.TryGetValue(key, out ObjectId id)) throw new KeyNotFoundException("eKeyNotFound: " + key);
                return id;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            ObjectId id = ResidentDatabase().Add(value, ObjectId);
            m_Records.Add(value.Name, id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => m_Records.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class TextStyleTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// A block definition, or a space (model or paper) that holds the drawing's entities.
    /// Enumerating gives the ids of its entities that are not erased.
    /// </summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> m_Entities = new List<ObjectId>();

        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = ResidentDatabase().Add(entity, ObjectId);
            m_Entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => m_Entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> m_Entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key)
        {
            return m_Entries.ContainsKey(key);
        }

        public ObjectId GetAt(string key)
        {
            if (!m_Entries.TryGetValue(key, out ObjectId id)) throw new KeyNotFoundException("eKeyNotFound: " + key);
            return id;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            ObjectId id = ResidentDatabase().Add(newValue, ObjectId);
            m_Entries[searchKey] = id;
            return id;
        }
    }

    public class TableStyle : DBObject
    {
        private readonly Dictionary<RowType, double> m_TextHeights = new Dictionary<RowType, double>();
        private readonly Dictionary<RowType, ObjectId> m_TextStyles = new Dictionary<RowType, ObjectId>();

        public string Name { get; set; }

        public void SetTextHeight(double height, int rowTypes)
        {
            foreach (RowType type in new[] { RowType.DataRow, RowType.TitleRow, RowType.HeaderRow })
                if ((rowTypes & (int)type) != 0) m_TextHeights[type] = height;
        }

        public void SetTextStyle(ObjectId id, int rowTypes)
        {
            foreach (RowType type in new[] { RowType.DataRow, RowType.TitleRow, RowType.HeaderRow })
                if ((rowTypes & (int)type) != 0) m_TextStyles[type] = id;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";
        public int ColorIndex { get; set; } = 256;

        /// <summary>
        /// The name of the entity type in a selection filter (DxfCode.Start).
        /// </summary>
        internal abstract string DxfName { get; }

        /// <summary>
        /// Takes the current layer of the working drawing.
        /// </summary>
        public void SetDatabaseDefaults()
        {
            // Only the layer is set here. The library also takes color, linetype, linetype scale,
            // lineweight and other properties from the drawing, so Linetype and ColorIndex keep
            // their initial values in this stub.
            Database db = HostApplicationServices.WorkingDatabase;
            Layer = ((LayerTableRecord)db.GetObject(db.Clayer)).Name;
        }

        /// <summary>
        /// Throws for every entity that does not override it, and only Table does here. The library
        /// transforms any entity.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform)
        {
            throw new NotSupportedException("the stand-in does not transform a " + DxfName);
        }
    }

    public class Circle : Entity
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override string DxfName => "CIRCLE";
    }

    public abstract class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        internal override string DxfName => "ATTDEF";
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        internal override string DxfName => "ATTRIB";

        /// <summary>
        /// Takes tag, text, visibility and style from the definition, placed by the block
        /// reference's transform.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blockTransform)
        {
            Tag = attDef.Tag;
            TextString = attDef.TextString;
            Invisible = attDef.Invisible;
            TextStyleId = attDef.TextStyleId;
            Layer = attDef.Layer;
            Position = attDef.Position.TransformBy(blockTransform);
            Height = attDef.Height * blockTransform.ScaleX;
        }
    }

    /// <summary>
    /// The attribute references of a block reference, by id.
    /// </summary>
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference m_Owner;
        private readonly List<ObjectId> m_Ids = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner)
        {
            m_Owner = owner;
        }

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            ObjectId id = m_Owner.ResidentDatabase().Add(attributeReference, m_Owner.ObjectId);
            m_Ids.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => m_Ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            ScaleFactors = new Scale3d(1);
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; }
        public ObjectId BlockTableRecord { get; }
        public AttributeCollection AttributeCollection { get; }
        internal override string DxfName => "INSERT";

        /// <summary>
        /// The name of the block definition.
        /// </summary>
        public string Name => ((BlockTableRecord)BlockTableRecord.Database.GetObject(BlockTableRecord)).Name;

        /// <summary>
        /// Block coordinates to drawing coordinates: scaled about the block's origin, then moved
        /// to the position.
        /// </summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = ((BlockTableRecord)BlockTableRecord.Database.GetObject(BlockTableRecord)).Origin;
                Scale3d s = ScaleFactors;
                return Matrix3d.ScaleThenMove(s, new Point3d(Position.X - origin.X * s.X, Position.Y - origin.Y * s.Y, Position.Z - origin.Z * s.Z));
            }
        }
    }

    /// <summary>
    /// An open light-weight polyline of straight segments at elevation 0, with two vertices or
    /// more. Parameter i is vertex i; between two vertices it grows linearly.
    /// </summary>
    public class Polyline : Entity
    {
        private readonly List<Point2d> m_Vertices = new List<Point2d>();

        public int NumberOfVertices => m_Vertices.Count;
        internal override string DxfName => "LWPOLYLINE";

        private int SegmentCount => Math.Max(m_Vertices.Count - 1, 0);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (bulge != 0) throw new NotSupportedException("the stand-in polyline has straight segments only");
            m_Vertices.Insert(index, pt);
        }

        public Point3d GetPoint3dAt(int value)
        {
            return new Point3d(m_Vertices[value].X, m_Vertices[value].Y, 0);
        }

        private double SegmentLength(int segment)
        {
            return GetPoint3dAt(segment).DistanceTo(GetPoint3dAt(segment + 1));
        }

        public double Length => Enumerable.Range(0, SegmentCount).Sum(SegmentLength);

        public double GetDistanceAtParameter(double value)
        {
            if (value < 0 || value > SegmentCount) throw new ArgumentException("eInvalidInput: parameter off the polyline");
            int segment = Math.Min((int)value, SegmentCount - 1);
            return Enumerable.Range(0, segment).Sum(SegmentLength) + (value - segment) * SegmentLength(segment);
        }

        public double GetParameterAtDistance(double dist)
        {
            if (dist < 0 || dist > Length + 1e-9) throw new ArgumentException("eInvalidInput: distance off the polyline");
            for (int i = 0; i < SegmentCount; i++)
            {
                double length = SegmentLength(i);
                if (dist <= length || i == SegmentCount - 1)
                    return length == 0 ? i : i + Math.Min(dist / length, 1);
                dist -= length;
            }
            return 0;
        }

        public Point3d GetPointAtParameter(double value)
        {
            if (value < 0 || value > SegmentCount) throw new ArgumentException("eInvalidInput: parameter off the polyline");
            int segment = Math.Min((int)value, SegmentCount - 1);
            Point3d a = GetPoint3dAt(segment), b = GetPoint3dAt(segment + 1);
            double t = value - segment;
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
        }

        /// <summary>
        /// The parameter of the point of the polyline closest to the given point.
        /// </summary>
        private double ClosestParameter(Point3d point)
        {
            double best = 0, bestDistance = double.MaxValue;
            for (int i = 0; i < SegmentCount; i++)
            {
                Point3d a = GetPoint3dAt(i), b = GetPoint3dAt(i + 1);
                double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared));
                double distance = GetPointAtParameter(i + t).DistanceTo(point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i + t;
                }
            }
            return best;
        }

        /// <summary>
        /// The extend argument is ignored, so the search stays on the polyline's own segments. In
        /// the library, extend set to true lets the result lie on the extended curve.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            return GetPointAtParameter(ClosestParameter(givenPoint));
        }

        public double GetDistAtPoint(Point3d point)
        {
            double param = ClosestParameter(point);
            if (GetPointAtParameter(param).DistanceTo(point) > 1e-6) throw new ArgumentException("eInvalidInput: the point is not on the polyline");
            return GetDistanceAtParameter(param);
        }
    }

    /// <summary>
    /// A table of text cells. It starts with one row and one column.
    /// </summary>
    public class Table : Entity
    {
        private readonly List<List<string>> m_Cells = new List<List<string>> { new List<string> { "" } };
        private readonly List<double> m_Widths = new List<double> { 1 };
        private readonly List<double> m_Heights = new List<double> { 1 };

        public Table()
        {
            Cells = new CellRange(this);
            Rows = new RowsCollection(this);
            Columns = new ColumnsCollection(this);
        }

        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public CellRange Cells { get; }
        public RowsCollection Rows { get; }
        public ColumnsCollection Columns { get; }
        internal override string DxfName => "ACAD_TABLE";

        public void InsertRows(int row, double height, int rows)
        {
            for (int i = 0; i < rows; i++)
            {
                m_Cells.Insert(row, Enumerable.Repeat("", m_Widths.Count).ToList());
                m_Heights.Insert(row, height);
            }
        }

        public void InsertColumns(int col, double width, int columns)
        {
            for (int i = 0; i < columns; i++)
            {
                foreach (List<string> cells in m_Cells) cells.Insert(col, "");
                m_Widths.Insert(col, width);
            }
        }

        /// <summary>
        /// Inserts columns that take their width from the column inheritFrom.
        /// </summary>
        public void InsertColumnsAndInherit(int col, int inheritFrom, int numCols)
        {
            InsertColumns(col, m_Widths[inheritFrom], numCols);
        }

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            for (int i = 0; i < m_Widths.Count; i++) m_Widths[i] *= transform.ScaleX;
            for (int i = 0; i < m_Heights.Count; i++) m_Heights[i] *= transform.ScaleX;
        }

        public class CellRange
        {
            private readonly Table m_Table;
            internal CellRange(Table table) => m_Table = table;
            public Cell this[int row, int column] => new Cell(m_Table, row, column);
        }

        public class Cell
        {
            private readonly Table m_Table;
            private readonly int m_Row, m_Column;

            internal Cell(Table table, int row, int column)
            {
                if (row >= table.m_Heights.Count || column >= table.m_Widths.Count) throw new ArgumentOutOfRangeException(nameof(row), "no such cell");
                m_Table = table;
                m_Row = row;
                m_Column = column;
            }

            public string TextString
            {
                get => m_Table.m_Cells[m_Row][m_Column];
                set => m_Table.m_Cells[m_Row][m_Column] = value;
            }
        }

        public class RowsCollection
        {
            private readonly Table m_Table;
            internal RowsCollection(Table table) => m_Table = table;
            public int Count => m_Table.m_Heights.Count;
        }

        public class ColumnsCollection
        {
            private readonly Table m_Table;
            internal ColumnsCollection(Table table) => m_Table = table;
            public int Count => m_Table.m_Widths.Count;
            public Column this[int index] => new Column(m_Table, index);
        }

        public class Column
        {
            private readonly Table m_Table;
            private readonly int m_Index;

            internal Column(Table table, int index)
            {
                m_Table = table;
                m_Index = index;
            }

            public double Width
            {
                get => m_Table.m_Widths[m_Index];
                set => m_Table.m_Widths[m_Index] = value;
            }
        }
    }

    /// <summary>
    /// A paper space layout. The stand-in drawing stays in model space, so no layout is ever
    /// current; these members are here for the paper-space branch of the plug-in to build.
    /// </summary>
    public class Layout : DBObject
    {
        public ObjectId BlockTableRecordId { get; }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        public string CurrentLayout => "Model";

        public ObjectId GetLayoutId(string name)
        {
            throw new NotSupportedException("the stand-in drawing has no paper space layouts");
        }
    }
}
