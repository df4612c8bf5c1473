using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using RMMethods;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace GeoTopoR.Tests
{
    public class RMTests
    {
        private static void AssertPoint(double x, double y, Point3d actual)
        {
            Assert.Equal(x, actual.X, 9);
            Assert.Equal(y, actual.Y, 9);
        }

        [Fact]
        public void RotateAngleFixForEnotTurnsAnglesThatReadRightToLeft()
        {
            double e = 0.01;
            Assert.Equal(Math.PI / 2, RM.RotateAngleFixForEnot(Math.PI / 2), 9);
            Assert.Equal(e - Math.PI / 2, RM.RotateAngleFixForEnot(Math.PI / 2 + e), 9);
            Assert.Equal(Math.PI / 2, RM.RotateAngleFixForEnot(3 * Math.PI / 2), 9);
            Assert.Equal(3 * Math.PI / 2 + e, RM.RotateAngleFixForEnot(3 * Math.PI / 2 + e), 9);
            Assert.Equal(2 * Math.PI - e, RM.RotateAngleFixForEnot(-e), 9);
            Assert.Equal(e, RM.RotateAngleFixForEnot(2 * Math.PI + e), 9);
        }

        // Отметка "12.34" высотой 1: рамка 4 * 0.8 * 1.04 на 1.05; пример смещен на (0.5, 0.5).
        private static void Ram(ObjectId mark, out Point3dCollection frame, out Point3d start, out Point3d end, out Point3d p41,
            out Point3d p21, out Point3d p11, out double rotateStart, out double rotateEnd)
        {
            RM.RamMtext(mark, 0.5, 0.5, out frame, out _, out start, out end, out _, out _, out p41, out p21, out _, out _, out _, out _,
                out _, out p11, out _, out rotateStart, out rotateEnd);
        }

        [Fact]
        public void RamMtextGivesTheCornersOfATurnedMark()
        {
            ObjectId mark = new Plan().Add(new DBText { TextString = "12.34", Position = new Point3d(10, 20, 0), Height = 1, Rotation = Math.PI / 2 });

            Ram(mark, out Point3dCollection frame, out _, out _, out _, out _, out Point3d p11, out _, out _);

            AssertPoint(10, 20, frame[0]);
            AssertPoint(10, 24.16, frame[1]);
            AssertPoint(8.95, 24.16, frame[2]);
            AssertPoint(8.95, 20, frame[3]);
            AssertPoint(10.5, 19.5, p11);
        }

        [Fact]
        public void MoveMtMirrorsTheMarkAboutItsPoint()
        {
            ObjectId mark = new Plan().Add(new DBText { TextString = "12.34", Position = new Point3d(0.5, 0.5, 0), Height = 1 });

            Ram(mark, out _, out Point3d start, out Point3d end, out Point3d p41, out Point3d p21, out _, out double rs, out double re);
            RM.MoveMt(mark, 0.5, 0.5, start, end, p41, p21, 1, rs, re, out Point3d below);
            AssertPoint(0.5, -1.55, below);

            ((DBText)mark.GetObject(OpenMode.ForWrite)).Position = new Point3d(-2.08, 0.5, 0);
            Ram(mark, out _, out start, out end, out p41, out p21, out _, out rs, out re);
            RM.MoveMt(mark, 0.5, 0.5, start, end, p41, p21, 5, rs, re, out Point3d centredBelow);
            AssertPoint(-2.08, -1.55, centredBelow);
        }

        [Fact]
        public void SelectionControlMethodKeepsOnlyWhatStandsInTheWay()
        {
            Plan plan = new Plan();
            ObjectId mark = plan.Add(new DBText { TextString = "12.34", Position = new Point3d(0, 0, 0), Height = 1 });
            using (Transaction tr = plan.Db.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(plan.Db.LayerTableId, OpenMode.ForWrite);
                ((LayerTableRecord)RM.LayerAddId(new LayerTableRecord(), "скрытый", tr, layers).GetObject(OpenMode.ForWrite)).IsOff = true;
            }
            ObjectId hidden = plan.Add(new DBPoint(new Point3d(1, 0.5, 0)) { Layer = "скрытый" });
            // Габариты повернутого текста задевают рамку, сам текст - нет.
            ObjectId turned = plan.Add(new DBText { TextString = "100.00", Position = new Point3d(4.5, -3, 0), Height = 1, Rotation = Math.PI / 4 });
            ObjectId line = plan.Line(2, -1, 2, 2);
            Ram(mark, out Point3dCollection frame, out _, out _, out _, out _, out _, out _, out _);
            ObjectIdCollection ids = new ObjectIdCollection(new[] { mark, hidden, turned, line });

            RM.SelectionControlMethod(mark, frame, ref ids);

            Assert.Equal(new[] { line }, ids);
        }

        [Fact]
        public void CorrectedPolylineDropsRepeatedVertices()
        {
            Plan plan = new Plan();
            ObjectId line = plan.Line(0, 0, 5, 0, 5, 0, 5, 5);

            Polyline corrected = RM.correctedPolyline(line);

            Assert.Equal(3, corrected.NumberOfVertices);
            Vector3d der = corrected.GetFirstDerivative(new Point3d(5, 0, 0));
            Assert.Equal(Math.PI / 2, der.GetAngleTo(Vector3d.XAxis, -Vector3d.ZAxis), 9);
        }

        [Fact]
        public void BlocksToHideNamesAreReadFromTheFileBesideTheAssembly()
        {
            string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(RM).Assembly.CodeBase).LocalPath), "blocksToHideNames.txt");
            List<string> names = new List<string> { "старое" };

            RM.BlocksToHideNamesListCreate(ref names);
            Assert.Contains("Колодец", names);
            Assert.DoesNotContain("старое", names);
            Assert.DoesNotContain("", names);

            File.Move(file, file + ".bak");
            try
            {
                RM.BlocksToHideNamesListCreate(ref names);
                Assert.Empty(names);
            }
            finally
            {
                File.Move(file + ".bak", file);
            }
        }

        [Fact]
        public void MessageFilterCancelsOnEscape()
        {
            RM.MyMessageFilter filter = new RM.MyMessageFilter();
            Message key = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)(int)Keys.A, IntPtr.Zero);
            filter.PreFilterMessage(ref key);
            Assert.False(filter.bCanceled);

            Message escape = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)(int)Keys.Escape, IntPtr.Zero);
            filter.PreFilterMessage(ref escape);
            Assert.True(filter.bCanceled);
        }
    }
}
