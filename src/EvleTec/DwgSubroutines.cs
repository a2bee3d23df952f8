/*
 * Runs the Coordinate Extractor drawing commands. One applies display settings to existing point
 * blocks, one places numbered point blocks with a jig, one generates them along selected
 * lightweight polylines, and one exports every point block to a GSI16 or delimited text file and
 * to a drawing table. All commands are static and share the static Enabled flag and
 * CoordExSettings object, which only the constructor sets, so an instance must be created first;
 * until then Enabled is false and every command returns at once. Each command works on the active
 * document through transactions. The three commands that place or read points first commit
 * CoordEx_SetEnvironment in a transaction of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Teigha.Geometry;

namespace EvleTec
{
    /// <summary>
    /// Ties the settings lifetime to the instance: construction loads the settings file named in
    /// the application settings, and Dispose saves the application settings. The commands
    /// themselves keep no per-instance state.
    /// </summary>
    public class DwgSubroutines : IDisposable
    {
        /// <summary>
        /// Gate checked at the top of each command; the constructor is its only writer, so it stays
        /// false until an instance exists.
        /// </summary>
        private static bool Enabled;
        /// <summary>
        /// Shared by every command for block name, layer, attribute tags, numbering and export
        /// options; replaced each time an instance is constructed.
        /// </summary>
        public static CoordExSettingsData CoordExSettings { get; set; }

        #region Constructors and destructors 
        /// <summary>
        /// Must run before any command works, since it sets the static flag and the shared
        /// settings; a second instance reloads both.
        /// </summary>
        public DwgSubroutines(bool enabled)
        {
            Enabled = enabled;
            // Settings are resolved relative to the folder of the running assembly, then the file
            // named in the user's application settings is opened.
            CoordExSettings = new CoordExSettingsData(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            CoordExSettings.Open(Properties.Settings.Default.CoordEx_CurrentSettingsFile);
        }

        public void Dispose()
        {
            // Persists the application settings, such as the settings file name the constructor
            // read, so any change to them survives into the next session.
            Properties.Settings.Default.Save();
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Shows the settings dialog, then brings every matching point block in line with the code
        /// and station visibility flags. The selection filter and tags are read after the dialog
        /// closes.
        /// </summary>
        public static void CEX3_SETTINGS()
        {
            if (!Enabled) return;

            Dlg_CoordExSett dlg = new Dlg_CoordExSett();
            Bricscad.ApplicationServices.Application.ShowModalWindow(Bricscad.ApplicationServices.Application.MainWindow.Handle, dlg, true);

            // Set visibility of attributes not directly related to the position (code, station or axis value)
            Bricscad.ApplicationServices.Document doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Teigha.DatabaseServices.Database db = doc.Database;
            Bricscad.EditorInput.Editor ed = doc.Editor;

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Matches only block references with the configured block name that also sit on
                // the configured layer; SelectAll searches the whole drawing without prompting.
                var filter = new Bricscad.EditorInput.SelectionFilter(new Teigha.DatabaseServices.TypedValue[] {
                        new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.Operator, "<AND"),   // <AND
                        new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.BlockName, CoordExSettings.BlockName),   // Block name
                        new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.LayerName, CoordExSettings.Layer), // Layer name
                        new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.Operator, "AND>")    // AND>
                    });
                Bricscad.EditorInput.PromptSelectionResult selectedBlockReferences = ed.SelectAll(filter);

                // When nothing matches, the status is not OK and the transaction commits with no
                // changes.
                if (selectedBlockReferences.Status == Bricscad.EditorInput.PromptStatus.OK)
                {
                    foreach (Bricscad.EditorInput.SelectedObject obj in selectedBlockReferences.Value)
                    {
                        Teigha.DatabaseServices.BlockReference ptBlkRef = (Teigha.DatabaseServices.BlockReference)tr.GetObject(obj.ObjectId, Teigha.DatabaseServices.OpenMode.ForRead);
                        Teigha.DatabaseServices.AttributeReference attribRef = ptBlkRef.GetAttributeReference(tr, CoordExSettings.CodeTag, Teigha.DatabaseServices.OpenMode.ForRead);
                        if (attribRef != null)
                        {
                            // Invisible equal to the visible flag means the attribute shows the
                            // opposite of the setting; for example, CodeVisible true with
                            // Invisible true is flipped to Invisible false. Only then is it
                            // upgraded to write, so attributes that already match stay opened for
                            // read.
                            if (attribRef.Invisible == CoordExSettings.CodeVisible)
                            {
                                attribRef.UpgradeOpen();
                                attribRef.Invisible = !CoordExSettings.CodeVisible;
                            }
                        }
                        // Same check for the station attribute; a block lacking one of the two
                        // tags is skipped for that tag only.
                        attribRef = ptBlkRef.GetAttributeReference(tr, CoordExSettings.StationOnAxisTag, Teigha.DatabaseServices.OpenMode.ForRead);
                        if (attribRef != null)
                        {
                            if (attribRef.Invisible == CoordExSettings.StationOnAxisVisible)
                            {
                                attribRef.UpgradeOpen();
                                attribRef.Invisible = !CoordExSettings.StationOnAxisVisible;
                            }
                        }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Places point blocks one at a time with a jig. Each block gets the next ID from the
        /// starting number, plus the code and point type asked once up front. The loop ends when a
        /// jig is cancelled.
        /// </summary>
        public static void CEX3_COORDINATE_POINT()
        {
            if (!Enabled) return;

            Bricscad.ApplicationServices.Document doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Teigha.DatabaseServices.Database db = doc.Database;
            Bricscad.EditorInput.Editor ed = doc.Editor;

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Committed on its own before any prompt, so whatever CoordEx_SetEnvironment
                // writes is kept even if the user cancels later.
                db.CoordEx_SetEnvironment(tr);
                tr.Commit();
            }

            Bricscad.EditorInput.PromptStringOptions pso_startingNumber = new Bricscad.EditorInput.PromptStringOptions("\nEnter point starting number ( 1, A1, 1A, A, A1B): ")
            {
                DefaultValue = "1"
            };
            Bricscad.EditorInput.PromptResult pr_startingNumber = ed.GetString(pso_startingNumber);
            // Cancelling the starting number ends the command; the later prompts fall back to
            // defaults instead.
            if (pr_startingNumber.Status != Bricscad.EditorInput.PromptStatus.OK) return;

            string positionAttributeValue = ((int)PointType.Center).ToString();
            string codeAttributeValue = "";

            Bricscad.EditorInput.PromptKeywordOptions pos_pointType = new Bricscad.EditorInput.PromptKeywordOptions("\nSelect point type: ");
            pos_pointType.AllowNone = false;
            pos_pointType.Keywords.Add("Axis");
            pos_pointType.Keywords.Add("Boundary");
            pos_pointType.Keywords.Add("Center");
            pos_pointType.Keywords.Default = "Center";
            Bricscad.EditorInput.PromptResult pr_pointType = ed.GetKeywords(pos_pointType);

            // Any non-OK status, such as a cancel, keeps the Center default. Otherwise the first
            // letter of the keyword picks the type, which is stored in the attribute as its enum
            // number; for example, Axis becomes "2".
            if (pr_pointType.Status == Bricscad.EditorInput.PromptStatus.OK)
            {
                switch (pr_pointType.StringResult.Substring(0, 1))
                {
                    case "A":
                        {
                            positionAttributeValue = ((int)PointType.Axis).ToString();
                            break;
                        }
                    case "B":
                        {
                            positionAttributeValue = ((int)PointType.Boundary).ToString();
                            break;
                        }
                    case "C":
                        {
                            positionAttributeValue = ((int)PointType.Center).ToString();
                            break;
                        }
                }
            }

            Bricscad.EditorInput.PromptStringOptions pso_codeAttributeValue = new Bricscad.EditorInput.PromptStringOptions("\nEnter point code: ");
            Bricscad.EditorInput.PromptResult pr_codeAttributeValue = ed.GetString(pso_codeAttributeValue);
            // A cancelled code prompt leaves the code empty rather than stopping the command.
            if (pr_codeAttributeValue.Status == Bricscad.EditorInput.PromptStatus.OK)
            {
                codeAttributeValue = pr_codeAttributeValue.StringResult;
            }

            // Starting numbering handling
            int number = CoordExExtensions.GetStartNumbering(pr_startingNumber.StringResult, out string numPref, out string numSuff);
            // GetStartNumbering splits the starting ID into prefix, integer and suffix. With
            // prefix P, number n and suffix S, the placed blocks get IDs PnS, P(n+1)S and so on.
            bool keepAdding = true;
            while (keepAdding)
            {
                // Each placement has its own transaction, so every accepted block is committed
                // before the next jig, and a cancel discards only the block being dragged.
                using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The block definition is looked up by the configured name on every pass of
                    // the loop.
                    Teigha.DatabaseServices.ObjectId blkDefId = ((Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead))[CoordExSettings.BlockName];
                    Teigha.DatabaseServices.BlockTableRecord blockDef = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(blkDefId, Teigha.DatabaseServices.OpenMode.ForRead);

                    // Built at the origin with the configured uniform scale; the jig moves it to
                    // the picked point before it is added to the database.
                    Teigha.DatabaseServices.BlockReference blockRef = new Teigha.DatabaseServices.BlockReference(new Point3d(), blkDefId)
                    {
                        ScaleFactors = new Scale3d(CoordExSettings.BlockRefScale)
                    };
                    blockRef.SetDatabaseDefaults();
                    if (BlockMovingJig.Jig(blockRef, "\nPick point location: "))
                    {
                        // Appended to the space GetCurrentSpace returns and registered with the
                        // transaction before its attributes are created from the definition, so
                        // the attribute references belong to a block already in the database.
                        db.GetCurrentSpace(tr, Teigha.DatabaseServices.OpenMode.ForWrite).AppendEntity(blockRef);
                        tr.AddNewlyCreatedDBObject(blockRef, true);

                        blockRef.NewBlockRefAppendAttribFromBlockDef(tr, blockDef);
                        // The ID is prefix, counter and suffix joined; station is left empty, and
                        // the position attribute gets the chosen type number.
                        blockRef.CoordEx_SetBlockRefAttribRefsValues(tr, (numPref + number.ToString() + numSuff), codeAttributeValue, "", positionAttributeValue);

                        // Incremented only after an accepted placement, so a cancelled jig uses up
                        // no number.
                        number++;
                        tr.Commit();
                    }
                    else
                    {
                        // A cancelled jig leaves the block outside the database, so it is disposed
                        // here and the transaction aborted; this is the only way out of the loop.
                        keepAdding = false;
                        blockRef.Dispose();
                        tr.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// How polyline points are placed: at vertices, at every fixed interval, or both merged
        /// into one sorted set.
        /// </summary>
        private enum PositioningMode
        {
            Vertex,
            Measure,
            MeasureWithVertex
        }

        /// <summary>
        /// Written as its integer text into the type attribute of each point block, e.g. Boundary
        /// as "1".
        /// </summary>
        private enum PointType
        {
            Boundary = 1,
            Axis = 2,
            Center = 3
        }

        /// <summary>
        /// Normal IDs count up from a starting ID; Station IDs are built from the point's station
        /// along the polyline.
        /// </summary>
        private enum PointNumberingMode
        {
            Normal = 0,
            Station = 1
        }

        /// <summary>
        /// Collects candidate points along selected lightweight polylines, then syncs the point
        /// blocks lying on them. A block within 0.0001 of a candidate is updated and reused, new
        /// blocks are inserted for the remaining candidates, and leftover blocks on those polylines
        /// are erased. The points list and the ID counter run on across all selected polylines in
        /// selection order.
        /// </summary>
        public static void CEX3_COORDINATE_POLYLINE()
        {
            if (!Enabled) return;

            Bricscad.ApplicationServices.Document doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Teigha.DatabaseServices.Database db = doc.Database;
            Bricscad.EditorInput.Editor ed = doc.Editor;

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.CoordEx_SetEnvironment(tr);
                tr.Commit();
            }

            // Default options
            PositioningMode posMod = PositioningMode.Vertex;
            double measuringInterval = 100d;
            string startNumber = "1";
            string codeAttributeValue = "";
            PointType posAttVal = PointType.Boundary;
            string stationOnAxisValue = string.Empty;
            string stationIDPrefix = string.Empty;
            // Overwritten when Normal numbering asks for the starting ID; pref and suff go unused
            // under Station numbering.
            int number = CoordExExtensions.GetStartNumbering(startNumber, out string pref, out string suff);
            PointNumberingMode numbering = PointNumberingMode.Normal;
            int stationPrecision = CoordExSettings.IDOnAxisPrecision;
            double statOffset = 0d;
            // Decimal places passed to GetStationNumber: 3 for the "0+000" stationing style and 2
            // for any other style.
            int decPlaces = CoordExSettings.StationingStyle == "0+000" ? 3 : 2;
            // Accumulates candidates from every selected polyline before any block is touched.
            List<CoordExPoint_StringNumber> points = new List<CoordExPoint_StringNumber>();

            Bricscad.EditorInput.PromptKeywordOptions pos_positioningMode = new Bricscad.EditorInput.PromptKeywordOptions("\nSelect positioning mode: ");
            pos_positioningMode.Keywords.Add("Vertex");
            pos_positioningMode.Keywords.Add("Measure");
            pos_positioningMode.Keywords.Add("measure With vertex");
            pos_positioningMode.AllowArbitraryInput = true;
            pos_positioningMode.AllowNone = true;
            pos_positioningMode.Keywords.Default = "Vertex";
            Bricscad.EditorInput.PromptResult pr_positioningMode = ed.GetKeywords(pos_positioningMode);

            // Cancelling this or any later prompt ends the command before anything is selected or
            // changed, though the environment commit above stays.
            if (pr_positioningMode.Status != Bricscad.EditorInput.PromptStatus.OK) return;

            // A capital W, wherever it stands, picks "measure With vertex"; else the first letter
            // is checked. Arbitrary input is allowed, so text that matches no case leaves the
            // Vertex default in place.
            string keyword = pr_positioningMode.StringResult;
            keyword = keyword.Substring(Math.Max(keyword.IndexOf('W'), 0), 1);
            switch (keyword)
            {
                case "V":
                    posMod = PositioningMode.Vertex;
                    break;
                case "M":
                    posMod = PositioningMode.Measure;
                    break;
                case "W":
                    posMod = PositioningMode.MeasureWithVertex;
                    break;
            }

            // The interval is asked for only in the two measuring modes. Zero and negative values
            // are refused, so the stepping loops below always advance.
            if (posMod is PositioningMode.Measure or PositioningMode.MeasureWithVertex)
            {
                Bricscad.EditorInput.PromptDoubleOptions pdo_mInterval = new Bricscad.EditorInput.PromptDoubleOptions("\nSegment length: ")
                {
                    DefaultValue = measuringInterval,
                    UseDefaultValue = true,
                    AllowZero = false,
                    AllowNegative = false,
                    AllowNone = true
                };
                Bricscad.EditorInput.PromptDoubleResult pdr_mInterval = ed.GetDouble(pdo_mInterval);
                if (pdr_mInterval.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                measuringInterval = pdr_mInterval.Value;
            }

            Bricscad.EditorInput.PromptKeywordOptions pos_pointType = new Bricscad.EditorInput.PromptKeywordOptions("\nSelect point type: ");
            pos_pointType.AllowNone = true;
            pos_pointType.Keywords.Add("Axis");
            pos_pointType.Keywords.Add("Boundary");
            pos_pointType.Keywords.Add("Center");
            // Boundary is the default type here, where the single point command defaults to
            // Center.
            pos_pointType.Keywords.Default = "Boundary";
            Bricscad.EditorInput.PromptResult pr_pointType = ed.GetKeywords(pos_pointType);

            if (pr_pointType.Status != Bricscad.EditorInput.PromptStatus.OK) return;

            // The first letter selects the type; only Axis goes on to ask for a start station and
            // a numbering mode.
            keyword = pr_pointType.StringResult.Substring(0, 1);
            switch (keyword)
            {
                case "A":
                    posAttVal = PointType.Axis;
                    break;
                case "B":
                    posAttVal = PointType.Boundary;
                    break;
                case "C":
                    posAttVal = PointType.Center;
                    break;
            }

            if (posAttVal == PointType.Axis)
            {
                // The start station is added to every distance along the polyline, so a value of
                // 1000 makes the first vertex read station 1000.
                Bricscad.EditorInput.PromptDoubleOptions pdo_mOffset = new Bricscad.EditorInput.PromptDoubleOptions("\nEnter point station beginning value: ")
                {
                    DefaultValue = statOffset,
                    UseDefaultValue = true,
                    AllowNone = true,
                    AllowNegative = false
                };
                Bricscad.EditorInput.PromptDoubleResult pdr_mOffset = ed.GetDouble(pdo_mOffset);
                if (pdr_mOffset.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                statOffset = pdr_mOffset.Value;


                Bricscad.EditorInput.PromptKeywordOptions pos_numbering = new Bricscad.EditorInput.PromptKeywordOptions("\nSelect ID numbering mode: ");
                pos_numbering.AllowNone = true;
                pos_numbering.Keywords.Add("Station");
                pos_numbering.Keywords.Add("Normal");
                pos_numbering.Keywords.Default = "Station";
                Bricscad.EditorInput.PromptResult pr_numbering = ed.GetKeywords(pos_numbering);

                if (pr_numbering.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                // Station numbering can be picked only for Axis points; every other type keeps
                // Normal numbering.
                numbering = pr_numbering.StringResult.StartsWith("S") ? PointNumberingMode.Station : PointNumberingMode.Normal;
            }

            // Normal numbering asks for a starting ID and re-splits it. Station numbering asks
            // only for a prefix, which goes in front of each station ID.
            if (numbering == PointNumberingMode.Normal)
            {
                Bricscad.EditorInput.PromptStringOptions pso_startNumber = new Bricscad.EditorInput.PromptStringOptions("\nEnter point starting ID (1, A1, 1A, A, A1B): ")
                {
                    DefaultValue = startNumber,
                    UseDefaultValue = true
                };
                Bricscad.EditorInput.PromptResult pr_startNumber = ed.GetString(pso_startNumber);
                if (pr_startNumber.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                startNumber = pr_startNumber.StringResult;
                number = CoordExExtensions.GetStartNumbering(startNumber, out pref, out suff);
            }
            else
            {
                Bricscad.EditorInput.PromptStringOptions pso_prefixNumber = new Bricscad.EditorInput.PromptStringOptions("\nEnter ID prefix for stationing (A, B, ...): ")
                {
                    DefaultValue = "",
                    UseDefaultValue = true
                };
                Bricscad.EditorInput.PromptResult pr_prefixNumber = ed.GetString(pso_prefixNumber);
                if (pr_prefixNumber.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                stationIDPrefix = pr_prefixNumber.StringResult;
            }

            Bricscad.EditorInput.PromptStringOptions pso_codeAttributeValue = new Bricscad.EditorInput.PromptStringOptions("\nEnter point code: ");
            Bricscad.EditorInput.PromptResult pr_codeAttributeValue = ed.GetString(pso_codeAttributeValue);
            // Unlike in the single point command, cancelling the code prompt here ends the
            // command.
            if (pr_codeAttributeValue.Status != Bricscad.EditorInput.PromptStatus.OK) return;

            codeAttributeValue = pr_codeAttributeValue.StringResult;

            // Only lightweight polylines can be picked; AllowDuplicates false keeps each polyline
            // in the selection once.
            Bricscad.EditorInput.SelectionFilter filter = new Bricscad.EditorInput.SelectionFilter(new Teigha.DatabaseServices.TypedValue[] {
                new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.Start, "LWPOLYLINE")
            });

            Bricscad.EditorInput.PromptSelectionOptions pso = new Bricscad.EditorInput.PromptSelectionOptions
            {
                MessageForAdding = "\nSelect polylines: ",
                MessageForRemoval = "\nDeselect polylines: ",
                AllowDuplicates = false
            };
            Bricscad.EditorInput.PromptSelectionResult psr = ed.GetSelection(pso, filter);

            if (psr.Status != Bricscad.EditorInput.PromptStatus.OK) return;

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                Teigha.DatabaseServices.BlockTableRecord space = db.GetCurrentSpace(tr, Teigha.DatabaseServices.OpenMode.ForRead);

                // Point blocks already lying on any selected polyline, keyed by id. Entries are
                // removed as they are reused, and those still left at the end are erased.
                Dictionary<Teigha.DatabaseServices.ObjectId, Point3d> alreadyExist = new Dictionary<Teigha.DatabaseServices.ObjectId, Point3d>();

                foreach (Bricscad.EditorInput.SelectedObject obj in psr.Value)
                {
                    Teigha.DatabaseServices.Polyline polyline = (Teigha.DatabaseServices.Polyline)tr.GetObject(obj.ObjectId, Teigha.DatabaseServices.OpenMode.ForRead);

                    foreach (KeyValuePair<Teigha.DatabaseServices.ObjectId, Point3d> item in polyline.CoordEx_GetBlkRefIDsPositionsOnPolyline(tr))
                    {
                        // A block found on two selected polylines is recorded once, with the
                        // position reported for the first of them.
                        if (!alreadyExist.ContainsKey(item.Key))
                        {
                            alreadyExist.Add(item.Key, item.Value);
                        }
                    }

                    if (posMod == PositioningMode.Vertex)
                    {
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            Point3d location = polyline.GetPoint3dAt(i);
                            // Distance from the polyline start to this vertex, plus the start
                            // station.
                            var onAxisValue = polyline.GetDistAtPoint(location) + statOffset;

                            // Station IDs come from the unscaled distance. Normal IDs take a
                            // counter value right here, before the duplicate test below.
                            string pointNumber
                                = numbering == PointNumberingMode.Station
                                ? stationIDPrefix + onAxisValue.GetStationNumber(stationPrecision, decPlaces)
                                : pref + number++.ToString() + suff;

                            // Only Axis points get a station text, scaled by the configured
                            // multiplier and formatted to the configured precision. For other
                            // types, stationOnAxisValue keeps its empty initial value.
                            if (posAttVal == PointType.Axis)
                            {
                                onAxisValue *= CoordExSettings.StationOnAxisMultiplier;
                                stationOnAxisValue = onAxisValue.AsString(CoordExSettings.StationOnAxisPrecision);
                            }
                            CoordExPoint_StringNumber point = new CoordExPoint_StringNumber(pointNumber, location, codeAttributeValue, ((int)posAttVal).ToString(), stationOnAxisValue);

                            // Axis points are kept even when equal to an earlier one. Other types
                            // are dropped when the list already holds an equal point, as decided
                            // by the point type's equality.
                            if (posAttVal == PointType.Axis)
                            {
                                points.Add(point);
                            }
                            else if (!points.Contains(point))
                            {
                                points.Add(point);
                            }
                            else
                            {
                                // Reached only by non-Axis types, which always use Normal
                                // numbering. It gives back the counter value taken above, so the
                                // next point reuses it.
                                number--;
                            }
                        }
                    }
                    else if (posMod == PositioningMode.Measure)
                    {
                        // Picks the first measuring distance so stations land on multiples of the
                        // interval. The start station is reduced by the interval until it is zero
                        // or below, and the magnitude of the result is the offset. With start 250
                        // and interval 100 it goes 150, 50, -50, so the first point is 50 along
                        // the polyline, at station 300; with start 200 it ends at 0.
                        double startLengthMeasure = statOffset;
                        while (startLengthMeasure > 0)
                        {
                            startLengthMeasure -= measuringInterval;
                        }
                        startLengthMeasure = Math.Abs(startLengthMeasure);
                        double len = polyline.Length;
                        // The test is strictly less than the length, so the polyline's end point
                        // is never measured, and a polyline shorter than the offset gets no points
                        // at all.
                        for (double m = startLengthMeasure; m < len; m += measuringInterval)
                        {
                            double param = polyline.GetParameterAtDistance(m);
                            Point3d location = polyline.GetPointAtParameter(param);
                            // The station is read back from the placed point, so it equals m plus
                            // the start station up to rounding.
                            var onAxisValue = polyline.GetDistAtPoint(location) + statOffset;
                            string pointNumber
                                = numbering == PointNumberingMode.Station
                                ? stationIDPrefix + onAxisValue.GetStationNumber(stationPrecision, decPlaces)
                                : pref + number++.ToString() + suff;

                            if (posAttVal == PointType.Axis)
                            {
                                onAxisValue *= CoordExSettings.StationOnAxisMultiplier;
                                stationOnAxisValue = onAxisValue.AsString(CoordExSettings.StationOnAxisPrecision);
                            }

                            CoordExPoint_StringNumber point = new CoordExPoint_StringNumber(pointNumber, location, codeAttributeValue, ((int)posAttVal).ToString(), stationOnAxisValue);

                            if (posAttVal == PointType.Axis)
                            {
                                points.Add(point);
                            }
                            else if (!points.Contains(point))
                            {
                                points.Add(point);
                            }
                            else
                            {
                                number--;
                            }
                        }
                    }
                    else if (posMod == PositioningMode.MeasureWithVertex)
                    {
                        // Vertex distances are merged with the measured ones. Contains compares
                        // exact doubles, so a measured distance is dropped only when it equals a
                        // vertex distance exactly, and Sort orders the union along the polyline.
                        List<double> allLengths = polyline.GetDistancesAtVertexes();

                        double startLengthMeasure = statOffset;
                        while (startLengthMeasure > 0)
                        {
                            startLengthMeasure -= measuringInterval;
                        }
                        startLengthMeasure = Math.Abs(startLengthMeasure);
                        double len = polyline.Length;
                        for (double m = startLengthMeasure; m < len; m += measuringInterval)
                        {
                            if (!allLengths.Contains(m)) allLengths.Add(m);
                        }
                        allLengths.Sort();

                        foreach (double item in allLengths)
                        {
                            double param = polyline.GetParameterAtDistance(item);
                            Point3d location = polyline.GetPointAtParameter(param);
                            // Here the station comes straight from the merged distance instead of
                            // being read back from the placed point.
                            var onAxisValue = item + statOffset;
                            string pointNumber
                                = numbering == PointNumberingMode.Station
                                ? stationIDPrefix + onAxisValue.GetStationNumber(stationPrecision, decPlaces)
                                : pref + number++.ToString() + suff;

                            if (posAttVal == PointType.Axis)
                            {
                                onAxisValue *= CoordExSettings.StationOnAxisMultiplier;
                                stationOnAxisValue = onAxisValue.AsString(CoordExSettings.StationOnAxisPrecision);
                            }

                            CoordExPoint_StringNumber point = new CoordExPoint_StringNumber(pointNumber, location, codeAttributeValue, ((int)posAttVal).ToString(), stationOnAxisValue);

                            if (posAttVal == PointType.Axis)
                            {
                                points.Add(point);
                            }
                            else if (!points.Contains(point))
                            {
                                points.Add(point);
                            }
                            else
                            {
                                number--;
                            }
                        }
                    }
                }

                // When nothing was collected, no block definition is looked up and the space stays
                // read-only.
                if (points.Count > 0)
                {
                    Teigha.DatabaseServices.ObjectId blkDefId = ((Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead))[CoordExSettings.BlockName];
                    Teigha.DatabaseServices.BlockTableRecord blockDef = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(blkDefId, Teigha.DatabaseServices.OpenMode.ForRead);
                    // Opened for write only now, because new blocks may be inserted into it below.
                    space.UpgradeOpen();

                    foreach (CoordExPoint_StringNumber point in points)
                    {
                        bool reused = false;
                        // The first recorded block within 0.0001 of the point is rewritten with
                        // its ID, code, station and type and taken off the list, so each existing
                        // block is reused at most once. The break ends the scan right after the
                        // removal, so enumeration does not continue over the changed dictionary.
                        foreach (KeyValuePair<Teigha.DatabaseServices.ObjectId, Point3d> item in alreadyExist)
                        {
                            if (item.Value.DistanceTo(point.Position) < 0.0001)
                            {
                                Teigha.DatabaseServices.BlockReference ptBlkRef = (Teigha.DatabaseServices.BlockReference)tr.GetObject(item.Key, Teigha.DatabaseServices.OpenMode.ForWrite);
                                ptBlkRef.CoordEx_SetBlockRefAttribRefsValues(
                                    tr,
                                    point.Number,
                                    point.Code,
                                    point.Station,
                                    point.Type);
                                alreadyExist.Remove(item.Key);
                                reused = true;
                                break;
                            }
                        }

                        if (!reused)
                        {
                            // No recorded block sits at this point, so a new one is inserted into
                            // the current space.
                            db.CoordEx_InsertBlockReference(tr, space, blockDef, point.Position, point.Number, point.Code, point.Station, point.Type);
                        }
                    }
                }

                // Blocks on the selected polylines that matched no candidate are deleted; when no
                // candidates were collected, all of them go.
                foreach (Teigha.DatabaseServices.ObjectId id in alreadyExist.Keys)
                {
                    Teigha.DatabaseServices.BlockReference ptBlkRef = (Teigha.DatabaseServices.BlockReference)tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForWrite);
                    ptBlkRef.Erase();
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Reads every point block in the current space and orders them with integer IDs first. It
        /// then optionally writes them to a GSI16 or text file, and optionally places a table of
        /// them, warning about repeated IDs. Exceptions derived from SystemException are shown in a
        /// message box instead of propagating.
        /// </summary>
        public static void CEX3_EXTRACT()
        {
            if (!Enabled) return;

            //Set settings to database
            Bricscad.ApplicationServices.Document doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Teigha.DatabaseServices.Database db = doc.Database;
            Bricscad.EditorInput.Editor ed = doc.Editor;
            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.CoordEx_SetEnvironment(tr);
                // The table style is set up and committed with the environment before the reading
                // transaction starts; it is fetched again when the table is built.
                db.CoordEx_SetTableStyle(tr);
                tr.Commit();
            }

            try
            {
                // Get data from points into integer and string lists (divided lists to be able to sort them afterwards)
                using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Teigha.DatabaseServices.BlockTableRecord space = db.GetCurrentSpace(tr, Teigha.DatabaseServices.OpenMode.ForRead);
                    Teigha.DatabaseServices.ObjectIdCollection allItems = space.CoordEx_GetBlkRefIDs(tr);

                    // Returning inside the using leaves the transaction uncommitted, so disposing
                    // it rolls it back; the same holds for the later returns in this block.
                    if (allItems.Count == 0) return;

                    List<CoordExPoint_IntNumber> pointIntNumbers = new List<CoordExPoint_IntNumber>();
                    List<CoordExPoint_StringNumber> pointStringNumbers = new List<CoordExPoint_StringNumber>();

                    foreach (Teigha.DatabaseServices.ObjectId id in allItems)
                    {
                        var ptBlkRef = (Teigha.DatabaseServices.BlockReference)tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                        var ptRefAttrVals = ptBlkRef.GetAllAttribRefValues(tr);

                        // Missing tags fall back to an empty ID, code and station, and to the
                        // Center type number.
                        var pointNumber = ptRefAttrVals.ContainsKey(CoordExSettings.IDTag) ? ptRefAttrVals[CoordExSettings.IDTag] : "";
                        var pointCode = ptRefAttrVals.ContainsKey(CoordExSettings.CodeTag) ? ptRefAttrVals[CoordExSettings.CodeTag] : "";
                        var pointType = ptRefAttrVals.ContainsKey(CoordExExtensions.TypeTag) ? ptRefAttrVals[CoordExExtensions.TypeTag] : ((int)PointType.Center).ToString();
                        var pointStation = ptRefAttrVals.ContainsKey(CoordExSettings.StationOnAxisTag) ? ptRefAttrVals[CoordExSettings.StationOnAxisTag] : "";

                        // The integer number style takes only plain digits, so IDs with signs,
                        // spaces or letters sort as text. Integer IDs are sorted by number (2
                        // before 10) and placed ahead of all text IDs.
                        if (int.TryParse(pointNumber, Constants.CoordExIntegerNumberStyle, CultureInfo.InvariantCulture, out var intNumber))
                        {
                            pointIntNumbers.Add(new CoordExPoint_IntNumber(intNumber, ptBlkRef.Position, pointCode, pointType, pointStation));
                        }
                        else
                        {
                            pointStringNumbers.Add(new CoordExPoint_StringNumber(pointNumber, ptBlkRef.Position, pointCode, pointType, pointStation));
                        }
                    }

                    // Integer IDs sort numerically; text IDs use string.CompareTo, which compares
                    // under the current culture.
                    pointIntNumbers.Sort((p, q) => p.Number.CompareTo(q.Number));
                    pointStringNumbers.Sort((p, q) => p.Number.CompareTo(q.Number));

                    // Put all points back into a list
                    List<CoordExPoint_StringNumber> points = new List<CoordExPoint_StringNumber>();
                    foreach (var item in pointIntNumbers)
                    {
                        // Integer IDs are turned back into text here, so every later step works on
                        // one list of string IDs, integers first.
                        points.Add(new CoordExPoint_StringNumber(item.Number.ToString(), item.Position, item.Code, item.Type, item.Station));
                    }
                    points.AddRange(pointStringNumbers);

                    var ptCount = points.Count;
                    if (ptCount == 0)
                    {
                        return;
                    }
                    ed.WriteMessage($"\nFound {ptCount} points in layer '{CoordExSettings.Layer}'");

                    // Ask for digits after the decimal point
                    Bricscad.EditorInput.PromptIntegerOptions pio_digits = new Bricscad.EditorInput.PromptIntegerOptions("\nDigits after the decimal point: ")
                    {
                        DefaultValue = 2,
                        AllowNone = false,
                        AllowNegative = false,
                        AllowZero = true
                    };
                    Bricscad.EditorInput.PromptIntegerResult pir_digits = ed.GetInteger(pio_digits);
                    if (pir_digits.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                    // The same digit count is used for coordinates in both file types and in the
                    // table cells.
                    int decimalPlaces = pir_digits.Value;

                    // Ask for outputs
                    Bricscad.EditorInput.PromptKeywordOptions pos_outputs = new Bricscad.EditorInput.PromptKeywordOptions("\nType of file: ");
                    pos_outputs.Keywords.Add("Gsi16");
                    pos_outputs.Keywords.Add("Txt");
                    pos_outputs.AllowNone = true;
                    Bricscad.EditorInput.PromptResult pr_outputs = ed.GetKeywords(pos_outputs);

                    // Any non-OK result, such as Enter or a cancel, skips the file and goes on to
                    // the table.
                    if (pr_outputs.Status == Bricscad.EditorInput.PromptStatus.OK)
                    {
                        // Both file types are written as UTF-8 without a byte order mark.
                        Encoding utf8noBOM = new UTF8Encoding(false);
                        StringBuilder sbPts = new StringBuilder();

                        if (pr_outputs.StringResult == "Gsi16")
                        {
                            var gsi_sfd = new SaveFileDialog
                            {
                                Filter = "GSI16 file|*.gsi",
                                Title = "Save GSI16 file",
                                FileName = $"GSI16_{DateTime.Today:yyyyMMdd}",
                                RestoreDirectory = true,
                                InitialDirectory = Path.GetDirectoryName(doc.Name)
                            };
                            if (gsi_sfd.ShowDialog() == DialogResult.OK)
                            {
                                // For each point, a code line is written only when the code is not
                                // empty, followed by its ID and coordinate line.
                                foreach (CoordExPoint_StringNumber p in points)
                                {
                                    if (p.Code.Length > 0)
                                    {
                                        sbPts.AppendLine($"*41....+{p.Code.ToGSI16format()}");
                                    }

                                    // With the swap setting on, X goes in the 81 word and Y in the
                                    // 82 word; by default they are reversed, Y first. Z always
                                    // goes in 83.
                                    if (CoordExSettings.GSI16swapXY)
                                    {
                                        sbPts.AppendLine($"*11....+{p.Number.ToGSI16format()} 81...0+{p.Position.X.ToGSI16format(decimalPlaces)} 82...0+{p.Position.Y.ToGSI16format(decimalPlaces)} 83...0+{p.Position.Z.ToGSI16format(decimalPlaces)}");
                                    }
                                    else
                                    {
                                        sbPts.AppendLine($"*11....+{p.Number.ToGSI16format()} 81...0+{p.Position.Y.ToGSI16format(decimalPlaces)} 82...0+{p.Position.X.ToGSI16format(decimalPlaces)} 83...0+{p.Position.Z.ToGSI16format(decimalPlaces)}");
                                    }
                                }
                                // WriteAllText replaces any existing file of the chosen name.
                                File.WriteAllText(gsi_sfd.FileName, sbPts.ToString(), utf8noBOM);
                            }
                        }
                        else if (pr_outputs.StringResult == "Txt")
                        {
                            var txt_sfd = new SaveFileDialog
                            {
                                Filter = "Coordinate file|*.txt",
                                Title = "Save coordinate file",
                                FileName = $"XYZ_{DateTime.Today:yyyyMMdd}",
                                RestoreDirectory = true,
                                InitialDirectory = Path.GetDirectoryName(doc.Name)
                            };
                            if (txt_sfd.ShowDialog() == DialogResult.OK)
                            {
                                // Column names are split on '/' and each name picks a value, so
                                // "ID/X/Y" with delimiter ';' writes lines of the form ID;X;Y. An
                                // unknown name gives an empty field but still gets its separator.
                                var columnOrder = CoordExSettings.TextFileColumnsOrder.Split('/'); // X/Y/Z/ID/S/C/T
                                var lastColumn = columnOrder.Length - 1;
                                var separator = CoordExSettings.TextFileDelimiter;
                                // Only the first character of the decimal symbol setting is used.
                                // It replaces every '.' in the coordinates and the station, but
                                // not in the ID or code.
                                var decPoint = CoordExSettings.TextFileDecimalSymbol[0];

                                foreach (CoordExPoint_StringNumber p in points)
                                {
                                    var X = p.Position.X.AsString(decimalPlaces).Replace('.', decPoint);
                                    var Y = p.Position.Y.AsString(decimalPlaces).Replace('.', decPoint);
                                    var Z = p.Position.Z.AsString(decimalPlaces).Replace('.', decPoint);
                                    var S = p.Station.Replace('.', decPoint);
                                    for (int c = 0; c <= lastColumn; c++)
                                    {
                                        var value = "";
                                        switch (columnOrder[c])
                                        {
                                            case "X":
                                                value = X;
                                                break;
                                            case "Y":
                                                value = Y;
                                                break;
                                            case "Z":
                                                value = Z;
                                                break;
                                            case "ID":
                                                value = p.Number;
                                                break;
                                            case "S":
                                                value = S;
                                                break;
                                            case "C":
                                                value = p.Code;
                                                break;
                                            case "T":
                                                value = p.Type;
                                                break;
                                            default:
                                                break;
                                        }
                                        sbPts.Append(value);
                                        sbPts.Append(c < lastColumn ? separator : Environment.NewLine);  // add the delimeter after the columns, but shift to the next line after the last column
                                    }
                                }
                                File.WriteAllText(txt_sfd.FileName, sbPts.ToString(), utf8noBOM);
                            }
                        }
                    }

                    // Create a table in the dwg
                    var paperMode = !db.TileMode;
                    var spaceID = space.ObjectId;
                    // TILEMODE 0 means a layout is active. If a viewport rather than the paper
                    // itself is current, CVPORT exceeds 1 and the editor is switched to paper
                    // space. The table then goes into the current layout's block instead of the
                    // space read above.
                    if (paperMode)
                    {
                        var currentViewport = Convert.ToInt32(Bricscad.ApplicationServices.Application.GetSystemVariable("CVPORT"));
                        if (currentViewport > 1)
                        {
                            ed.SwitchToPaperSpace();
                        }
                        spaceID = ((Teigha.DatabaseServices.Layout)tr.GetObject(Teigha.DatabaseServices.LayoutManager.Current.GetLayoutId(Teigha.DatabaseServices.LayoutManager.Current.CurrentLayout), Teigha.DatabaseServices.OpenMode.ForRead)).BlockTableRecordId;
                    }

                    Bricscad.EditorInput.PromptPointOptions ppo = new Bricscad.EditorInput.PromptPointOptions("\nPick table location: ")
                    {
                        AllowNone = true
                    };
                    Bricscad.EditorInput.PromptPointResult ppr = ed.GetPoint(ppo);

                    // A skipped or cancelled pick places no table, but the transaction still
                    // commits and any file already written stays.
                    if (ppr.Status == Bricscad.EditorInput.PromptStatus.OK)
                    {
                        Point3d location = ppr.Value;
                        // If the dwg user can't type (tilemode=0) pg(paper ground) coordinates must be transformed to ucs
                        if (paperMode)
                        {
                            location = location.TransformBy(ed.CurrentUserCoordinateSystem);
                        }

                        // Get table creation settings
                        string[] hd = CoordExSettings.TableColumnsOrderHeight.Split('/'); // ID_5/X_10 etc. has title and width
                        // "ID_5/X_10" yields titles ID and X with widths 5 and 10; a part without
                        // a valid number after '_' gets width 10.
                        int column = hd.Length;
                        int[] cellSize = new int[column];
                        string[] cellTitle = new string[column];
                        for (int c = 0; c < column; c++)
                        {
                            string[] thd = hd[c].Split('_');
                            cellTitle[c] = thd[0];
                            if (thd.Length == 2 && int.TryParse(thd[1], out int cs))
                            {
                                cellSize[c] = cs;
                            }
                            else
                            {
                                cellSize[c] = 10;
                            }
                        }

                        // The digits prompt is reused for the row count; zero rows would never
                        // fit the points, so zero is refused as are negatives.
                        pio_digits.AllowZero = false;
                        pio_digits.DefaultValue = ptCount;
                        pio_digits.Message = "\nNumber of rows in the table";
                        pir_digits = ed.GetInteger(pio_digits);
                        if (pir_digits.Status != Bricscad.EditorInput.PromptStatus.OK) return;

                        // Rows per column group are capped at the point count: asking for 50 with
                        // 120 points gives 50, and asking for 200 gives 120.
                        int row = Math.Min(pir_digits.Value, ptCount);

                        Teigha.DatabaseServices.BlockTableRecord currSpace = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(spaceID, Teigha.DatabaseServices.OpenMode.ForWrite); // Get current Layout. 
                        // Base properties are set before filling; the layer moves to the
                        // configured one only after the content is in.
                        Teigha.DatabaseServices.Table tb = new Teigha.DatabaseServices.Table
                        {
                            Layer = "0",
                            Linetype = "ByLayer",
                            ColorIndex = 256,
                            TableStyle = db.CoordEx_SetTableStyle(tr),
                            Position = location
                        };

                        // Create a table
                        tb.InsertColumns(0, 1.0, column - 1);
                        // Adds further groups of column columns, each copying the format of the
                        // column before it, until the groups can hold every point at row points
                        // per group. With 3 columns, 50 rows and 120 points: i=3 tests 120 > 50
                        // and adds, i=6 tests 120 > 100 and adds, i=9 tests 120 > 150 and stops,
                        // leaving three groups for 150 slots.
                        for (int i = column; ptCount > ((row * i) / column); i += column)
                        {
                            tb.InsertColumnsAndInherit(i, i - 1, column);
                        }
                        tb.InsertRows(1, 1.0, row + 2);
                        // Row 0 holds the title; the helpers then write the header titles and
                        // widths and fill the points in list order.
                        tb.Cells[0, 0].TextString = CoordExSettings.TableTitle;
                        tb.CoordEx_SetTableHeaderColumns(cellTitle, cellSize);
                        tb.CoordEx_FillTable(points, cellTitle, decimalPlaces);

                        tb.Layer = CoordExSettings.Layer;
                        // Scaled about its insertion point, so the picked location stays where it
                        // was.
                        tb.TransformBy(Matrix3d.Scaling(CoordExSettings.TableScale, tb.Position));

                        // Check for duplicates point ids
                        List<string> duplIDList = new List<string>();
                        HashSet<int> duplIndexSet = new HashSet<int>();
                        // Pairwise scan of the ordered points: each ID seen again later is listed
                        // once, and the later indices are marked so they are not scanned again.
                        // IDs 1, 2, 1, 1 list "1" and mark indices 2 and 3.
                        for (int i = 0; i < ptCount; i++)
                        {
                            if (i < ptCount - 1 && !duplIndexSet.Contains(i))
                            {
                                CoordExPoint_StringNumber itemToCompare = points[i];
                                for (int j = i + 1; j < ptCount; j++)
                                {
                                    if (itemToCompare.Number == points[j].Number)
                                    {
                                        if (!duplIDList.Contains(itemToCompare.Number))
                                        {
                                            duplIDList.Add(itemToCompare.Number);
                                        }
                                        duplIndexSet.Add(j);
                                    }
                                }
                            }
                        }

                        if (duplIDList.Count > 0)
                        {
                            // The warning does not stop the command; the table is still added
                            // afterwards.
                            MessageBox.Show("Please note that the table has the following points with the same ID: " + String.Join(", ", duplIDList), "Coordinate Extractor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        // Add the new object to the block table record and the transaction
                        currSpace.AppendEntity(tb);
                        tr.AddNewlyCreatedDBObject(tb, true);
                    }
                    // Also reached when no table was placed, so the transaction closes normally in
                    // that case.
                    tr.Commit();
                }
            }
            catch (SystemException ex) 
            {
                // Only exceptions derived from SystemException are caught, and the message names
                // no step, so it covers both file writing and table creation.
                MessageBox.Show("Error on creating table or file: " + ex.Message, "Coordinate Extractor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }
    }
}
