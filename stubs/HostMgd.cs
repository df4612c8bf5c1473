// Заглушка (stand-in) .NET API nanoCAD (пространства имен HostMgd.*): САПР-хост, который здесь не воссоздается.
// Документ держит чертеж в памяти; Editor спрашивает через консоль: объекты указываются их номером (Handle).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.ApplicationServices
{
    using HostMgd.EditorInput;

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace HostMgd.EditorInput
{
    using HostMgd.ApplicationServices;

    /// <summary>
    /// This stub has only three members. The host's PromptStatus also has others, such as Cancel,
    /// which this stub never returns.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId) { Status = status; ObjectId = objectId; }
        public PromptStatus Status { get; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptEntityOptions
    {
        private readonly List<Tuple<Type, bool>> allowedClasses = new List<Tuple<Type, bool>>();

        public PromptEntityOptions(string message) { Message = message; }
        public string Message { get; }
        /// <summary>
        /// This flag is stored but never read in this stub, so it has no effect on GetEntity.
        /// </summary>
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        public void AddAllowedClass(Type type, bool exactMatch) { allowedClasses.Add(Tuple.Create(type, exactMatch)); }

        internal string RejectMessage { get; private set; } = "";
        internal bool Allows(Entity entity) => allowedClasses.Count == 0 ||
            allowedClasses.Any(c => c.Item2 ? entity.GetType() == c.Item1 : c.Item1.IsInstanceOfType(entity));
    }

    // Фильтр выбора: условия подряд объединяются по И; "<AND", "<OR", "<NOT" открывают группу до "AND>", "OR>", "NOT>".
    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }

        internal bool Matches(Entity entity)
        {
            int index = 0;
            return Evaluate(entity, ref index, "AND");
        }

        private bool Evaluate(Entity entity, ref int index, string group)
        {
            List<bool> results = new List<bool>();
            while (index < values.Length)
            {
                TypedValue value = values[index++];
                if (value.TypeCode != (int)DxfCode.Operator)
                {
                    results.Add(Test(entity, value));
                    continue;
                }
                string op = ((string)value.Value).ToUpperInvariant();
                if (op.EndsWith(">")) break;
                results.Add(Evaluate(entity, ref index, op.Substring(1)));
            }
            return group == "OR" ? results.Any(r => r) : group == "NOT" ? !results.All(r => r) : results.All(r => r);
        }

        private static bool Test(Entity entity, TypedValue value)
        {
            switch ((DxfCode)value.TypeCode)
            {
                // The type name is compared whole and case-insensitively. Wildcard patterns and
                // comma-separated lists, which host filters accept, match nothing here.
                case DxfCode.Start: return string.Equals(entity.DxfName, (string)value.Value, StringComparison.OrdinalIgnoreCase);
                case DxfCode.LayerName: return string.Equals(entity.Layer, (string)value.Value, StringComparison.OrdinalIgnoreCase);
                case DxfCode.Color: return entity.Color.ColorIndex == Convert.ToInt32(value.Value);
                // Any other group code never matches in this stub, whereas host filters test many
                // more codes.
                default: return false;
            }
        }
    }

    public class Editor
    {
        private readonly Document document;
        internal Editor(Document document) { this.document = document; }

        private IEnumerable<Entity> Entities => document.Database.ModelSpace.Entities;

        public void WriteMessage(string message) { Console.Write(message); }

        // Печатает подсказку и читает строку ответа; конец ввода - пустой ответ.
        private static string Ask(string prompt)
        {
            Console.Write(prompt + " ");
            return (Console.In.ReadLine() ?? "").Trim();
        }

        /// <summary>
        /// The status is always OK in this stub, even at end of input. In the host, Esc gives a
        /// Cancel status instead.
        /// </summary>
        public PromptResult GetString(string prompt) => new PromptResult(PromptStatus.OK, Ask(prompt));

        public PromptEntityResult GetEntity(string prompt) => GetEntity(new PromptEntityOptions(prompt));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message);
                if (answer == "") return new PromptEntityResult(PromptStatus.None, ObjectId.Null);
                // Handles are matched as the stub's decimal numbers, whereas the host writes
                // handles in hexadecimal.
                Entity entity = Entities.FirstOrDefault(e => e.Handle.ToString() == answer);
                if (entity == null) Console.Write("\nОбъект не найден.");
                else if (!options.Allows(entity)) Console.Write("\n" + options.RejectMessage);
                else return new PromptEntityResult(PromptStatus.OK, entity.ObjectId);
            }
        }

        public PromptSelectionResult SelectAll(SelectionFilter filter) => Select(filter.Matches);

        // Выбор секущим многоугольником: полилинии и мультилинии - по сегментам, прочее - по габаритам.
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) =>
            Select(e => filter.Matches(e) && (e is Polyline || e is Mline
                ? Segments(e.Outline()).Any(s => Overlap(s, polygon))
                : Overlap(Corners(e.Bounds.Value), polygon)));

        private PromptSelectionResult Select(Func<Entity, bool> condition)
        {
            ObjectId[] ids = Entities.Where(condition).Select(e => e.ObjectId).ToArray();
            return ids.Length > 0 ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids))
                : new PromptSelectionResult(PromptStatus.Error, null);
        }

        private static IEnumerable<Point3d[]> Segments(Point3d[] vertices) =>
            vertices.Length < 2 ? new[] { vertices } : Enumerable.Range(0, vertices.Length - 1).Select(i => new[] { vertices[i], vertices[i + 1] });

        private static Point3d[] Corners(Extents3d e) => new[] { e.MinPoint, new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0),
            e.MaxPoint, new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0) };

        // Пересекаются ли (или вложены) выпуклые фигуры на плане: ищется разделяющая ось среди нормалей их сторон.
        // Многоугольники выбора здесь - рамки отметок, они выпуклые.
        private static bool Overlap(IList<Point3d> a, IList<Point3d> b)
        {
            foreach (IList<Point3d> shape in new[] { a, b })
                for (int i = 0; i < shape.Count; i++)
                {
                    Point3d p = shape[i], q = shape[(i + 1) % shape.Count];
                    double nx = p.Y - q.Y, ny = q.X - p.X;
                    if (nx == 0 && ny == 0) continue;
                    Func<Point3d, double> project = t => t.X * nx + t.Y * ny;
                    if (a.Max(project) < b.Min(project) || b.Max(project) < a.Min(project)) return false;
                }
            return true;
        }
    }
}
