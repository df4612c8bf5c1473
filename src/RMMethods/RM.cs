using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using HostMgd.EditorInput;

namespace RMMethods
{
    public class RM
    {
        /// <summary>
        /// фильтр сообщений: по Esc отмечает аварийный выход из цикла
        /// </summary>
        public class MyMessageFilter : IMessageFilter
        {
            public bool bCanceled = false;

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_KEYDOWN = 0x0100;
                // Masking with KeyCode strips Shift/Ctrl/Alt, so Esc with modifiers also cancels.
                if (m.Msg == WM_KEYDOWN && ((Keys)(int)m.WParam & Keys.KeyCode) == Keys.Escape)
                {
                    bCanceled = true;
                }
                // Returning false lets every message, Esc included, go on to the window.
                return false;
            }
        }

        /// <summary>
        /// возвращает id слоя name, если слоя нет - добавляет layer под этим именем
        /// </summary>
        public static ObjectId LayerAddId(LayerTableRecord layer, string name, Transaction tr, LayerTable layerTab)
        {
            // The passed layer is renamed and added only when the name is missing. Otherwise it is
            // left untouched and the existing layer's id is returned. When adding, layerTab must
            // be open for write.
            if (!layerTab.Has(name))
            {
                layer.Name = name;
                layerTab.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            return layerTab[name];
        }

        /// <summary>
        /// заполняет список имен блоков, которые отметка может перекрыть, из файла blocksToHideNames.txt рядом со сборкой
        /// </summary>
        public static void BlocksToHideNamesListCreate(ref List<string> names)
        {
            names.Clear();
            // CodeBase is a URI, so LocalPath turns it into a file path next to the assembly.
            string fileName = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "blocksToHideNames.txt");
            if (File.Exists(fileName))
            {
                // A missing file leaves the list empty. Lines are trimmed and blank ones skipped.
                names.AddRange(File.ReadAllLines(fileName).Select(s => s.Trim()).Where(s => s != ""));
            }
        }

        /// <summary>
        /// рамка отметки в нынешнем положении: углы, зона поиска линий (рамка, расширенная на высоту отметки),
        /// центр, направления осей отметки и положения точки отметки при каждом из шести размещений рамки
        /// </summary>
        public static void RamMtext(ObjectId markId, double deltaX, double deltaY, out Point3dCollection frame, out Point3dCollection zone,
            out Point3d insertionNewStart, out Point3d insertionNewEnd,
            out Point3d frameBottomRight, out Point3d frameTopRight, out Point3d frameTopLeft, out Point3d frameBottomLeft,
            out Point3d pointAtPlacement4, out Point3d pointAtPlacement3, out Point3d pointAtPlacement2,
            out Point3d pointAtPlacement5, out Point3d pointAtPlacement1, out Point3d pointAtPlacement0,
            out Point3d markCenterPoint, out double rotateStart, out double rotateEnd)
        {
            Entity mark = markId.GetObject(OpenMode.ForWrite) as Entity;
            double width, height;
            if (mark is MText markM)
            {
                frameBottomLeft = markM.Location;
                rotateStart = markM.Rotation;
                width = markM.ActualWidth;
                height = markM.ActualHeight;
            }
            else
            {
                DBText markD = (DBText)mark;
                frameBottomLeft = markD.Position;
                rotateStart = markD.Rotation;
                markD.Rotation = 0;
                // Width is padded by 4% and height by 5% around the glyph extents.
                width = (markD.Bounds.Value.MaxPoint.X - markD.Bounds.Value.MinPoint.X) * 1.04;
                markD.Rotation = rotateStart;
                height = markD.Height * 1.05;
            }
            rotateEnd = rotateStart + Math.PI / 2;

            frame = Frame(frameBottomLeft, rotateStart, rotateEnd, width, height);
            // The search zone is the frame grown by one text height on each side. For width 10 and
            // height 3 its corner moves by (-3, -3) and it measures 16 x 9.
            zone = Frame(PointUV(frameBottomLeft, rotateStart, rotateEnd, -height, -height), rotateStart, rotateEnd, width + 2 * height, 3 * height);
            frameBottomRight = frame[1];
            frameTopRight = frame[2];
            frameTopLeft = frame[3];
            insertionNewStart = frameBottomLeft;
            insertionNewEnd = frameBottomRight;
            markCenterPoint = PointUV(frameBottomLeft, rotateStart, rotateEnd, width / 2, height / 2);

            //Точка отметки, если рамка стоит в размещении 0..5
            Point3d[] points = new Point3d[6];
            for (int number = 0; number < 6; number++)
            {
                double[] offset = Placement(number, deltaX, deltaY, width, height);
                // Placement gives the corner relative to the mark point, so the point is the
                // corner minus that offset.
                points[number] = PointUV(frameBottomLeft, rotateStart, rotateEnd, -offset[0], -offset[1]);
            }
            pointAtPlacement0 = points[0];
            pointAtPlacement1 = points[1];
            pointAtPlacement2 = points[2];
            pointAtPlacement3 = points[3];
            pointAtPlacement4 = points[4];
            pointAtPlacement5 = points[5];
        }

        /// <summary>
        /// оставляет в ids только то, что действительно мешает отметке
        /// </summary>
        public static void SelectionControlMethod(ObjectId markId, Point3dCollection frame, ref ObjectIdCollection ids)
        {
            // Goes backwards so RemoveAt does not shift items not yet checked.
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                Entity ent = ids[i].GetObject(OpenMode.ForWrite) as Entity;
                LayerTableRecord layer = ent.LayerId.GetObject(OpenMode.ForRead) as LayerTableRecord;
                //Тексты выбираются по габаритам, которые у повернутого текста больше самого текста
                if (ids[i] == markId || layer.IsOff || (ent is DBText || ent is MText) && !Overlap(TextBox(ent), frame))
                {
                    ids.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// точка вставки для следующей попытки: рамка стоит в размещении counter - 1, переносим ее в размещение counter
        /// </summary>
        public static void MoveMt(ObjectId markId, double deltaX, double deltaY, Point3d insertionNewStart, Point3d insertionNewEnd,
            Point3d frameTopLeft, Point3d frameBottomLeft, int counter, double rotateStart, double rotateEnd, out Point3d newInsertion)
        {
            // Past the last placement the insertion stays at the current corner.
            if (counter >= 6)
            {
                newInsertion = frameBottomLeft;
                return;
            }
            // Width and height come back from the frame corners handed in, since
            // insertionNewStart/End are the bottom-left and bottom-right corners.
            double width = insertionNewStart.DistanceTo(insertionNewEnd);
            double height = frameBottomLeft.DistanceTo(frameTopLeft);
            // Counter 0 asks for placement -1, which falls to the default case, so the frame is
            // taken to start from placement 5.
            double[] from = Placement(counter - 1, deltaX, deltaY, width, height);
            double[] to = Placement(counter, deltaX, deltaY, width, height);
            // The shift between two placements is their offset difference in mark axes. With
            // deltaX 2, deltaY 1, width 10, height 3 and counter 2: from (2, -4), to (-12, 1), so
            // the corner moves by (-14, 5).
            newInsertion = PointUV(frameBottomLeft, rotateStart, rotateEnd, to[0] - from[0], to[1] - from[1]);
        }

        /// <summary>
        /// копия полилинии без повторяющихся вершин, чтобы в точке можно было взять производную
        /// </summary>
        public static Polyline correctedPolyline(ObjectId curveId)
        {
            Polyline source = curveId.GetObject(OpenMode.ForRead) as Polyline;
            Polyline corrected = new Polyline();
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                Point2d vertex = source.GetPoint2dAt(i);
                // Only consecutive duplicates are dropped. Only positions are copied, with zero
                // bulge and width, and the result is not added to the database.
                if (corrected.NumberOfVertices == 0 || corrected.GetPoint2dAt(corrected.NumberOfVertices - 1) != vertex)
                {
                    corrected.AddVertexAt(corrected.NumberOfVertices, vertex, 0, 0, 0);
                }
            }
            return corrected;
        }

        /// <summary>
        /// поворачивает направление так, чтобы текст вдоль него читался слева направо
        /// </summary>
        public static double RotateAngleFixForEnot(double angle)
        {
            // C# % keeps the sign, so a negative angle is brought into [0, 2π) first. For example,
            // 3π/4 becomes -π/4, while 7π/4 is left as is.
            angle %= 2 * Math.PI;
            if (angle < 0)
            {
                angle += 2 * Math.PI;
            }
            if (angle > Math.PI / 2 && angle <= 3 * Math.PI / 2)
            {
                angle -= Math.PI;
            }
            return angle;
        }

        /// <summary>
        /// точка отметки лежит на линии: поворачиваем отметку вдоль линии и перебираем размещения 0-3 вокруг точки.
        /// 10 - найдено свободное место, 0 - нет
        /// </summary>
        public static int MoveAndRotateMarkAroundPointAlongLine(Transaction tr, ObjectId markId, ObjectId lineId, Point3d point, Point3d textPoint,
            SelectionFilter filterNotHatch, double markHeight, double deltaX, double deltaY, double textHeight, double textWidth)
        {
            Editor acEd = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            Entity mark = tr.GetObject(markId, OpenMode.ForWrite) as Entity;
            Entity line = tr.GetObject(lineId, OpenMode.ForRead) as Entity;

            //Направление линии в точке
            Vector3d der = default(Vector3d);
            if (line is Mline mline)
            {
                Point3d cp = mline.GetClosestPointTo(point, false, false);
                // A closed mline also checks the closing segment, last vertex back to first,
                // through the modulo.
                for (int i = 0; i < mline.NumberOfVertices - (mline.IsClosed ? 0 : 1); i++)
                {
                    Point3d a = mline.VertexAt(i), b = mline.VertexAt((i + 1) % mline.NumberOfVertices);
                    // cp lies on segment a-b when the two partial lengths add up to the whole
                    // within 1e-6. Zero-length segments are skipped. If no segment matches, der
                    // stays the zero vector.
                    if (a != b && Math.Abs(a.DistanceTo(cp) + cp.DistanceTo(b) - a.DistanceTo(b)) < 1e-6)
                    {
                        der = b - a;
                        break;
                    }
                }
            }
            else
            {
                Curve crv = (Curve)line;
                Point3d cp = crv.GetClosestPointTo(point, false);
                try
                {
                    // GetFirstDerivative can throw at repeated vertices. Only a Polyline gets a
                    // second try, on a copy without them; any other curve ends the search with 0.
                    der = crv.GetFirstDerivative(cp);
                }
                catch (System.Exception)
                {
                    //Если вызывается ошибка "не Могу посчитать в точке", берем полилинию без повторяющихся вершин
                    if (!(crv is Polyline))
                    {
                        return 0;
                    }
                    // cp was found on the original curve and is reused on the copy, which has the
                    // same vertex positions.
                    der = correctedPolyline(lineId).GetFirstDerivative(cp);
                }
            }
            double rotate = RotateAngleFixForEnot(der.GetAngleTo(Vector3d.XAxis, -Vector3d.ZAxis));
            // Keeps the point's XY but the text's elevation, so the mark does not jump in Z.
            Point3d anchor = new Point3d(point.X, point.Y, textPoint.Z);

            for (int number = 0; number < 4; number++)
            {
                double[] offset = Placement(number, deltaX, deltaY, textWidth, textHeight);
                Point3d insertion = PointUV(anchor, rotate, rotate + Math.PI / 2, offset[0], offset[1]);
                if (mark is MText markM)
                {
                    markM.Location = insertion;
                    markM.Rotation = rotate;
                }
                else if (mark is DBText markD)
                {
                    markD.Position = insertion;
                    markD.Rotation = rotate;
                }

                Point3dCollection frame = Frame(insertion, rotate, rotate + Math.PI / 2, textWidth, textHeight);
                PromptSelectionResult psr = acEd.SelectCrossingPolygon(frame, filterNotHatch);
                // A failed selection, which includes finding nothing, is taken as free space.
                if (psr.Status != PromptStatus.OK)
                {
                    return 10;
                }
                ObjectIdCollection ids = new ObjectIdCollection(psr.Value.GetObjectIds());
                //Сама точка отметки (точка или блок) не мешает
                for (int i = ids.Count - 1; i >= 0; i--)
                {
                    Entity ent = ids[i].GetObject(OpenMode.ForRead) as Entity;
                    if (ent is DBPoint dbPoint && dbPoint.Position == point || ent is BlockReference block && block.Position == point)
                    {
                        ids.RemoveAt(i);
                    }
                }
                SelectionControlMethod(markId, frame, ref ids);
                if (ids.Count == 0)
                {
                    return 10;
                }
            }
            // The mark is left rotated at placement 3, the last one tried.
            return 0;
        }

        //Левый нижний угол рамки width x height за вычетом точки отметки при размещении number, в осях отметки:
        //0 - как у примера, 1 - отражено вниз, 2 - влево, 3 - влево и вниз, 4 - по центру сверху, 5 - по центру снизу
        private static double[] Placement(int number, double deltaX, double deltaY, double width, double height)
        {
            switch (number)
            {
                case 0: return new[] { deltaX, deltaY };
                case 1: return new[] { deltaX, -deltaY - height };
                case 2: return new[] { -deltaX - width, deltaY };
                case 3: return new[] { -deltaX - width, -deltaY - height };
                case 4: return new[] { -width / 2, Math.Abs(deltaY) };
                default: return new[] { -width / 2, -Math.Abs(deltaY) - height };
            }
        }

        //Точка, отложенная от basePoint на a по направлению rotateStart и на b по направлению rotateEnd
        private static Point3d PointUV(Point3d basePoint, double rotateStart, double rotateEnd, double a, double b)
        {
            return new Point3d(basePoint.X + a * Math.Cos(rotateStart) + b * Math.Cos(rotateEnd),
                basePoint.Y + a * Math.Sin(rotateStart) + b * Math.Sin(rotateEnd), basePoint.Z);
        }

        //Рамка width x height от левого нижнего угла corner
        private static Point3dCollection Frame(Point3d corner, double rotateStart, double rotateEnd, double width, double height)
        {
            return new Point3dCollection
            {
                corner,
                PointUV(corner, rotateStart, rotateEnd, width, 0),
                PointUV(corner, rotateStart, rotateEnd, width, height),
                PointUV(corner, rotateStart, rotateEnd, 0, height)
            };
        }

        //Рамка текста: габариты без поворота, повернутые вместе с текстом вокруг точки вставки
        private static Point3dCollection TextBox(Entity ent)
        {
            DBText text = ent as DBText;
            MText mtext = ent as MText;
            double rotate = text != null ? text.Rotation : mtext.Rotation;
            Point3d insertion = text != null ? text.Position : mtext.Location;
            // Same temporary unrotation as in RamMtext. The entity must be open for write and must
            // be DBText or MText, otherwise mtext is null.
            if (text != null) text.Rotation = 0; else mtext.Rotation = 0;
            Extents3d bounds = ent.Bounds.Value;
            if (text != null) text.Rotation = rotate; else mtext.Rotation = rotate;

            Point3dCollection box = Frame(bounds.MinPoint, 0, Math.PI / 2, bounds.MaxPoint.X - bounds.MinPoint.X, bounds.MaxPoint.Y - bounds.MinPoint.Y);
            Point3dCollection turned = new Point3dCollection();
            foreach (Point3d p in box)
            {
                // Rotation is about the insertion point, the same pivot the text itself turns
                // around.
                turned.Add(p.RotateBy(rotate, Vector3d.ZAxis, insertion));
            }
            return turned;
        }

        //Пересекаются ли (или вложены) две выпуклые рамки: ищем разделяющую ось среди нормалей их сторон
        private static bool Overlap(Point3dCollection a, Point3dCollection b)
        {
            foreach (Point3dCollection shape in new[] { a, b })
            {
                for (int i = 0; i < shape.Count; i++)
                {
                    // (nx, ny) is perpendicular to edge i. Projecting both frames onto it finds
                    // any gap along that axis.
                    double nx = shape[i].Y - shape[(i + 1) % shape.Count].Y;
                    double ny = shape[(i + 1) % shape.Count].X - shape[i].X;
                    Func<Point3d, double> project = t => t.X * nx + t.Y * ny;
                    // Strict < means frames that only touch along an edge still count as
                    // overlapping.
                    if (a.Cast<Point3d>().Max(project) < b.Cast<Point3d>().Min(project) || b.Cast<Point3d>().Max(project) < a.Cast<Point3d>().Min(project))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
