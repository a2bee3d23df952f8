/*
 * Parses a starting point ID into prefix, number and suffix, and formats stations, fixed-decimal
 * values and GSI16 data words as text. It prepares a drawing for the point commands: a layer made
 * current, a text style, a point block with four attributes and a table style. It inserts and
 * finds point block references and writes and reads their attributes, then lays points out in a
 * table in repeated column blocks. Every method reads its names and sizes from
 * DwgSubroutines.CoordExSettings, and those taking a Transaction must run inside an open one.
 * CoordEx_SetEnvironment has to run before CoordEx_SetTableStyle, because only it creates the text
 * style that the table style looks up by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Teigha.Geometry;

namespace EvleTec
{
    /// <summary>
    /// Numbering, output and drawing helpers of the CoordEx commands. The settings are taken
    /// from DwgSubroutines.CoordExSettings.
    /// </summary>
    public static class CoordExExtensions
    {
        /// <summary>
        /// Point type attribute tag.
        /// </summary>
        internal const string TypeTag = "TYPE";

        /// <summary>
        /// Group 1 takes everything before the first digit, group 2 the whole first run of digits
        /// (greedy), and group 3 the rest, which may hold more digits: "P-012x7" gives "P-", "012"
        /// and "x7".
        /// </summary>
        private static readonly Regex regexNumbering = new Regex(@"^(\D*)(\d+)(.*)$");

        #region Numbering and text
        /// <summary>
        /// Splits a starting ID into the text before the first run of digits, that run as the
        /// number, and the rest: "A1B" gives "A", 1, "B". Text with no digits is the prefix of
        /// number 1.
        /// </summary>
        public static int GetStartNumbering(string start, out string prefix, out string suffix)
        {
            Match match = regexNumbering.Match(start);
            // The match fails only when the text holds no digit at all, since group 2 needs at
            // least one; "ABC" then becomes prefix "ABC", empty suffix and number 1.
            if (!match.Success)
            {
                prefix = start;
                suffix = "";
                return 1;
            }
            prefix = match.Groups[1].Value;
            suffix = match.Groups[3].Value;
            // Leading zeros are lost, so "A007" gives 7 and the digit width is not kept; a digit
            // run beyond int.MaxValue makes int.Parse throw OverflowException.
            return int.Parse(match.Groups[2].Value, Constants.CoordExIntegerNumberStyle, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The station as ID text: the whole count of 10^decPlaces units, '+', then the rest with
        /// decPlaces integer digits and precision decimals ("0+00": 1234.5 gives "12+35").
        /// </summary>
        public static string GetStationNumber(this double station, int precision, int decPlaces)
        {
            // Rounding first means the split below works on the shown value: with precision 0,
            // 1234.5 becomes 1235 (away from zero), not 1234.
            double rounded = Math.Round(station, precision, MidpointRounding.AwayFromZero);
            double unit = Math.Pow(10, decPlaces);
            // Floor, not truncation, so a negative station still leaves a rest between 0 and unit:
            // -50 with decPlaces 2 gives whole -1 and rest 50, shown as "-1+50".
            double whole = Math.Floor(rounded / unit);
            // Rounds the rest again to remove floating error from the subtraction: 1234.57 - 1200
            // can come out as 34.569999…, which rounds back to 34.57.
            double rest = Math.Round(rounded - whole * unit, precision, MidpointRounding.AwayFromZero);
            // The rest is zero-padded to decPlaces integer digits, so 1205 with decPlaces 2 gives
            // "12+05"; with precision 2 the format is "00.00" and 1234.567 gives "12+34.57".
            string restFormat = new string('0', decPlaces) + (precision > 0 ? "." + new string('0', precision) : "");
            return whole.ToString("0", CultureInfo.InvariantCulture) + "+" + rest.ToString(restFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value with precision fixed decimals and '.' as decimal point.
        /// </summary>
        public static string AsString(this double value, int precision)
        {
            // For example, 3.14159 with precision 3 gives "3.142", and precision 0 gives "3".
            return value.ToString("F" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The 16 characters of a GSI16 word's data: right-aligned, filled with '0'.
        /// </summary>
        public static string ToGSI16format(this string value)
        {
            // PadLeft never truncates, so text longer than 16 characters comes back unchanged and
            // longer than a GSI16 word.
            return value.PadLeft(16, '0');
        }

        /// <summary>
        /// The 16 digits of a GSI16 word in unit code 0 (metre, last digit 1 mm): the value
        /// rounded to decimalPlaces, in millimetres.
        /// </summary>
        public static string ToGSI16format(this double value, int decimalPlaces)
        {
            // The inner round applies the requested decimals, and the outer one removes floating
            // error before the cast, which would otherwise truncate: 12.3456 with 3 decimals gives
            // 12.346, then 12346 mm, then "0000000000012346".
            double millimetres = Math.Round(Math.Round(value, decimalPlaces, MidpointRounding.AwayFromZero) * 1000);
            // A negative value keeps its minus sign in front of the 16 digits, so -5.5 gives
            // "-0000000000005500", 17 characters.
            return ((long)millimetres).ToString("D16", CultureInfo.InvariantCulture);
        }
        #endregion

        #region Drawing
        /// <summary>
        /// Makes sure the drawing has the CoordEx layer (made current), text style and point
        /// block; what already exists stays as it is.
        /// </summary>
        public static void CoordEx_SetEnvironment(this Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr)
        {
            CoordExSettingsData settings = DwgSubroutines.CoordExSettings;

            Teigha.DatabaseServices.LayerTable lt = (Teigha.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Teigha.DatabaseServices.OpenMode.ForRead);
            // A missing layer is created with default properties; the layer is made current in
            // both cases, so later entities created without an explicit layer land on it.
            if (!lt.Has(settings.Layer))
            {
                Teigha.DatabaseServices.LayerTableRecord layer = new Teigha.DatabaseServices.LayerTableRecord { Name = settings.Layer };
                lt.UpgradeOpen();
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            db.Clayer = lt[settings.Layer];

            Teigha.DatabaseServices.TextStyleTable tst = (Teigha.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId, Teigha.DatabaseServices.OpenMode.ForRead);
            // The font file is set only when the style is created; an existing style with this
            // name keeps its own font.
            if (!tst.Has(Constants.CoordExTextStyleName))
            {
                Teigha.DatabaseServices.TextStyleTableRecord textStyle = new Teigha.DatabaseServices.TextStyleTableRecord
                {
                    Name = Constants.CoordExTextStyleName,
                    FileName = "times.ttf"
                };
                tst.UpgradeOpen();
                tst.Add(textStyle);
                tr.AddNewlyCreatedDBObject(textStyle, true);
            }
            // This id is needed by the attribute definitions built below.
            Teigha.DatabaseServices.ObjectId textStyleId = tst[Constants.CoordExTextStyleName];

            Teigha.DatabaseServices.BlockTable bt = (Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead);
            // The whole block is built only when its name is missing, so later changes to the tag
            // names or the visibility settings do not reach a block definition that is already in
            // the drawing.
            if (!bt.Has(settings.BlockName))
            {
                Teigha.DatabaseServices.BlockTableRecord blockDef = new Teigha.DatabaseServices.BlockTableRecord
                {
                    Name = settings.BlockName,
                    Origin = new Point3d()
                };
                bt.UpgradeOpen();
                bt.Add(blockDef);
                tr.AddNewlyCreatedDBObject(blockDef, true);

                // The circle and the attributes are on layer 0, so inside each reference they
                // display with the properties of the reference's layer.
                Teigha.DatabaseServices.Circle circle = new Teigha.DatabaseServices.Circle
                {
                    Center = new Point3d(),
                    Radius = 0.5,
                    Layer = "0"
                };
                blockDef.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);

                // The ID is shown beside the point; the other attributes stand under it.
                string[] tags = { settings.IDTag, settings.CodeTag, settings.StationOnAxisTag, TypeTag };
                // The ID is always visible and TYPE always hidden; the code and station follow
                // their visibility settings.
                bool[] invisible = { false, !settings.CodeVisible, !settings.StationOnAxisVisible, true };
                for (int i = 0; i < tags.Length; i++)
                {
                    // At height 1 and x = 1, just right of the circle of radius 0.5, the four
                    // attributes stand at y = 0.5, -1, -2.5 and -4, 1.5 units apart.
                    Teigha.DatabaseServices.AttributeDefinition attDef = new Teigha.DatabaseServices.AttributeDefinition
                    {
                        Tag = tags[i],
                        TextString = "",
                        Invisible = invisible[i],
                        Position = new Point3d(1, 0.5 - 1.5 * i, 0),
                        Height = 1,
                        TextStyleId = textStyleId,
                        Layer = "0"
                    };
                    blockDef.AppendEntity(attDef);
                    tr.AddNewlyCreatedDBObject(attDef, true);
                }
            }
        }

        /// <summary>
        /// The CoordEx table style, created where the drawing lacks it; returns its id.
        /// </summary>
        public static Teigha.DatabaseServices.ObjectId CoordEx_SetTableStyle(this Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr)
        {
            CoordExSettingsData settings = DwgSubroutines.CoordExSettings;
            Teigha.DatabaseServices.DBDictionary styles = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(db.TableStyleDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
            // An existing style is returned as it is, even if the settings for text height have
            // changed since.
            if (styles.Contains(settings.TableStyleName))
            {
                return styles.GetAt(settings.TableStyleName);
            }

            // The indexer below needs the CoordEx text style in the drawing, so
            // CoordEx_SetEnvironment must have run first.
            Teigha.DatabaseServices.TextStyleTable tst = (Teigha.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId, Teigha.DatabaseServices.OpenMode.ForRead);
            // The three row types are combined into one flag value, so each setter below applies
            // to title, header and data rows in a single call.
            int allRows = (int)(Teigha.DatabaseServices.RowType.DataRow | Teigha.DatabaseServices.RowType.HeaderRow | Teigha.DatabaseServices.RowType.TitleRow);
            Teigha.DatabaseServices.TableStyle tableStyle = new Teigha.DatabaseServices.TableStyle { Name = settings.TableStyleName };
            tableStyle.SetTextStyle(tst[Constants.CoordExTextStyleName], allRows);
            tableStyle.SetTextHeight(settings.TableTextHeight, allRows);

            styles.UpgradeOpen();
            // SetAt stores the style under its name and gives its id; it is then handed to the
            // transaction like any new object.
            Teigha.DatabaseServices.ObjectId id = styles.SetAt(settings.TableStyleName, tableStyle);
            tr.AddNewlyCreatedDBObject(tableStyle, true);
            return id;
        }

        public static Teigha.DatabaseServices.BlockTableRecord GetCurrentSpace(this Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.OpenMode mode)
        {
            // CurrentSpaceId is model space or the current layout's paper space, depending on
            // which one the drawing is in.
            return (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, mode);
        }

        /// <summary>
        /// Gives the block reference an attribute reference for each attribute definition of the
        /// block. The reference must already be in the drawing.
        /// </summary>
        public static void NewBlockRefAppendAttribFromBlockDef(this Teigha.DatabaseServices.BlockReference blockRef, Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.BlockTableRecord blockDef)
        {
            foreach (Teigha.DatabaseServices.ObjectId id in blockDef)
            {
                // Only attribute definitions produce references; the circle and any other entity
                // of the block are skipped.
                if (tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.AttributeDefinition attDef)
                {
                    Teigha.DatabaseServices.AttributeReference attRef = new Teigha.DatabaseServices.AttributeReference();
                    // The block transform places each attribute relative to the reference's
                    // position and scale instead of the block origin.
                    attRef.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                    blockRef.AttributeCollection.AppendAttribute(attRef);
                    tr.AddNewlyCreatedDBObject(attRef, true);
                }
            }
        }

        /// <summary>
        /// Writes the ID, code, station and type into the attributes with the CoordEx tags.
        /// </summary>
        public static void CoordEx_SetBlockRefAttribRefsValues(this Teigha.DatabaseServices.BlockReference blockRef, Teigha.DatabaseServices.Transaction tr, string id, string code, string station, string type)
        {
            CoordExSettingsData settings = DwgSubroutines.CoordExSettings;
            // Indexer-style initialization means that when two settings name the same tag, the
            // later value wins instead of throwing.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                [settings.IDTag] = id,
                [settings.CodeTag] = code,
                [settings.StationOnAxisTag] = station,
                [TypeTag] = type
            };
            foreach (Teigha.DatabaseServices.ObjectId attId in blockRef.AttributeCollection)
            {
                Teigha.DatabaseServices.AttributeReference attRef = (Teigha.DatabaseServices.AttributeReference)tr.GetObject(attId, Teigha.DatabaseServices.OpenMode.ForRead);
                // The tag lookup is exact and case-sensitive; attributes with other tags are left
                // unchanged.
                if (values.TryGetValue(attRef.Tag, out string value))
                {
                    // Each attribute is opened for write only when its value is about to change.
                    attRef.UpgradeOpen();
                    attRef.TextString = value;
                }
            }
        }

        /// <summary>
        /// The attribute reference with the tag, or null.
        /// </summary>
        public static Teigha.DatabaseServices.AttributeReference GetAttributeReference(this Teigha.DatabaseServices.BlockReference blockRef, Teigha.DatabaseServices.Transaction tr, string tag, Teigha.DatabaseServices.OpenMode mode)
        {
            // Each attribute visited is opened in the given mode, including the ones that do not
            // match; the first one whose tag matches exactly is returned.
            foreach (Teigha.DatabaseServices.ObjectId attId in blockRef.AttributeCollection)
            {
                Teigha.DatabaseServices.AttributeReference attRef = (Teigha.DatabaseServices.AttributeReference)tr.GetObject(attId, mode);
                if (attRef.Tag == tag)
                {
                    return attRef;
                }
            }
            return null;
        }

        /// <summary>
        /// The text of each attribute reference, by tag.
        /// </summary>
        public static Dictionary<string, string> GetAllAttribRefValues(this Teigha.DatabaseServices.BlockReference blockRef, Teigha.DatabaseServices.Transaction tr)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (Teigha.DatabaseServices.ObjectId attId in blockRef.AttributeCollection)
            {
                Teigha.DatabaseServices.AttributeReference attRef = (Teigha.DatabaseServices.AttributeReference)tr.GetObject(attId, Teigha.DatabaseServices.OpenMode.ForRead);
                // Indexer assignment means that if two attributes share a tag, the later one's
                // text is kept.
                values[attRef.Tag] = attRef.TextString;
            }
            return values;
        }

        /// <summary>
        /// The references of the point block on the CoordEx layer in the space.
        /// </summary>
        public static Teigha.DatabaseServices.ObjectIdCollection CoordEx_GetBlkRefIDs(this Teigha.DatabaseServices.BlockTableRecord space, Teigha.DatabaseServices.Transaction tr)
        {
            CoordExSettingsData settings = DwgSubroutines.CoordExSettings;
            Teigha.DatabaseServices.ObjectIdCollection ids = new Teigha.DatabaseServices.ObjectIdCollection();
            foreach (Teigha.DatabaseServices.ObjectId id in space)
            {
                // Entities other than block references are skipped; both the block name and the
                // layer must match exactly, including case.
                if (tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.BlockReference blockRef
                    && blockRef.Name == settings.BlockName && blockRef.Layer == settings.Layer)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// The point blocks in the polyline's space that lie on it (within 0.0001), with their
        /// positions.
        /// </summary>
        public static Dictionary<Teigha.DatabaseServices.ObjectId, Point3d> CoordEx_GetBlkRefIDsPositionsOnPolyline(this Teigha.DatabaseServices.Polyline polyline, Teigha.DatabaseServices.Transaction tr)
        {
            Dictionary<Teigha.DatabaseServices.ObjectId, Point3d> positions = new Dictionary<Teigha.DatabaseServices.ObjectId, Point3d>();
            // The search runs in the space that owns the polyline, not the current space.
            Teigha.DatabaseServices.BlockTableRecord space = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(polyline.OwnerId, Teigha.DatabaseServices.OpenMode.ForRead);
            foreach (Teigha.DatabaseServices.ObjectId id in space.CoordEx_GetBlkRefIDs(tr))
            {
                Point3d position = ((Teigha.DatabaseServices.BlockReference)tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)).Position;
                // The closest point is taken without extending the polyline, so a block beyond
                // either end is not counted; a block at another Z lies off the polyline's plane
                // and is counted only if it is still within 0.0001 units.
                if (polyline.GetClosestPointTo(position, false).DistanceTo(position) < 0.0001)
                {
                    positions.Add(id, position);
                }
            }
            return positions;
        }

        /// <summary>
        /// The distance along the polyline at each vertex.
        /// </summary>
        public static List<double> GetDistancesAtVertexes(this Teigha.DatabaseServices.Polyline polyline)
        {
            List<double> distances = new List<double>();
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                // At a vertex index, the parameter equals that index, so this is the length up to
                // vertex i. For a closed 10 × 10 square this gives 0, 10, 20 and 30; the closing
                // segment back to the start is not in the list.
                distances.Add(polyline.GetDistanceAtParameter(i));
            }
            return distances;
        }

        /// <summary>
        /// Inserts a point block at the position, on the CoordEx layer, with its attributes
        /// holding the four values.
        /// </summary>
        public static void CoordEx_InsertBlockReference(this Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.BlockTableRecord space, Teigha.DatabaseServices.BlockTableRecord blockDef, Point3d position, string id, string code, string station, string type)
        {
            Teigha.DatabaseServices.BlockReference blockRef = new Teigha.DatabaseServices.BlockReference(position, blockDef.ObjectId)
            {
                ScaleFactors = new Scale3d(DwgSubroutines.CoordExSettings.BlockRefScale),
                Layer = DwgSubroutines.CoordExSettings.Layer
            };
            // The reference is added to the space and the transaction before its attributes are
            // made, because NewBlockRefAppendAttribFromBlockDef needs the reference to be in the
            // drawing; the values are written last.
            space.AppendEntity(blockRef);
            tr.AddNewlyCreatedDBObject(blockRef, true);
            blockRef.NewBlockRefAppendAttribFromBlockDef(tr, blockDef);
            blockRef.CoordEx_SetBlockRefAttribRefsValues(tr, id, code, station, type);
        }

        /// <summary>
        /// Row 1 gets the table header, row 2 the column headings: the cellTitle columns repeat
        /// side by side in blocks, each column with its heading and width.
        /// </summary>
        public static void CoordEx_SetTableHeaderColumns(this Teigha.DatabaseServices.Table table, string[] cellTitle, int[] cellSize)
        {
            CoordExSettingsData settings = DwgSubroutines.CoordExSettings;
            // Row 0 is left as it is; the table header goes into the first cell of row 1.
            table.Cells[1, 0].TextString = settings.TableHeader;
            for (int col = 0; col < table.Columns.Count; col++)
            {
                // Titles repeat across the width: with {ID, X, Y} and 6 columns, the headings read
                // ID, X, Y, ID, X, Y.
                int c = col % cellTitle.Length;
                string heading;
                switch (cellTitle[c])
                {
                    case "ID":
                        heading = settings.TableHeaderID;
                        break;
                    case "X":
                        heading = settings.TableHeaderX;
                        break;
                    case "Y":
                        heading = settings.TableHeaderY;
                        break;
                    case "Z":
                        heading = settings.TableHeaderZ;
                        break;
                    case "S":
                        heading = settings.TableHeaderS;
                        break;
                    case "C":
                        heading = settings.TableHeaderC;
                        break;
                    default:
                        // A title without a setting, such as "T", is shown as it is.
                        heading = cellTitle[c];
                        break;
                }
                table.Cells[2, col].TextString = heading;
                // cellSize is indexed like cellTitle, so it needs at least as many entries.
                table.Columns[col].Width = cellSize[c];
            }
        }

        /// <summary>
        /// Fills the data rows (from row 3): with R of them, point k goes into row k mod R of
        /// column block k div R.
        /// </summary>
        public static void CoordEx_FillTable(this Teigha.DatabaseServices.Table table, List<CoordExPoint_StringNumber> points, string[] cellTitle, int decimalPlaces)
        {
            string decimalSymbol = DwgSubroutines.CoordExSettings.TableDecimalSymbol;
            // The first three rows are the title, header and headings; the table needs at least
            // one data row, since with none the modulo below divides by zero.
            int dataRows = table.Rows.Count - 3;
            for (int k = 0; k < points.Count; k++)
            {
                CoordExPoint_StringNumber p = points[k];
                // With 10 data rows and 3 titles, point 13 goes to row 3 + 3 = 6 and starts at
                // column 13 / 10 * 3 = 3. The table therefore needs enough columns for every block
                // that the points fill.
                int row = 3 + k % dataRows;
                int firstColumn = k / dataRows * cellTitle.Length;
                for (int c = 0; c < cellTitle.Length; c++)
                {
                    string value;
                    switch (cellTitle[c])
                    {
                        case "ID":
                            value = p.Number;
                            break;
                        case "X":
                            // The value is formatted with '.' and then given the table's decimal
                            // symbol: 12.346 with "," becomes "12,346".
                            value = p.Position.X.AsString(decimalPlaces).Replace(".", decimalSymbol);
                            break;
                        case "Y":
                            value = p.Position.Y.AsString(decimalPlaces).Replace(".", decimalSymbol);
                            break;
                        case "Z":
                            value = p.Position.Z.AsString(decimalPlaces).Replace(".", decimalSymbol);
                            break;
                        case "S":
                            value = p.Station;
                            break;
                        case "C":
                            value = p.Code;
                            break;
                        case "T":
                            value = p.Type;
                            break;
                        default:
                            // An unknown title leaves the cell empty.
                            value = "";
                            break;
                    }
                    table.Cells[row, firstColumn + c].TextString = value;
                }
            }
        }
        #endregion
    }
}
