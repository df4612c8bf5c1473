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
