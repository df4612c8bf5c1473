// Заглушка (stand-in) .NET API nanoCAD (пространства имен Teigha.*): САПР-хост, который здесь не воссоздается.
// Только типы и члены, которые вызывают код проекта, пример и тесты; чертеж хранится в памяти.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teigha.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    // Индикатор выполнения: простой вывод в консоль.
    public class ProgressMeter
    {
        public void Start(string displayString) { Console.WriteLine(displayString); }
        /// <summary>
        /// The limit is ignored and not stored, so MeterProgress prints one dot per call with no
        /// percentage.
        /// </summary>
        public void SetLimit(int max) { }
        public void MeterProgress() { Console.Write("."); }
        public void Stop() { Console.WriteLine(); }
    }

    public class RXClass
    {
        internal RXClass(string dxfName) { DxfName = dxfName; }
        public string DxfName { get; }
    }
}

namespace Teigha.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode();
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d p) => (p - this).Length;

        // Поворот вокруг оси, параллельной Z и проходящей через center.
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center)
        {
            // Only the sign of axis.Z is used, so every axis is treated as +Z or -Z. The host
            // rotates about the given axis itself.
            if (axis.Z < 0) angle = -angle;
            double x = X - center.X, y = Y - center.Y;
            return new Point3d(center.X + x * Math.Cos(angle) - y * Math.Sin(angle),
                center.Y + x * Math.Sin(angle) + y * Math.Cos(angle), Z);
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// Coordinates are compared exactly, whereas the host's point equality uses the global
        /// tolerance.
        /// </summary>
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);

        // Угол в [0, 2π) от этого вектора к vector против часовой стрелки, если смотреть с конца reference (ось ±Z).
        public double GetAngleTo(Vector3d vector, Vector3d referenceVector)
        {
            double angle = Math.Atan2(vector.Y, vector.X) - Math.Atan2(Y, X);
            if (referenceVector.Z < 0) angle = -angle;
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
    }

    public class Point3dCollection : List<Point3d>
    {
    }
}

namespace Teigha.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public class Color
    {
        public short ColorIndex { get; private set; } = 256; // ПоСлою

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color { ColorIndex = colorIndex };

        public static bool operator ==(Color a, Color b) => a?.ColorIndex == b?.ColorIndex;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => ColorIndex;
    }
}

namespace Teigha.DatabaseServices
{
    using Teigha.Geometry;
    using Teigha.Runtime;

    public enum OpenMode { ForRead, ForWrite }
    public enum AttachmentPoint { TopLeft = 1, BottomLeft = 7 }
    public enum TextHorizontalMode { TextLeft = 0 }
    public enum DxfCode { Operator = -4, Start = 0, LayerName = 8, Color = 62 }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = typeCode; Value = value; }
        public int TypeCode { get; }
        public object Value { get; }
    }

    public struct ObjectId
    {
        internal DBObject Object;
        internal ObjectId(DBObject obj) { Object = obj; }

        public static ObjectId Null => new ObjectId();
        public bool IsNull => Object == null;
        /// <summary>
        /// Here the handle is a plain long. In the host, Handle is a struct whose text form is
        /// hexadecimal.
        /// </summary>
        public long Handle => Object.Handle;
        public RXClass ObjectClass => new RXClass(Object.DxfName);
        public DBObject GetObject(OpenMode mode) => Object;

        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Object, b.Object);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class Database
    {
        private long nextHandle = 1;
        internal readonly BlockTableRecord ModelSpace;
        internal readonly LayerTable Layers;
        private readonly BlockTable blockTable;

        public Database()
        {
            ModelSpace = Register(new BlockTableRecord());
            blockTable = Register(new BlockTable(ModelSpace.ObjectId));
            Layers = Register(new LayerTable());
            Layers.Add(new LayerTableRecord { Name = "0" });
        }

        internal T Register<T>(T obj) where T : DBObject
        {
            obj.Database = this;
            obj.Handle = nextHandle++;
            return obj;
        }

        public ObjectId BlockTableId => blockTable.ObjectId;
        public ObjectId LayerTableId => Layers.ObjectId;
        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    // Объекты меняются на месте: транзакции ничего не откатывают.
    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored, so an object opened ForRead can still be changed. The host throws
        /// when writing to an object opened for read.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode);
        /// <summary>
        /// The body is empty because entities are already in the drawing after AppendEntity, so
        /// this call changes nothing here.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        internal Database Database;
        internal long Handle;
        internal virtual string DxfName => null;
        public ObjectId ObjectId => new ObjectId(this);
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Teigha.Colors.Color Color { get; set; } = new Teigha.Colors.Color();
        public ObjectId LayerId => Database.Layers[Layer];
        public virtual Extents3d? Bounds => Extents(Outline());

        // Контур объекта на плане: по нему считаются габариты и выбор секущим многоугольником.
        internal abstract Point3d[] Outline();

        internal static Extents3d Extents(Point3d[] points) =>
            new Extents3d(new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));

        // Прямоугольник width x height от угла corner, повернутый на rotation вокруг pivot.
        internal static Point3d[] Box(Point3d corner, double width, double height, double rotation, Point3d pivot) =>
            new[] { corner, new Point3d(corner.X + width, corner.Y, corner.Z),
                new Point3d(corner.X + width, corner.Y + height, corner.Z), new Point3d(corner.X, corner.Y + height, corner.Z) }
            .Select(p => p.RotateBy(rotation, Vector3d.ZAxis, pivot)).ToArray();
    }

    public class BlockTable : DBObject
    {
        private readonly ObjectId modelSpaceId;
        internal BlockTable(ObjectId modelSpaceId) { this.modelSpaceId = modelSpaceId; }
        /// <summary>
        /// Unknown names give ObjectId.Null in this stub, whereas the host's block table indexer
        /// throws.
        /// </summary>
        public ObjectId this[string name] => name == BlockTableRecord.ModelSpace ? modelSpaceId : ObjectId.Null;
    }

    public class BlockTableRecord : DBObject, System.Collections.IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Register(entity);
            Entities.Add(entity);
            return entity.ObjectId;
        }
    }

    public class LayerTable : DBObject
    {
        private readonly List<LayerTableRecord> records = new List<LayerTableRecord>();

        public bool Has(string name) => records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string name] => records.First(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).ObjectId;

        public ObjectId Add(LayerTableRecord record)
        {
            Database.Register(record);
            records.Add(record);
            return record.ObjectId;
        }
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsOff { get; set; }
    }

    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public double Height { get; set; } = 2.5;
        public TextHorizontalMode HorizontalMode { get; set; }

        // Символ шириной 0.8 высоты текста.
        internal override Point3d[] Outline() => Box(Position, TextString.Length * 0.8 * Height, Height, Rotation, Position);
    }

    public class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        private AttachmentPoint attachment = AttachmentPoint.TopLeft;
        public string Contents { get; set; } = "";
        /// <summary>
        /// Only paragraph breaks are converted, whereas the host's Text strips all formatting
        /// codes.
        /// </summary>
        public string Text => Contents.Replace("\\P", "\n");
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double ActualWidth => Text.Split('\n').Max(l => l.Length) * 0.8 * TextHeight;
        public double ActualHeight => Text.Split('\n').Length * TextHeight;

        // Левый нижний угол текста без поворота и с поворотом вокруг точки вставки.
        private Point3d UnturnedCorner => attachment == AttachmentPoint.BottomLeft ? Location
            : new Point3d(Location.X, Location.Y - ActualHeight, Location.Z);
        private Point3d Corner => UnturnedCorner.RotateBy(Rotation, Vector3d.ZAxis, Location);

        // Меняет точку привязки, перенося Location так, что текст остается на месте.
        public void SetAttachmentMovingLocation(AttachmentPoint value)
        {
            Point3d corner = Corner;
            attachment = value;
            Location = value == AttachmentPoint.BottomLeft ? corner
                : new Point3d(corner.X, corner.Y + ActualHeight, corner.Z).RotateBy(Rotation, Vector3d.ZAxis, corner);
        }

        internal override Point3d[] Outline() => Box(UnturnedCorner, ActualWidth, ActualHeight, Rotation, Location);
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        internal override string DxfName => "POINT";
        public Point3d Position { get; set; }
        internal override Point3d[] Outline() => new[] { Position };
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, string name) { Position = position; Name = name; }
        internal override string DxfName => "INSERT";
        public string Name { get; }
        public Point3d Position { get; set; }
        internal override Point3d[] Outline() => new[] { Position };
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d GetClosestPointTo(Point3d givenPoint, bool extend);
        public abstract Vector3d GetFirstDerivative(Point3d point);

        // Ближайшая к p точка отрезка a-b на плане.
        internal static Point3d ClosestOnSegment(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            return t <= 0 ? a : t >= 1 ? b : new Point3d(a.X + t * dx, a.Y + t * dy, a.Z);
        }

        internal static Point3d ClosestOnPolyline(Point3d p, Point3d[] vertices) =>
            Enumerable.Range(0, vertices.Length - 1).Select(i => ClosestOnSegment(p, vertices[i], vertices[i + 1]))
                .OrderBy(c => Math.Pow(c.X - p.X, 2) + Math.Pow(c.Y - p.Y, 2)).First();
    }

    // Легкая полилиния: прямые сегменты между вершинами.
    public class Polyline : Curve
    {
        private readonly List<Point2d> vertices = new List<Point2d>();
        internal override string DxfName => "LWPOLYLINE";
        public int NumberOfVertices => vertices.Count;
        public Point2d GetPoint2dAt(int index) => vertices[index];
        /// <summary>
        /// Bulge and widths are dropped, so every segment is straight. The host stores arc segments
        /// and widths.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => vertices.Insert(index, pt);

        internal override Point3d[] Outline() => vertices.Select(v => new Point3d(v.X, v.Y, 0)).ToArray();

        /// <summary>
        /// The extend argument is ignored here. In the host, true lets the point fall on the
        /// curve's extension.
        /// </summary>
        public override Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => ClosestOnPolyline(givenPoint, Outline());

        // Производная по параметру: вектор сегмента, на котором лежит точка; в вершине - сегмента, который из нее выходит.
        public override Vector3d GetFirstDerivative(Point3d point)
        {
            Point3d[] v = Outline();
            Point3d p = new Point3d(point.X, point.Y, 0);
            int i = Array.FindIndex(v, a => a.DistanceTo(p) < 1e-9);
            if (i < 0)
                i = Enumerable.Range(0, v.Length - 1).First(k => ClosestOnSegment(p, v[k], v[k + 1]).DistanceTo(p) < 1e-9);
            i = Math.Min(i, v.Length - 2);
            if (v[i] == v[i + 1])
                throw new InvalidOperationException("eInvalidInput: невозможно вычислить в точке");
            return v[i + 1] - v[i];
        }
    }

    public class Mline : Entity
    {
        private readonly List<Point3d> vertices = new List<Point3d>();
        internal override string DxfName => "MLINE";
        public int NumberOfVertices => vertices.Count;
        public Point3d VertexAt(int index) => vertices[index];
        public bool IsClosed { get; set; }
        public void AppendSegment(Point3d newVertex) => vertices.Add(newVertex);
        /// <summary>
        /// Both extend and excludeCaps are ignored, so the result always lies on the path through
        /// the vertices.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend, bool excludeCaps) => Curve.ClosestOnPolyline(givenPoint, Outline());
        // У замкнутой мультилинии есть и замыкающий сегмент - от последней вершины к первой.
        internal override Point3d[] Outline() => (IsClosed ? vertices.Append(vertices[0]) : vertices).ToArray();
    }
}
