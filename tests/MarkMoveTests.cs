using System;
using System.IO;
using LorneVo;
using RMMethods;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace GeoTopoR.Tests
{
    public class MarkMoveTests
    {
        private static readonly string KeyFile =
            Path.GetDirectoryName(new Uri(typeof(RMLic).Assembly.CodeBase).LocalPath) + @"\geotoporlic.txt";

        [Fact]
        public void LicenceServerRefusalStopsMarkMove()
        {
            Plan plan = new Plan();
            plan.Mark(0, "10.00", out _);
            string before = plan.Snapshot();
            File.Delete(KeyFile);
            try
            {
                string trial = Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMove(), "\n");
                Assert.Contains("Пробная лицензия не создана", trial);
                Assert.True(File.Exists(KeyFile));
                Assert.Equal(before, plan.Snapshot());

                File.Delete(KeyFile);
                string typed = Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMove(), "ABCDE-12345\n");
                Assert.EndsWith("Лицензия не действительна.", typed);
                Assert.False(File.Exists(KeyFile));
            }
            finally
            {
                File.Delete(KeyFile);
            }
        }

        [Fact]
        public void MarksArePlacedFreeOfLinesPointsAndOtherMarks()
        {
            Plan plan = new Plan();
            ObjectId free = plan.Mark(0, "10.00", out ObjectId freePoint);
            ObjectId crossed = plan.Mark(50, "15.50", out _);
            plan.Line(45, 1, 60, 1);
            plan.Mark(100, "20.10", out _);
            ObjectId block = plan.Add(new BlockReference(new Point3d(101, 1, 0), "Колодец"));
            ObjectId boxed = plan.Mark(150, "25.00", out ObjectId boxedPoint);
            plan.Line(140, 1, 160, 1);
            plan.Line(140, -1, 160, -1);
            //Линий рядом нет, отметку перекрывает блок не из списка скрываемых
            ObjectId covered = plan.Mark(200, "30.00", out _);
            plan.Add(new BlockReference(new Point3d(201, 1, 0), "Скважина"));

            string output = Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMoveAfterLicense(), $"{free.Handle}\n{freePoint.Handle}\n\n");

            Assert.EndsWith("Программа окончила работу.", output);
            DBText freeText = (DBText)free.GetObject(OpenMode.ForRead);
            Assert.Equal(new Point3d(0.5, 0.5, 0), freeText.Position);
            Assert.Equal(0, freeText.Rotation);
            Extents3d crossedBounds = ((Entity)crossed.GetObject(OpenMode.ForRead)).Bounds.Value;
            Assert.True(crossedBounds.MaxPoint.Y < 1 || crossedBounds.MinPoint.Y > 1);
            Assert.Equal("0 невидимый", ((Entity)block.GetObject(OpenMode.ForRead)).Layer);
            foreach (ObjectId id in new[] { boxed, boxedPoint })
            {
                Entity flagged = (Entity)id.GetObject(OpenMode.ForRead);
                Assert.Equal(1, flagged.Color.ColorIndex);
                Assert.Equal("0 невидимый", flagged.Layer);
            }
            Assert.Equal(new Point3d(150.5, 0.5, 0), ((DBText)boxed.GetObject(OpenMode.ForRead)).Position);
            Extents3d coveredBounds = ((Entity)covered.GetObject(OpenMode.ForRead)).Bounds.Value;
            Assert.True(coveredBounds.MaxPoint.Y < 1 || coveredBounds.MinPoint.Y > 1);
        }

        [Fact]
        public void MarksTurnAlongMultilines()
        {
            Plan plan = new Plan();
            ObjectId sample = plan.Mark(0, "10.00", out ObjectId samplePoint);
            //Ломаная мультилиния пересекает отметку; ближе всего к отметке ее наклонный сегмент
            ObjectId nearBent = plan.Mark(250, "30.00", out _);
            Mline bent = new Mline();
            foreach (Point3d vertex in new[] { new Point3d(246, -5, 0), new Point3d(256, 5, 0), new Point3d(266, 5, 0) })
                bent.AppendSegment(vertex);
            plan.Add(bent);
            //Точка отметки лежит на замыкающем сегменте замкнутой мультилинии
            ObjectId onClosing = plan.Mark(300, "35.00", out _);
            Mline closed = new Mline { IsClosed = true };
            foreach (Point3d vertex in new[] { new Point3d(295, -5, 0), new Point3d(310, -5, 0), new Point3d(305, 5, 0) })
                closed.AppendSegment(vertex);
            plan.Add(closed);

            Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMoveAfterLicense(), $"{sample.Handle}\n{samplePoint.Handle}\n\n");

            //Отметка повернута вдоль сегмента и стоит над ним, как у примера
            foreach ((ObjectId id, double x) in new[] { (nearBent, 250.0), (onClosing, 300.0) })
            {
                DBText mark = (DBText)id.GetObject(OpenMode.ForRead);
                Assert.Equal(Math.PI / 4, mark.Rotation, 9);
                Assert.Equal(0, mark.Position.DistanceTo(new Point3d(x, Math.Sqrt(0.5), 0)), 9);
            }
        }

        [Fact]
        public void BoxedInMTextMarkIsFlaggedWhereItStandsWithItsPoint()
        {
            Plan plan = new Plan();
            ObjectId samplePoint = plan.Add(new DBPoint(new Point3d(0, 0, 10)));
            ObjectId sample = plan.Add(new MText { Contents = "10.00", Location = new Point3d(0.5, 1.5, 0), TextHeight = 1 });
            ObjectId point = plan.Add(new DBPoint(new Point3d(150, 0, 25)));
            ObjectId boxed = plan.Add(new MText { Contents = "25.00", Location = new Point3d(150.5, 1.5, 0), TextHeight = 1 });
            plan.Line(140, 1, 160, 1);
            plan.Line(140, -1, 160, -1);

            Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMoveAfterLicense(), $"{sample.Handle}\n{samplePoint.Handle}\n\n");

            MText mark = (MText)boxed.GetObject(OpenMode.ForRead);
            Assert.Equal(new Point3d(150.5, 0.5, 0), mark.Bounds.Value.MinPoint);
            Assert.Equal(1, mark.Color.ColorIndex);
            Assert.Equal("0 невидимый", ((Entity)point.GetObject(OpenMode.ForRead)).Layer);
        }

        [Fact]
        public void NoSampleMarkChangesNothing()
        {
            Plan plan = new Plan();
            plan.Mark(0, "10.00", out _);
            plan.Line(-5, 1, 5, 1);
            string before = plan.Snapshot();

            string output = Plan.Run(() => new GeoTopoRAppNcadMarks().MarkMoveAfterLicense(), "\n");

            Assert.Contains("Нет выбранных объектов", output);
            Assert.Equal(before, plan.Snapshot());
        }
    }
}
