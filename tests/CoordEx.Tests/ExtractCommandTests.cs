/*
 * Runs whole extract sessions through HostSession and checks what they leave behind. The first
 * case checks the GSI16 and text files written through answered save dialogs, and the coordinate
 * table drawn in the current space. The second case checks how point IDs are ordered, and how a
 * table splits into side-by-side blocks of six columns when there are fewer rows than points.
 */
using System;
using System.IO;
using System.Linq;
using Teigha.DatabaseServices;
using Xunit;

namespace CoordEx.Tests
{
    public class ExtractCommandTests
    {
        [Fact]
        public void WritesGsi16AndTextFilesAndTheTable()
        {
            // A new folder for each run keeps the written files apart from those of earlier runs.
            string dir = Path.Combine(Path.GetTempPath(), "coordex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string gsi = Path.Combine(dir, "points.gsi"), txt = Path.Combine(dir, "points.txt");
            // The save dialogs propose names ending in today's date, and SaveDialogAnswer matches
            // that prefix to know which dialog to answer.
            string today = DateTime.Today.ToString("yyyyMMdd");

            // Two points along a polyline, then one extract to each file type, the first with a table.
            Bricscad.ApplicationServices.Document doc;
            // Both answers poll at the same time, but each one answers only the dialog whose name
            // field starts with its own prefix. So the GSI16 answer takes the first extract and
            // the text answer takes the second.
            using (new SaveDialogAnswer("GSI16_" + today, gsi))
            using (new SaveDialogAnswer("XYZ_" + today, txt))
            {
                doc = HostSession.Run("PLINE|1000.1234,2000.5678|1100,2000.5678||CEX3_COORDINATE_POLYLINE|V|B|1|KP|ALL"
                    + "|CEX3_EXTRACT|3|G|5,5|10|CEX3_EXTRACT|2|T|");
            }

            // Coordinates come out in thousandths: 1000.1234 reads 1000123 and 2000.5678 reads
            // 2000568, with the Y value in the word after 81 and X in the word after 82.
            Assert.Equal(new[]
            {
                "*41....+00000000000000KP",
                "*11....+0000000000000001 81...0+0000000002000568 82...0+0000000001000123 83...0+0000000000000000",
                "*41....+00000000000000KP",
                "*11....+0000000000000002 81...0+0000000002000568 82...0+0000000001100000 83...0+0000000000000000"
            }, File.ReadAllLines(gsi));
            // The second extract answered 2, so the text file rounds to two places (2000.5678
            // becomes 2000.57) and uses a dot.
            Assert.Equal(new[] { "1,1000.12,2000.57,0.00,KP", "2,1100.00,2000.57,0.00,KP" }, File.ReadAllLines(txt));

            Table table = HostSession.Entities<Table>(doc).Single();
            Assert.Equal("(5,5,0)", table.Position.ToString());
            Assert.Equal("Coordinates", table.Layer);
            Assert.Equal("List of coordinates", table.Cells[0, 0].TextString);
            Assert.Equal("Road axis", table.Cells[1, 0].TextString);
            Assert.Equal(new[] { "No.", "Station", "X", "Y", "H", "Code" }, HostSession.Row(table, 2));
            // The table cells use a comma as the decimal separator and show three places, from the
            // first extract's answer of 3.
            Assert.Equal(new[] { "1", "", "1000,123", "2000,568", "0,000", "KP" }, HostSession.Row(table, 3));
            Assert.Equal(new[] { "2", "", "1100,000", "2000,568", "0,000", "KP" }, HostSession.Row(table, 4));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void IntegerIdsSortBeforeTextIdsInColumnBlocks()
        {
            var doc = HostSession.Run("CEX3_COORDINATE_POINT|A1|||1,1||CEX3_COORDINATE_POINT|10|||2,2||CEX3_COORDINATE_POINT|2|||3,3|"
                + "|CEX3_EXTRACT|0||0,0|0|2");

            // Zero rows is refused and asked again. Two rows for three points: a second block of
            // the six columns takes the third.
            Table table = HostSession.Entities<Table>(doc).Single();
            Assert.Equal(12, table.Columns.Count);
            // Integer IDs sort by value, so 2 comes before 10, and the text ID A1 follows them.
            // With two rows per block, A1 starts the second block in columns 6 to 11.
            Assert.Equal(new[] { "2", "", "3", "3", "0", "", "A1", "", "1", "1", "0", "" }, HostSession.Row(table, 3));
            Assert.Equal(new[] { "10", "", "2", "2", "0", "", "", "", "", "", "", "" }, HostSession.Row(table, 4));
            Assert.Equal("No.", table.Cells[2, 6].TextString);
        }
    }
}
