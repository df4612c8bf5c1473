/*
 * Repositions elevation text marks so they stop overlapping other drawing objects. The user picks
 * a sample mark and the point or block it labels, and the offset between them is measured. Every
 * mark of the same type on the sample's layer is then collected and handled in its own
 * transaction. For each mark the code looks for the matching anchor by offset and rounded
 * elevation, gives a helper the first try at placing it, and otherwise turns it along a nearby
 * line or shifts it through up to six placements, testing each with crossing-polygon selections.
 * Listed blocks in the way are moved to a hidden layer, and marks that find no free spot are
 * recolored and hidden.
 */
using System;

using System.Collections.Generic;
using System.Linq;


using Teigha.Runtime;
using Teigha.Geometry;
using Teigha.Colors;
using Teigha.DatabaseServices;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;


namespace LorneVo
{
    /// <summary>
    /// Holds the two command entry points and the static block-name list. All placement state lives
    /// in locals of MarkMoveAfterLicense, which works on the active document.
    /// </summary>
    public class GeoTopoRAppNcadMarks
    {
        /// <summary>
        /// Static, so it is shared by all instances. It is passed by ref to
        /// BlocksToHideNamesListCreate before any mark is processed, and the placement loop only
        /// reads it with Contains.
        /// </summary>
        public static List<string> blocksToHideNames = new List<string>();

        //Основной метод.
        [CommandMethod("MarkMove")]
        [CommandMethod("РазмещениеОтметок")]
        public void MarkMove()
        {
            //Вызов менеджера лицензии lornevo
            if (!RMMethods.RMLic.licenseChekLMFWM())
            {
                // When the license check returns false, the command stops before any prompt.
                return;
            }
            // Both registered command names end up here, and all drawing work happens in this
            // call.
            MarkMoveAfterLicense();
        }

        /// <summary>
        /// Works in two phases. The first uses one transaction to read the two picks, prepare the
        /// hidden layer and collect the marks. The second opens one transaction per mark, so each
        /// mark's result is committed before the next mark is tested. Each return and the normal
        /// end remove the message filter added below.
        /// </summary>
        internal void MarkMoveAfterLicense()
        {
            Teigha.DatabaseServices.Database acCurDb = null;
            Editor acEd = null;
            Document acDoc = null;
            // Get the current document and database
            acDoc = Application.DocumentManager.MdiActiveDocument;
            acCurDb = acDoc.Database;
            acEd = acDoc.Editor;

            // This record is never added to the layer table. Only its Name is used, to carry the
            // sample mark's layer into the mark selection filter.
            Teigha.DatabaseServices.LayerTableRecord staticLayer = new LayerTableRecord();
            // Receives the sample's DXF class name, TEXT or MTEXT, which becomes the type test of
            // the mark selection.
            string staticObjectType = "";
            // Overwritten with the sample's color. Its only use is the comparison that chooses
            // errorColor.
            Teigha.Colors.Color staticObjectColor = new Teigha.Colors.Color();
            // The color given to marks that find no placement. It is ACI 1 unless the sample
            // itself is ACI 1, in which case ACI 20 is used.
            Teigha.Colors.Color errorColor = Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, 1);
            // Bottom-left corner of the sample mark, measured with DBText rotation set to zero.
            // Together with pointPoint it fixes deltaX and deltaY.
            Teigha.Geometry.Point3d staticInsertionPoint = new Teigha.Geometry.Point3d(0, 0, 0);
            // Position of the current mark before any move. It is used to predict where the mark's
            // anchor lies and to put the mark back when placement fails.
            Teigha.Geometry.Point3d textPoint = new Teigha.Geometry.Point3d(0, 0, 0);
            Teigha.DatabaseServices.LayerTableRecord pointLayer = new LayerTableRecord();
            // Position of the sample's point or block, which is subtracted from
            // staticInsertionPoint.
            Teigha.Geometry.Point3d pointPoint = new Teigha.Geometry.Point3d(0, 0, 0);
            // A single space means the sample anchor was a DBPoint. Picking a block replaces it
            // with the block name, and the per-mark search then looks for INSERTs with that name
            // instead of POINTs.
            string blockName = " ";
            // Ids of all marks to place. SelectAll fills it in the first transaction, and the
            // second phase walks it by index.
            ObjectIdCollection objectIdCollectionPoints = new ObjectIdCollection();

            // Started after the first transaction with the mark count as its limit, and stepped
            // once per mark.
            Teigha.Runtime.ProgressMeter pm = new Teigha.Runtime.ProgressMeter();

            // Registered with Windows Forms so that its bCanceled flag can be polled at the start
            // of each mark.
            RMMethods.RM.MyMessageFilter filter = new RMMethods.RM.MyMessageFilter();

            System.Windows.Forms.Application.AddMessageFilter(filter);

            int entCount = 2;
            // Per-mark state. It is 0 before any attempt, 1 to 6 for the shifted placement being
            // tried, and 10 once the mark is settled or flagged. The placement loop runs until it
            // reaches 10.
            int counter = 0; //счетчик для определния номера перебираемой комбинации без учета не смещаемой комбинации
            // Elevation parsed from the mark text. It becomes the Z of the predicted anchor and is
            // compared with the rounded Z of candidate anchors.
            double markHeight = 0;
            // Layer that receives hidden blocks and flagged marks and anchors. The first
            // transaction gets its id and switches it off.
            string noPrintLayerNameDefault = "0 невидимый";
            // Rotation of the current mark as read. It is restored when a trial rotation does not
            // clear the frame.
            double rotateTemp = 0;
            // Offset from the sample anchor to the sample mark's bottom-left corner, applied
            // unchanged to every mark. Example: a corner at (105, 203) and a point at (100, 200)
            // give deltaX 5 and deltaY 3.
            double deltaX = 0;
            double deltaY = 0;


            //Идем в транзакцию с блоком и параллельно работаем с динамической линией
            using (Teigha.DatabaseServices.Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                BlockTable acBlkTbl = tr.GetObject(acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                BlockTableRecord acBlkTblRec = tr.GetObject(acBlkTbl[Teigha.DatabaseServices.BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite) as BlockTableRecord;

                // Opened for write because it is passed to LayerAddId together with a fresh
                // LayerTableRecord.
                LayerTable layerTab = tr.GetObject(acCurDb.LayerTableId, OpenMode.ForWrite) as LayerTable;
                // The returned id is opened again below so the layer can be switched off.
                ObjectId noPrintId = RMMethods.RM.LayerAddId(new LayerTableRecord(), noPrintLayerNameDefault, tr, layerTab);
                LayerTableRecord noPrintLayerTemp =(LayerTableRecord)tr.GetObject(noPrintId, OpenMode.ForWrite, false);
                // An off layer hides anything moved onto it while keeping it in the drawing. If
                // the command returns before the Commit at the end of this block, the transaction
                // is disposed uncommitted and this change is rolled back.
                noPrintLayerTemp.IsOff = true;

                // Because exactMatch is true, only MText or DBText objects themselves can be
                // picked. Marks on locked layers are refused, since the sample is opened for write
                // below.
                PromptEntityOptions peo = new PromptEntityOptions("\nВыберите пример отметки (Текст или Мтекст)");
                peo.SetRejectMessage("Это не Текст и не Мтекст");
                peo.AddAllowedClass(typeof(Teigha.DatabaseServices.MText), true);
                peo.AddAllowedClass(typeof(Teigha.DatabaseServices.DBText), true);
                peo.AllowObjectOnLockedLayer = false;
                PromptEntityResult peoMark = acDoc.Editor.GetEntity(peo);
                // A cancelled or failed pick leaves ObjectId null. The command then ends with
                // nothing committed.
                if (peoMark.ObjectId == ObjectId.Null)
                {
                    acEd.WriteMessage("\nНет выбранных объектов. Программа завершила работу.");
                    System.Windows.Forms.Application.DoEvents();
                    System.Windows.Forms.Application.RemoveMessageFilter(filter);
                    return;
                }

                // The second pick names the anchor of the sample mark. It must be exactly a
                // DBPoint or a BlockReference, and not on a locked layer.
                PromptEntityOptions peoP = new PromptEntityOptions("\nВыберите точку/блок точки, к которому относится отметка");
                peoP.SetRejectMessage("Это не точка и не блок");
                peoP.AddAllowedClass(typeof(Teigha.DatabaseServices.DBPoint), true);
                peoP.AddAllowedClass(typeof(BlockReference), true);
                peoP.AllowObjectOnLockedLayer = false;
                PromptEntityResult peoPoint = acDoc.Editor.GetEntity(peoP);

                // Same early exit as for the mark pick.
                if (peoPoint.ObjectId == ObjectId.Null)
                {
                    acEd.WriteMessage("\nНет выбранных объектов. Программа завершила работу.");
                    System.Windows.Forms.Application.DoEvents();
                    System.Windows.Forms.Application.RemoveMessageFilter(filter);
                    return;
                }

                // Fills the static block-name list before any mark is processed. Afterwards the
                // list is only read.
                RMMethods.RM.BlocksToHideNamesListCreate(ref blocksToHideNames);
                // The result of this prompt is ignored. It only pauses so the user can zoom until
                // the whole plan is in view before the crossing-polygon selections run.
                acDoc.Editor.GetEntity("\nОтмасштабируйте вид так что бы было видно весь план." +
                                        "Нажмите Enter, что бы продолжить");

                // The mark is opened for write through the top transaction because its attachment
                // or horizontal mode is changed below. Those changes are committed with this
                // transaction.
                DBObject markDynEnt = peoMark.ObjectId.GetObject(OpenMode.ForWrite);
                DBObject pointDynEnt = peoPoint.ObjectId.GetObject(OpenMode.ForWrite);

                // Since the picks required exact classes, the DXF name here is MTEXT for MText and
                // TEXT for DBText.
                if (peoMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                {
                    Teigha.DatabaseServices.MText markDynEntM = markDynEnt as Teigha.DatabaseServices.MText;

                    staticLayer.Name = markDynEntM.Layer;
                    staticObjectType = peoMark.ObjectId.ObjectClass.DxfName;
                    staticObjectColor = markDynEntM.Color;

                    // Changing the attachment this way keeps the text in place and moves Location
                    // to the bottom-left corner, so Location can be read as that corner.
                    markDynEntM.SetAttachmentMovingLocation(AttachmentPoint.BottomLeft);
                    staticInsertionPoint = markDynEntM.Location;
                }
                else if (peoMark.ObjectId.ObjectClass.DxfName == "TEXT")
                {
                    Teigha.DatabaseServices.DBText markDynEntD = markDynEnt as Teigha.DatabaseServices.DBText;

                    staticLayer.Name = markDynEntD.Layer;
                    staticObjectType = peoMark.ObjectId.ObjectClass.DxfName;
                    staticObjectColor = markDynEntD.Color;

                    // Left horizontal alignment is set before the extents are read.
                    markDynEntD.HorizontalMode = TextHorizontalMode.TextLeft;

                    double markRotateTemp = markDynEntD.Rotation;
                    // The extents are read at zero rotation so that MinPoint is the corner of the
                    // unrotated text. The original rotation is put back right afterwards.
                    if (markRotateTemp == 0)
                    {
                        staticInsertionPoint = markDynEntD.Bounds.Value.MinPoint;
                    }
                    else
                    {
                        markDynEntD.Rotation = 0;
                        staticInsertionPoint = markDynEntD.Bounds.Value.MinPoint;
                        markDynEntD.Rotation = markRotateTemp;
                    }

                }

                // The anchor position is taken as-is; for a block this is its insertion point.
                if (peoPoint.ObjectId.ObjectClass.DxfName == "POINT")
                {
                    Teigha.DatabaseServices.DBPoint pointDynEntD = pointDynEnt as Teigha.DatabaseServices.DBPoint;
                    //Полчаем слой и положение точки
                    pointLayer.Name = pointDynEntD.Layer;
                    pointPoint = pointDynEntD.Position;

                }
                else if (peoPoint.ObjectId.ObjectClass.DxfName == "INSERT")
                {
                    BlockReference pointDynEntD = pointDynEnt as BlockReference;
                    //Полчаем слой и положение точки
                    pointLayer.Name = pointDynEntD.Layer;
                    pointPoint = pointDynEntD.Position;
                    // Storing the block name switches the per-mark anchor search to INSERT
                    // entities with this name.
                    blockName = pointDynEntD.Name;
                }

                // Color equality compares both the color method and the index. An ACI 1 sample
                // would look like a flagged mark, so errorColor moves to ACI 20.
                if (staticObjectColor == Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, 1))
                {
                    errorColor = Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, 20);
                }

                // This offset predicts each mark's anchor (textPoint minus delta) and gives the
                // half-size of the search rectangle around that prediction. It is also passed to
                // RamMtext, MoveMt and the first placement helper.
                deltaX = staticInsertionPoint.X - pointPoint.X;
                deltaY = staticInsertionPoint.Y - pointPoint.Y;

                System.Windows.Forms.Application.DoEvents();

                //Создаем селекшн фильтр для выбора отметок того же типа на слое текста отметки
                SelectionFilter markFilter = new SelectionFilter(new TypedValue[]
                                                    {
                                                            new TypedValue((int)DxfCode.Operator, "<AND"), //logical object AND operator
                                                            new TypedValue((int)DxfCode.Start, staticObjectType),
                                                            new TypedValue((int)DxfCode.Operator, "<OR"), // Logical OR
                                                            new TypedValue((int)DxfCode.LayerName, staticLayer.Name),
                                                            new TypedValue((int)DxfCode.LayerName, "фильтрзаглушка"),
                                                            new TypedValue((int) DxfCode.Operator, "OR>"),    // end of the OR filter
                                                            new TypedValue((int)DxfCode.Operator, "<NOT"), // Logical Not
                                                                new TypedValue((int) DxfCode.Color, "3"), // color3
                                                            new TypedValue((int)DxfCode.Operator, "NOT>"),    // end of the Not filter
                                                            new TypedValue((int)DxfCode.Operator, "<NOT"), // Logical Not
                                                                new TypedValue((int) DxfCode.Color, "1"), // color1
                                                            new TypedValue((int)DxfCode.Operator, "NOT>"),    // end of the Not filter
                                                            new TypedValue((int)DxfCode.Operator, "AND>")    // end of the AND filter
                                                  }
                                                );
                // The filter above keeps entities of the sample's type that lie on the sample
                // layer or on the second literal layer name and whose color is neither ACI 3 nor
                // ACI 1. SelectAll searches the whole drawing, not just the view. The sample mark
                // matches as well and is processed like any other. If nothing matches, the status
                // is not OK and the command ends with nothing committed.
                PromptSelectionResult selResult = acEd.SelectAll(markFilter);
                if (selResult.Status != PromptStatus.OK)
                {
                    acEd.WriteMessage("\nВыбранные объекты отработаны");
                    System.Windows.Forms.Application.RemoveMessageFilter(filter);
                    return;

                }

                // The ids are copied out of the selection so they can be reached by index in the
                // second phase.
                objectIdCollectionPoints = new ObjectIdCollection(selResult.Value.GetObjectIds());
                entCount = objectIdCollectionPoints.Count;
                // Commits the hidden layer, its off state and the alignment changes made to the
                // sample before the per-mark transactions start.
                tr.Commit();

            }

            //создаем блок/бд примера mtext для того что бы его можно было обрабатывать
            Teigha.DatabaseServices.MText MTextTemp = new Teigha.DatabaseServices.MText();
            // MTextTemp and TextTemp hold the current mark once it is known. They are declared
            // outside the loop, so the holder of the other text type keeps whatever object it last
            // held.
            Teigha.DatabaseServices.DBText TextTemp = new Teigha.DatabaseServices.DBText();

            // Result of parsing the current mark's text. When it is false, markHeight is not
            // assigned for that mark.
            bool isTextNumberTemp = true; //проверка текст в отметке число или нет
            double textRotate = 0;
            string textMarkTemp = null;
            // Both defaults are overwritten for each TEXT or MTEXT mark. They are passed to the
            // first placement helper as the mark's box size.
            double textHeight = 1.0;
            double textWidth = 3.0;

            //Запускаем индикатор выполнения
            pm.Start("Растаскиваем отметки");
            entCount = objectIdCollectionPoints.Count;
            // The progress limit equals the number of selected marks.
            pm.SetLimit(entCount);
            // Marks are handled in selection order. Each mark is committed before the next one, so
            // a mark moved earlier counts as an obstacle in the crossing tests of later marks.
            for (int i = 0; i < objectIdCollectionPoints.Count; i++)
            {
                #region
                //Идем в транзакцию без создания линии
                using (Teigha.DatabaseServices.Transaction tr = acCurDb.TransactionManager.StartTransaction())
                {
                    //Создаем два селекшн фильтра: все объекты кроме штриховок и линейные объекты
                    SelectionFilter filterNotHatch = new SelectionFilter(new TypedValue[] {
                                                        new TypedValue((int)DxfCode.Operator, "<NOT"), // Logical NOT
                                                            new TypedValue((int)DxfCode.Start, "HATCH"),
                                                        new TypedValue((int)DxfCode.Operator, "NOT>")    // end of the NOT filter
                                                        }
                                                    );
                    // Two filters feed the crossing tests. The first keeps everything except
                    // hatches and is used to test whether a mark's frame is occupied. The second
                    // keeps only POLYLINE, MLINE, SPLINE, LWPOLYLINE and ARC, the objects a mark
                    // may be turned along; plain LINE entities are not in the list.
                    SelectionFilter filterLinear = new SelectionFilter(new TypedValue[] {
                                                        new TypedValue((int)DxfCode.Operator, "<OR"), // Logical OR
                                                            new TypedValue((int)DxfCode.Start, "POLYLINE"),
                                                            new TypedValue((int)DxfCode.Start, "MLINE"),
                                                            new TypedValue((int)DxfCode.Start, "SPLINE"),
                                                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                                                            new TypedValue((int)DxfCode.Start, "ARC"),
                                                        new TypedValue((int)DxfCode.Operator, "OR>")    // end of the OR filter
                                                       }
                                                    );

                    //Проверяем не было  ли аварийного выхода
                    if (filter.bCanceled)
                    {
                        // Cancellation is checked before the mark is touched. The meter stops, the
                        // filter is removed, and this mark's still-unchanged transaction commits
                        // before the loop ends. Marks handled earlier stay committed.
                        pm.Stop();
                        acEd.WriteMessage("\nЦикл прерван!");
                        System.Windows.Forms.Application.RemoveMessageFilter(filter);
                        tr.Commit();
                        break;
                    }

                    //перстановка маркера в 0 чтобы перебрать все варианты
                    counter = 0;

                    //Объявляем собственно объекты
                    DBObject objectTempMark = objectIdCollectionPoints[i].GetObject(OpenMode.ForWrite);

                    //Инициируем текущую отметку
                    if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                    {
                        // The mark is opened for write through this transaction, and counter has
                        // just been reset so that every placement can be tried. Each type branch
                        // reads the mark's text, rotation, insertion point and box size.
                        TextTemp = objectTempMark as DBText;
                        isTextNumberTemp = double.TryParse(TextTemp.TextString, out double textToValueTemp);
                        textRotate = TextTemp.Rotation;
                        textMarkTemp = TextTemp.TextString;
                        textPoint = TextTemp.Position;

                        rotateTemp = TextTemp.Rotation;

                        // Height gets a 5% margin and width a 4% margin. Example: text extents
                        // 10.0 wide with height 2.5 give textWidth 10.4 and textHeight 2.625.
                        textHeight = TextTemp.Height * 1.05;

                        // The same zero-rotation step as for the sample, so the width is measured
                        // along the text rather than across its rotated box.
                        if (textRotate == 0)
                        {
                            textWidth = (TextTemp.Bounds.Value.MaxPoint.X - TextTemp.Bounds.Value.MinPoint.X) * 1.04;
                        }
                        else
                        {
                            TextTemp.Rotation = 0;
                            textWidth = (TextTemp.Bounds.Value.MaxPoint.X - TextTemp.Bounds.Value.MinPoint.X) * 1.04;
                            TextTemp.Rotation = textRotate;
                        }
                    }
                    else if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                    {
                        MTextTemp = objectTempMark as Teigha.DatabaseServices.MText;
                        // Ищем переводимость в число
                        isTextNumberTemp = double.TryParse(MTextTemp.Text, out double textToValueTemp);


                        textRotate = MTextTemp.Rotation;
                        textMarkTemp = MTextTemp.Text;
                        // Setting bottom-left attachment on each mark makes Location, and so
                        // textPoint, the same corner that staticInsertionPoint was measured from.
                        MTextTemp.SetAttachmentMovingLocation(AttachmentPoint.BottomLeft);
                        textPoint = MTextTemp.Location;

                        rotateTemp = MTextTemp.Rotation;

                        // For MText the actual extents are used without any margin.
                        textHeight = MTextTemp.ActualHeight;
                        textWidth = MTextTemp.ActualWidth;
                    }

                    // Only numeric text updates markHeight. The conversion reads the same string
                    // that TryParse accepted.
                    if (isTextNumberTemp)
                    {
                        //Делаем текст в число
                        markHeight = Convert.ToDouble(textMarkTemp);
                    }

                    //Объявлем обстальные объекты для ветвления
                    ObjectId pointTempId = new ObjectId();
                    // Stays at the origin when no matching anchor is found. The rotation step
                    // later treats the origin as "no anchor".
                    Teigha.Geometry.Point3d pointTempPoint = new Teigha.Geometry.Point3d(0, 0, 0);


                    //Обявляем объекты на время
                    TypedValue[] tvsB = new TypedValue[1];
                    // Searches for the same kind of anchor as the sample: POINTs while blockName
                    // still holds the single space, INSERTs otherwise.
                    if (blockName == " ")
                    {
                        tvsB.SetValue(new TypedValue((int)DxfCode.Start, "POINT"), 0);
                    }
                    else
                    {
                        tvsB.SetValue(new TypedValue((int)DxfCode.Start, "INSERT"), 0);
                    }

                    SelectionFilter filterPointB = new SelectionFilter(tvsB);

                    Teigha.Geometry.Point3dCollection ptTempCollm = new Teigha.Geometry.Point3dCollection();
                    // Predicted anchor position. Its Z only carries markHeight, and the search
                    // polygon is flat. Example: a mark at (55, 33) with deltaX 5 and deltaY 3
                    // predicts the anchor at (50, 30).
                    Teigha.Geometry.Point3d pointExpected = new Teigha.Geometry.Point3d(textPoint.X - deltaX, textPoint.Y - deltaY, markHeight);
                    // The four corners form a rectangle centered on the prediction that reaches
                    // deltaX and deltaY to each side. With the numbers above it spans (45, 27) to
                    // (55, 33), so one corner touches the mark.
                    Teigha.Geometry.Point3d pointPolygon0 = new Teigha.Geometry.Point3d(pointExpected.X - deltaX,
                        pointExpected.Y - deltaY, 0);
                    Teigha.Geometry.Point3d pointPolygon1 = new Teigha.Geometry.Point3d(pointExpected.X - deltaX,
                        pointExpected.Y + deltaY, 0);
                    Teigha.Geometry.Point3d pointPolygon2 = new Teigha.Geometry.Point3d(pointExpected.X + deltaX,
                        pointExpected.Y + deltaY, 0);
                    Teigha.Geometry.Point3d pointPolygon3 = new Teigha.Geometry.Point3d(pointExpected.X + deltaX,
                        pointExpected.Y - deltaY, 0);

                    ptTempCollm.Add(pointPolygon0);
                    ptTempCollm.Add(pointPolygon1);
                    ptTempCollm.Add(pointPolygon2);
                    ptTempCollm.Add(pointPolygon3);
                    // Returns only POINT or INSERT entities, as set in tvsB, that cross or lie
                    // inside the rectangle.
                    PromptSelectionResult psrp = acEd.SelectCrossingPolygon(ptTempCollm, filterPointB);


                    if (psrp.Status == PromptStatus.OK)
                    {
                        if (psrp.Value.Count > 0)
                        {
                            ObjectIdCollection selIdCollection = new ObjectIdCollection(psrp.Value.GetObjectIds()); //выбранные

                            for (int z = 0; z < selIdCollection.Count; z++)
                            {
                                if (selIdCollection[z].ObjectClass.DxfName == "POINT")
                                {
                                    DBPoint point = selIdCollection[z].GetObject(OpenMode.ForWrite) as DBPoint;

                                    Teigha.Geometry.Point3d markPointPoint = point.Position;
                                    // Elevation is rounded to two decimals and accepted within one
                                    // hundredth of the mark value. Example: for a mark "152.35", a
                                    // point at Z 152.347 rounds to 152.35 and matches.
                                    double markPointMarkHeight = Math.Round(markPointPoint.Z, 2);

                                    if (markPointMarkHeight == markHeight || markPointMarkHeight == markHeight - 0.01
                                        || markPointMarkHeight == markHeight + 0.01)
                                    {
                                        // For POINTs the loop keeps going, so the last matching
                                        // point in the selection wins.
                                        pointTempId = selIdCollection[z];
                                        pointTempPoint = point.Position;
                                    }
                                }
                                else if (selIdCollection[z].ObjectClass.DxfName == "INSERT")
                                {
                                    BlockReference pointBlock = selIdCollection[z].GetObject(OpenMode.ForWrite) as BlockReference;

                                    Teigha.Geometry.Point3d markPointPoint = pointBlock.Position;
                                    // Blocks use the same elevation test, taken from the insertion
                                    // point's Z.
                                    double markPointMarkHeight = Math.Round(markPointPoint.Z, 2);

                                    if ((markPointMarkHeight == markHeight
                                        || markPointMarkHeight == markHeight - 0.01
                                        || markPointMarkHeight == markHeight + 0.01)
                                        && pointBlock.Name == blockName)
                                    {
                                        pointTempId = selIdCollection[z];
                                        pointTempPoint = pointBlock.Position;
                                        // For blocks, the first one with a matching elevation and
                                        // the sample's block name wins, and the loop stops.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    ObjectId idLineTemp = new ObjectId();

                    // When an anchor matched, the first placement helper gets the first try.
                    // Without an anchor, the shifted placements below start directly.
                    if (!pointTempId.IsNull)
                    {
                        #region
                        //Уточняющее выделение
                        Teigha.Geometry.Point3dCollection ptTempCollm1 = new Teigha.Geometry.Point3dCollection();
                        // A square 0.3 drawing units wide, centered on the anchor, is used to look
                        // for a linear object passing through the anchor.
                        Teigha.Geometry.Point3d pointSquare0 = new Teigha.Geometry.Point3d(pointTempPoint.X - 0.15,
                            pointTempPoint.Y - 0.15, 0);
                        Teigha.Geometry.Point3d pointSquare1 = new Teigha.Geometry.Point3d(pointTempPoint.X - 0.15,
                            pointTempPoint.Y + 0.15, 0);
                        Teigha.Geometry.Point3d pointSquare2 = new Teigha.Geometry.Point3d(pointTempPoint.X + 0.15,
                            pointTempPoint.Y + 0.15, 0);
                        Teigha.Geometry.Point3d pointSquare3 = new Teigha.Geometry.Point3d(pointTempPoint.X + 0.15,
                            pointTempPoint.Y - 0.15, 0);

                        ptTempCollm1.Add(pointSquare0);
                        ptTempCollm1.Add(pointSquare1);
                        ptTempCollm1.Add(pointSquare2);
                        ptTempCollm1.Add(pointSquare3);
                        PromptSelectionResult psrp1 = acEd.SelectCrossingPolygon(ptTempCollm1, filterLinear);


                        // A non-OK status here means no linear object was found at the anchor, and
                        // counter stays 0.
                        if (psrp1.Status == PromptStatus.OK)
                        {
                            // Only the first linear object returned is used. The helper's return
                            // value becomes counter, and a value of 10 skips the placement loop.
                            idLineTemp = new ObjectIdCollection(psrp1.Value.GetObjectIds())[0];
                            counter = RMMethods.RM.MoveAndRotateMarkAroundPointAlongLine(tr, objectIdCollectionPoints[i], idLineTemp,
                                pointTempPoint, textPoint, filterNotHatch, markHeight, deltaX, deltaY, textHeight, textWidth);
                        }

                        // For any other result, including no line at the anchor, the mark goes
                        // back to its original rotation and position. counter keeps the helper's
                        // value, so if it returned more than 0, fewer placements remain.
                        if (counter != 10)
                        {
                            //Вернем назад из ЗП
                            if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                            {
                                MTextTemp.Rotation = textRotate;
                                MTextTemp.Location = textPoint;
                            }
                            else if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                            {
                                TextTemp.Position = textPoint;
                                TextTemp.Rotation = textRotate;
                            }
                        }
                        #endregion
                    }

                    //Перебираем варианты размещения отметки, пока не найдем подходящий
                    while (counter != 10)
                    {
                        // Each pass moves to the next placement number before the frames are
                        // computed.
                        counter++;

                        Teigha.Geometry.Point3dCollection ptTempColl = new Teigha.Geometry.Point3dCollection();
                        Teigha.Geometry.Point3dCollection ptTempColl1 = new Teigha.Geometry.Point3dCollection();
                        Teigha.Geometry.Point3d insertionNewStart = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d insertionNewEnd = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d frameBottomRight = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d frameTopRight = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d frameTopLeft = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d frameBottomLeft = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement4 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement3 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement2 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement5 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement1 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d pointAtPlacement0 = new Teigha.Geometry.Point3d();
                        Teigha.Geometry.Point3d markCenterPoint = new Teigha.Geometry.Point3d();
                        double rotateStart = 0;
                        double rotateEnd = 0;

                        // RamMtext recomputes everything from the mark's current state: the
                        // occupancy polygon ptTempColl, the line-search polygon ptTempColl1, the
                        // frame corners, the six candidate pivots pointAtPlacement0 to 5, the mark
                        // center, and the start and end data used by MoveMt. It is called again
                        // after every move or turn.
                        RMMethods.RM.RamMtext(objectIdCollectionPoints[i], deltaX, deltaY, out ptTempColl, out ptTempColl1, out insertionNewStart,
                            out insertionNewEnd, out frameBottomRight, out frameTopRight,
                            out frameTopLeft, out frameBottomLeft, out pointAtPlacement4,
                            out pointAtPlacement3, out pointAtPlacement2, out pointAtPlacement5,
                            out pointAtPlacement1, out pointAtPlacement0, out markCenterPoint, out rotateStart, out rotateEnd);

                        //Обращаемся к раму с каждым из перебираемых расположений.
                        Teigha.Geometry.Point3d pointMoveTemp = frameBottomLeft;

                        //Селектим рам
                        PromptSelectionResult psr = acEd.SelectCrossingPolygon(ptTempColl, filterNotHatch);

                        // A non-OK status is taken to mean nothing crossed the frame, so the
                        // current spot is accepted.
                        if (psr.Status != PromptStatus.OK)
                        {
                            counter = 10;
                            continue;
                        }

                        //Получаем отсортированный список
                        ObjectIdCollection selIdCollection1 = new ObjectIdCollection(psr.Value.GetObjectIds()); //выбранные

                        // This copy is filled before any pruning, so the blocks to hide are chosen
                        // from everything that crossed the frame.
                        ObjectIdCollection selIdCollection2 = new ObjectIdCollection(); //для скрытия

                        // The mark itself and its anchor are removed so they are not counted as
                        // obstacles.
                        if (selIdCollection1.Contains(objectIdCollectionPoints[i]))
                        {
                            selIdCollection1.Remove(objectIdCollectionPoints[i]);
                        }
                        if (selIdCollection1.Contains(pointTempId))
                        {
                            selIdCollection1.Remove(pointTempId);
                        }


                        foreach (ObjectId idSelCollection11 in selIdCollection1)
                        {
                            selIdCollection2.Add(idSelCollection11);
                        }

                        //Условия перебора
                        if (selIdCollection1.Count > 0)
                        {
                            // The collection is passed by ref and may be changed. The counts below
                            // are taken after the call returns.
                            RMMethods.RM.SelectionControlMethod(objectIdCollectionPoints[i], ptTempColl, ref selIdCollection1);
                        }


                        if (selIdCollection1.Count > 0)
                        {
                            // Obstacle blocks whose names are in blocksToHideNames are dropped. r
                            // is stepped back after each RemoveAt so the element that shifts into
                            // slot r is not skipped.
                            for (int r = 0; r < selIdCollection1.Count; r++)
                            {

                                if (selIdCollection1[r].ObjectClass.DxfName == "INSERT")
                                {
                                    BlockReference blockTemp = selIdCollection1[r].GetObject(OpenMode.ForWrite) as BlockReference;
                                    string blockName1 = blockTemp.Name;
                                    if (blocksToHideNames.Contains(blockName1))
                                    {
                                        selIdCollection1.RemoveAt(r);
                                        r--;
                                    }
                                }
                            }

                            //если мы смогли скрыть все блоки коллекции примера, то второй не скрытый пример тоже будем скрывать
                            if (selIdCollection1.Count == 0)
                            {
                                #region
                                // When only listed blocks blocked the mark, every listed block in
                                // the unpruned copy moves to the hidden layer and the mark stays
                                // where it is.
                                for (int r = 0; r < selIdCollection2.Count; r++)
                                {

                                    if (selIdCollection2[r].ObjectClass.DxfName == "INSERT")
                                    {
                                        BlockReference blockTemp = selIdCollection2[r].GetObject(OpenMode.ForWrite) as BlockReference;
                                        string blockName1 = blockTemp.Name;
                                        if (blocksToHideNames.Contains(blockName1))
                                        {
                                            // The layer is set by name; the first transaction
                                            // already obtained it through LayerAddId.
                                            blockTemp.Layer = noPrintLayerNameDefault;
                                        }
                                    }
                                }
                                counter = 10;
                                #endregion
                            }
                            else
                            {
                                //Ищем линейные объекты рядом с отметкой
                                PromptSelectionResult psr1 = acEd.SelectCrossingPolygon(ptTempColl1, filterLinear);
                                // An Error status is treated as an empty line set. Any other
                                // non-OK status ends this mark without moving it.
                                if (psr1.Status != PromptStatus.OK && psr1.Status != PromptStatus.Error)
                                {
                                    counter = 10;
                                    continue;
                                }

                                ObjectIdCollection selIdCollection3 = psr1.Status == PromptStatus.OK ? new ObjectIdCollection(psr1.Value.GetObjectIds()) : new ObjectIdCollection(); //выбранные

                                List<double> distances = new List<double>();

                                List<Point3d> pointTempColl = new List<Point3d>();
                                List<double> distances1 = new List<double>();
                                Teigha.Geometry.Vector3d der = default(Vector3d);

                                //Линий рядом нет - просто смещаем отметку
                                if (selIdCollection3.Count == 0)
                                {
                                    // With no line nearby, MoveMt shifts the mark for the current
                                    // placement number, and the next pass tests the new spot.
                                    Point3d ptDeltaTemp;
                                    RMMethods.RM.MoveMt(objectIdCollectionPoints[i], deltaX, deltaY, insertionNewStart, insertionNewEnd,
                                        frameTopLeft, frameBottomLeft, counter, rotateStart, rotateEnd, out ptDeltaTemp);

                                    if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                                    {
                                        MTextTemp.Location = ptDeltaTemp;
                                        // At placement 6 the shift is discarded. The mark goes
                                        // back to textPoint, takes errorColor and moves to the
                                        // hidden layer, and so does its anchor when one was found.
                                        // Example: a mark starting from counter 0 reaches this
                                        // point after five shifted placements failed.
                                        if (counter == 6)
                                        {
                                            MTextTemp.Color = errorColor;
                                            MTextTemp.Layer = noPrintLayerNameDefault;
                                            MTextTemp.Location = textPoint;
                                            if (!pointTempId.IsNull)
                                            {
                                                // The anchor is handled as an Entity, so both POINT
                                                // and INSERT anchors can be recolored and moved.
                                                Entity pointEnt = (Entity)pointTempId.GetObject(OpenMode.ForWrite);
                                                pointEnt.Color = errorColor;
                                                pointEnt.Layer = noPrintLayerNameDefault;
                                            }
                                            counter = 10;
                                        }

                                    }
                                    else if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                                    {
                                        // Same handling as the MText branch, for single-line text.
                                        TextTemp.Position = ptDeltaTemp;
                                        if (counter == 6)
                                        {
                                            TextTemp.Color = errorColor;
                                            TextTemp.Layer = noPrintLayerNameDefault;
                                            TextTemp.Position = textPoint;
                                            if (!pointTempId.IsNull)
                                            {
                                                Entity pointEnt = (Entity)pointTempId.GetObject(OpenMode.ForWrite);
                                                pointEnt.Color = errorColor;
                                                pointEnt.Layer = noPrintLayerNameDefault;
                                            }
                                            counter = 10;
                                        }
                                    }
                                    // Jumps back to the loop test without the line logic below.
                                    continue;
                                }

                                // Measures the distance from the mark center to the closest point
                                // of each linear object. The linear filter only returns these five
                                // types, so each index receives a distance and the indexes line up
                                // with selIdCollection3.
                                for (int r = 0; r < selIdCollection3.Count; r++)
                                {
                                    if (selIdCollection3[r].ObjectClass.DxfName == "POLYLINE" || selIdCollection3[r].ObjectClass.DxfName == "LWPOLYLINE"
                                        || selIdCollection3[r].ObjectClass.DxfName == "SPLINE" || selIdCollection3[r].ObjectClass.DxfName == "ARC")
                                    {
                                        Teigha.DatabaseServices.Curve crv = selIdCollection3[r].GetObject(OpenMode.ForRead) as Teigha.DatabaseServices.Curve;
                                        // extend is false, so the closest point lies on the curve
                                        // itself and not on its extension.
                                        Point3d cp = crv.GetClosestPointTo(markCenterPoint, false);
                                        double distTemp = markCenterPoint.DistanceTo(cp);
                                        distances.Insert(r, distTemp);
                                    }
                                    else if (selIdCollection3[r].ObjectClass.DxfName == "MLINE")
                                    {
                                        Teigha.DatabaseServices.Mline mlineTemp = selIdCollection3[r].GetObject(OpenMode.ForRead) as Teigha.DatabaseServices.Mline;
                                        distances.Insert(r, markCenterPoint.DistanceTo(mlineTemp.GetClosestPointTo(markCenterPoint, false, false)));
                                    }
                                }

                                // IndexOf returns the first index of the minimum, so a tie goes to
                                // the object earlier in the selection.
                                int indexMinDist = distances.IndexOf(distances.Min());

                                // The first derivative at the closest point gives the direction
                                // the mark will be turned to.
                                if (selIdCollection3[indexMinDist].ObjectClass.DxfName == "POLYLINE" || selIdCollection3[indexMinDist].ObjectClass.DxfName == "SPLINE"
                                        || selIdCollection3[indexMinDist].ObjectClass.DxfName == "ARC" || selIdCollection3[indexMinDist].ObjectClass.DxfName == "LWPOLYLINE")
                                {

                                    //Определяем  перпендикуляр
                                    Teigha.DatabaseServices.Curve crv = selIdCollection3[indexMinDist].GetObject(OpenMode.ForWrite) as Teigha.DatabaseServices.Curve;
                                    Point3d cp1 = crv.GetClosestPointTo(markCenterPoint, false);
                                    // GetFirstDerivative can throw at some points. An old-style
                                    // POLYLINE then skips this placement; the other types get a
                                    // replacement polyline from correctedPolyline and one more
                                    // try.
                                    try
                                    {
                                        der = crv.GetFirstDerivative(cp1);
                                    }
                                    catch (System.Exception)
                                    {
                                        if (selIdCollection3[indexMinDist].ObjectClass.DxfName == "POLYLINE")
                                        {
                                            // continue starts the next pass with counter already
                                            // advanced, so this placement is skipped and the mark
                                            // is not moved.
                                            continue;
                                        }
                                        //Если вызывается ошибка "не Могу посчитать в точке", создаем объект polyline
                                        Teigha.DatabaseServices.Polyline polyl = RMMethods.RM.correctedPolyline(selIdCollection3[indexMinDist]);
                                        try
                                        {
                                            der = polyl.GetFirstDerivative(cp1);
                                        }
                                        catch (System.Exception)
                                        {
                                            // If the replacement polyline also fails, this
                                            // placement is skipped in the same way.
                                            continue;
                                        }
                                    }
                                }
                                else if (selIdCollection3[indexMinDist].ObjectClass.DxfName == "MLINE")
                                {
                                    // For a multiline, the direction comes from the two vertices
                                    // nearest the mark center. Example: vertices at distances 4, 1
                                    // and 3 give the vector from the vertex at 1 to the vertex at
                                    // 3.
                                    Teigha.DatabaseServices.Mline mlineTempSh = selIdCollection3[indexMinDist].GetObject(OpenMode.ForRead) as Teigha.DatabaseServices.Mline;

                                    for (int i1 = 0; i1 < mlineTempSh.NumberOfVertices; i1++)
                                    {
                                        // Vertices and their distances are stored at matching
                                        // indexes so a minimum distance leads straight to its
                                        // vertex.
                                        pointTempColl.Insert(i1, mlineTempSh.VertexAt(i1));
                                        distances1.Insert(i1, markCenterPoint.DistanceTo(mlineTempSh.VertexAt(i1)));
                                    }

                                    int indexMinDist1 = distances1.IndexOf(distances1.Min());
                                    if (indexMinDist1 <= 0)
                                    {
                                        indexMinDist1 = indexMinDist1 * (-1);
                                    }

                                    Teigha.Geometry.Point3d valuet1 = pointTempColl[indexMinDist1];
                                    // The nearest vertex is removed from both lists so that the
                                    // second minimum is a different vertex.
                                    pointTempColl.RemoveAt(indexMinDist1);
                                    distances1.RemoveAt(indexMinDist1);

                                    indexMinDist1 = distances1.IndexOf(distances1.Min());
                                    if (indexMinDist1 <= 0)
                                    {
                                        indexMinDist1 = indexMinDist1 * (-1);
                                    }

                                    Teigha.Geometry.Point3d valuet2 = pointTempColl[indexMinDist1];
                                    der = (valuet2 - valuet1);
                                }

                                //Теперь определяем перемещение
                                //Вычисляем угол
                                double rotate1 = der.GetAngleTo(Teigha.Geometry.Vector3d.XAxis, -Teigha.Geometry.Vector3d.ZAxis);
                                //Корректируем переход через интервалы.
                                double rotate = RMMethods.RM.RotateAngleFixForEnot(rotate1);
                                //Наконец перемещаем точку вращения и вращаем.
                                Teigha.Geometry.Point3d textPointPlace = new Teigha.Geometry.Point3d();
                                // rotate1 is the angle of der counterclockwise from the X axis,
                                // because measuring from der to X about -Z equals measuring from X
                                // to der about +Z. Example: der (0, 1, 0) gives π/2. The value
                                // then goes through RotateAngleFixForEnot. The anchor found for
                                // the mark serves as pivot; when none was found (origin), the
                                // pivot is the candidate for the current placement:
                                // pointAtPlacement0 for placement 1 through pointAtPlacement5 for
                                // placement 6.
                                Point3d pointOfAssosiationTemp = new Point3d(0, 0, 0);
                                if (pointTempPoint != pointOfAssosiationTemp)
                                {
                                    pointOfAssosiationTemp = pointTempPoint;
                                }
                                else if (counter == 1)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement0;
                                }
                                else if (counter == 2)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement1;
                                }
                                else if (counter == 3)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement2;
                                }
                                else if (counter == 4)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement3;
                                }
                                else if (counter == 5)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement4;
                                }
                                else if (counter == 6)
                                {
                                    pointOfAssosiationTemp = pointAtPlacement5;
                                }

                                // The frame's bottom-left corner is rotated about the pivot and
                                // becomes the new insertion point, so the whole mark swings around
                                // the pivot. Example: corner (52, 30), pivot (50, 30) and rotate
                                // π/2 give (50, 32).
                                textPointPlace = frameBottomLeft.RotateBy(rotate, Teigha.Geometry.Vector3d.ZAxis, pointOfAssosiationTemp);

                                if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                                {
                                    // Location and rotation are set together so the turned frame
                                    // matches the new corner.
                                    MTextTemp.Location = textPointPlace;
                                    MTextTemp.Rotation = rotate;
                                }
                                else if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                                {
                                    TextTemp.Position = textPointPlace;
                                    TextTemp.Rotation = rotate;
                                }

                                // The frames are recomputed for the turned mark before it is
                                // tested.
                                RMMethods.RM.RamMtext(objectIdCollectionPoints[i], deltaX, deltaY, out ptTempColl, out ptTempColl1, out insertionNewStart,
                                    out insertionNewEnd, out frameBottomRight, out frameTopRight,
                                    out frameTopLeft, out frameBottomLeft, out pointAtPlacement4,
                                    out pointAtPlacement3, out pointAtPlacement2, out pointAtPlacement5,
                                    out pointAtPlacement1, out pointAtPlacement0, out markCenterPoint, out rotateStart, out rotateEnd);

                                //Проверяем повернутую отметку на пересечения
                                PromptSelectionResult psr2 = acEd.SelectCrossingPolygon(ptTempColl, filterNotHatch);
                                // As before, a non-OK result means the turned mark is clear, and
                                // it stays turned.
                                if (psr2.Status != PromptStatus.OK)
                                {
                                    counter = 10;
                                    continue;
                                }

                                ObjectIdCollection selIdCollection4 = new ObjectIdCollection(psr2.Value.GetObjectIds()); //выбранные

                                // An unpruned copy again, used if the turned mark is blocked only
                                // by listed blocks.
                                ObjectIdCollection selIdCollection5 = new ObjectIdCollection(); //для скрытия

                                // The mark and its anchor are removed from the obstacles, as in
                                // the unturned test.
                                if (selIdCollection4.Contains(objectIdCollectionPoints[i]))
                                {
                                    selIdCollection4.Remove(objectIdCollectionPoints[i]);
                                }
                                if (selIdCollection4.Contains(pointTempId))
                                {
                                    selIdCollection4.Remove(pointTempId);
                                }

                                foreach (ObjectId idSelCollection41 in selIdCollection4)
                                {
                                    selIdCollection5.Add(idSelCollection41);
                                }

                                if (selIdCollection4.Count > 0)
                                {
                                    RMMethods.RM.SelectionControlMethod(objectIdCollectionPoints[i], ptTempColl, ref selIdCollection4);
                                }

                                // Unlike the unturned test, an empty result after
                                // SelectionControlMethod accepts the turned mark at once, without
                                // hiding any blocks.
                                if (selIdCollection4.Count == 0)
                                {
                                    counter = 10;
                                    continue;
                                }

                                // The same pruning of listed blocks as above, again stepping r
                                // back after each removal.
                                for (int r = 0; r < selIdCollection4.Count; r++)
                                {
                                    if (selIdCollection4[r].ObjectClass.DxfName == "INSERT")
                                    {
                                        BlockReference blockTemp = selIdCollection4[r].GetObject(OpenMode.ForWrite) as BlockReference;
                                        string blockName1 = blockTemp.Name;
                                        if (blocksToHideNames.Contains(blockName1))
                                        {
                                            selIdCollection4.RemoveAt(r);
                                            r--;
                                        }
                                    }
                                }

                                // Only listed blocks blocked the turned mark. They move to the
                                // hidden layer, and the mark keeps its new rotation.
                                if (selIdCollection4.Count == 0)
                                {
                                    for (int r = 0; r < selIdCollection5.Count; r++)
                                    {
                                        if (selIdCollection5[r].ObjectClass.DxfName == "INSERT")
                                        {
                                            BlockReference blockTemp = selIdCollection5[r].GetObject(OpenMode.ForWrite) as BlockReference;
                                            string blockName1 = blockTemp.Name;
                                            if (blocksToHideNames.Contains(blockName1))
                                            {
                                                blockTemp.Layer = noPrintLayerNameDefault;
                                            }
                                        }
                                    }
                                    counter = 10;
                                    continue;
                                }

                                //Поворот не помог - возвращаем отметку и смещаем ее
                                if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                                {
                                    // Turning did not clear the frame. The mark takes back its
                                    // original rotation and the unturned corner saved in
                                    // pointMoveTemp at the start of this pass.
                                    MTextTemp.Rotation = rotateTemp;
                                    MTextTemp.Location = pointMoveTemp;
                                }
                                else if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                                {
                                    TextTemp.Position = pointMoveTemp;
                                    TextTemp.Rotation = rotateTemp;
                                }

                                // The frames must describe the restored mark, because MoveMt works
                                // from the start and end data and frame corners produced here.
                                RMMethods.RM.RamMtext(objectIdCollectionPoints[i], deltaX, deltaY, out ptTempColl, out ptTempColl1, out insertionNewStart,
                                    out insertionNewEnd, out frameBottomRight, out frameTopRight,
                                    out frameTopLeft, out frameBottomLeft, out pointAtPlacement4,
                                    out pointAtPlacement3, out pointAtPlacement2, out pointAtPlacement5,
                                    out pointAtPlacement1, out pointAtPlacement0, out markCenterPoint, out rotateStart, out rotateEnd);

                                //У одной точки с которой работаем определяем окружающие точки:
                                Point3d ptDeltaTemp1;
                                // MoveMt takes the placement number and returns the shifted
                                // insertion point in ptDeltaTemp1.
                                RMMethods.RM.MoveMt(objectIdCollectionPoints[i], deltaX, deltaY, insertionNewStart, insertionNewEnd,
                                    frameTopLeft, frameBottomLeft, counter, rotateStart, rotateEnd, out ptDeltaTemp1);

                                if (objectTempMark.ObjectId.ObjectClass.DxfName == "MTEXT")
                                {
                                    // Placement 6 flags the mark instead of shifting it, just as
                                    // in the no-line branch.
                                    if (counter == 6)
                                    {
                                        MTextTemp.Color = errorColor;
                                        MTextTemp.Layer = noPrintLayerNameDefault;
                                        MTextTemp.Location = textPoint;
                                        if (!pointTempId.IsNull)
                                        {
                                            Entity pointEnt = (Entity)pointTempId.GetObject(OpenMode.ForWrite);
                                            pointEnt.Color = errorColor;
                                            pointEnt.Layer = noPrintLayerNameDefault;
                                        }
                                        counter = 10;
                                    }
                                    else
                                    {
                                        // The shifted spot is tested on the next pass.
                                        MTextTemp.Location = ptDeltaTemp1;
                                    }

                                }
                                else if (objectTempMark.ObjectId.ObjectClass.DxfName == "TEXT")
                                {
                                    if (counter == 6)
                                    {
                                        TextTemp.Color = errorColor;
                                        TextTemp.Layer = noPrintLayerNameDefault;
                                        TextTemp.Position = textPoint;
                                        if (!pointTempId.IsNull)
                                        {
                                            Entity pointEnt = (Entity)pointTempId.GetObject(OpenMode.ForWrite);
                                            pointEnt.Color = errorColor;
                                            pointEnt.Layer = noPrintLayerNameDefault;
                                        }
                                        counter = 10;
                                    }
                                    else
                                    {
                                        TextTemp.Position = ptDeltaTemp1;
                                    }
                                }

                                // Both holders are checked because only one of them was assigned
                                // this mark; the other keeps whatever object it last held.
                                if (MTextTemp.Color == errorColor || TextTemp.Color == errorColor)
                                {
                                    counter = 10;
                                }
                            }
                        }
                        else
                        {
                            // No obstacles remained after SelectionControlMethod, so the current
                            // spot is accepted.
                            counter = 10;
                        }
                    }

                    // Progress advances once per mark, whether it was settled, turned, shifted or
                    // flagged.
                    pm.MeterProgress();
                    System.Windows.Forms.Application.DoEvents();
                    // Committing per mark makes this mark's final position visible to the crossing
                    // selections made for the next mark.
                    tr.Commit();
                }
                #endregion
            }

            // Reached after all marks are done or after a cancellation break.
            pm.Stop();
            System.Windows.Forms.Application.DoEvents();
            // Removes the filter at the end of the command.
            System.Windows.Forms.Application.RemoveMessageFilter(filter);
            acEd.WriteMessage("Программа окончила работу.");
        }
    }
}
