/*
 * Checks point placement by the polyline command on an L-shaped polyline 350 long. It covers marks
 * measured along the polyline, renumbering on a second run, measured marks merged with vertexes,
 * and one ID for a vertex shared by two polylines. In each case positions come back in the same
 * order as their IDs.
 */
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Xunit;

namespace CoordEx.Tests
{
    public class PolylineCommandTests
    {
        /// <summary>
        /// Runs from 0,0 along 250 to 250,0, then 100 up to 250,100; the empty answer ends the
        /// PLINE command.
        /// </summary>
        private const string Polyline = "PLINE|0,0|250,0|250,100||";

        [Fact]
        public void MeasuresAxisPointsNumberedByStation()
        {
            // Station 50 at the start and 100 between points: the marks fall at stations 100,
            // 200 and 300, that is 50, 150 and 250 along the 350 long polyline.
            var doc = HostSession.Run(Polyline + "CEX3_COORDINATE_POLYLINE|M|100|A|50|S|K|KP|ALL");

            List<BlockReference> points = HostSession.Entities<BlockReference>(doc);
            Assert.Equal(new[] { "(50,0,0)", "(150,0,0)", "(250,0,0)" }, points.Select(p => p.Position.ToString()));
            Assert.All(points, p => Assert.Equal("Coordinates", p.Layer));
            Assert.Equal(new[] { "K1+00", "K2+00", "K3+00" }, points.Select(p => HostSession.Attributes(p)["ID"]));
            Assert.Equal(new[] { "100", "200", "300" }, points.Select(p => HostSession.Attributes(p)["STATION"]));
            Assert.All(points, p => Assert.Equal("2", HostSession.Attributes(p)["TYPE"]));
            Assert.All(points, p => Assert.Equal("KP", HostSession.Attributes(p)["CODE"]));
        }

        [Fact]
        public void SecondRunRenumbersInPlaceAndErasesPointsNoLongerPlaced()
        {
            // First at the three vertices, then every 100 from the start: the block at the start
            // is kept and renumbered, those at the other two vertices are erased.
            var doc = HostSession.Run(Polyline + "CEX3_COORDINATE_POLYLINE|V|B|1||ALL");
            BlockReference first = HostSession.Entities<BlockReference>(doc).First();
            // The script repeats the first run's steps before the second command, so the block at
            // the start has the same handle as in the first run's drawing.
            doc = HostSession.Run(Polyline + "CEX3_COORDINATE_POLYLINE|V|B|1||ALL|CEX3_COORDINATE_POLYLINE|M|100|B|10||ALL");

            List<BlockReference> points = HostSession.Entities<BlockReference>(doc);
            Assert.Equal(first.ObjectId.Handle.Value, points[0].ObjectId.Handle.Value);
            // Marks every 100 fall at 0, 100, 200 and 300 along, 300 being 50 up the second
            // segment. The blocks at the vertexes 250,0 and 250,100 are gone.
            Assert.Equal(new[] { "(0,0,0)", "(100,0,0)", "(200,0,0)", "(250,50,0)" }, points.Select(p => p.Position.ToString()));
            Assert.Equal(new[] { "10", "11", "12", "13" }, points.Select(p => HostSession.Attributes(p)["ID"]));
        }

        [Fact]
        public void MeasureWithVertexMergesVertexesIntoTheMarks()
        {
            var doc = HostSession.Run(Polyline + "CEX3_COORDINATE_POLYLINE|measure w|100|C|A1B||ALL");

            List<BlockReference> points = HostSession.Entities<BlockReference>(doc);
            // Marks at 0, 100, 200 and 300 along merge with the vertexes at 250 and 350, sorted
            // along the polyline into six points.
            Assert.Equal(new[] { "(0,0,0)", "(100,0,0)", "(200,0,0)", "(250,0,0)", "(250,50,0)", "(250,100,0)" }, points.Select(p => p.Position.ToString()));
            // A1B splits into prefix A, number 1 and suffix B, and only the number counts up.
            Assert.Equal(new[] { "A1B", "A2B", "A3B", "A4B", "A5B", "A6B" }, points.Select(p => HostSession.Attributes(p)["ID"]));
            Assert.All(points, p => Assert.Equal("3", HostSession.Attributes(p)["TYPE"]));
        }

        [Fact]
        public void SharedVertexOfTwoPolylinesTakesOneIdOnce()
        {
            var doc = HostSession.Run("PLINE|0,0|100,0||PLINE|100,0|100,100||CEX3_COORDINATE_POLYLINE|V|B|1||ALL");

            List<BlockReference> points = HostSession.Entities<BlockReference>(doc);
            // 100,0 ends the first polyline and starts the second, yet it takes one block and one
            // ID, so the third point is numbered 3.
            Assert.Equal(new[] { "(0,0,0)", "(100,0,0)", "(100,100,0)" }, points.Select(p => p.Position.ToString()));
            Assert.Equal(new[] { "1", "2", "3" }, points.Select(p => HostSession.Attributes(p)["ID"]));
        }
    }
}
