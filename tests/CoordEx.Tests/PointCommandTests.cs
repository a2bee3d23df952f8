/*
 * Checks the point command. Two picked points after a start ID of A1 become blocks numbered A1 and
 * A2 carrying the typed code, and cancelling at the first pick leaves no block.
 */
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Xunit;

namespace CoordEx.Tests
{
    public class PointCommandTests
    {
        [Fact]
        public void PlacesNumberedPointsUntilEnter()
        {
            var doc = HostSession.Run("CEX3_COORDINATE_POINT|A1|B|KP|10,20|30,40|");

            List<BlockReference> points = HostSession.Entities<BlockReference>(doc);
            Assert.Equal(new[] { "(10,20,0)", "(30,40,0)" }, points.Select(p => p.Position.ToString()));
            Assert.Equal(new[] { "A1", "A2" }, points.Select(p => HostSession.Attributes(p)["ID"]));
            Assert.All(points, p =>
            {
                Assert.Equal("Coordinates", p.Layer);
                Assert.Equal("(0.5,0.5,0.5)", p.ScaleFactors.ToString());
                Assert.Equal("1", HostSession.Attributes(p)["TYPE"]);
                Assert.Equal("KP", HostSession.Attributes(p)["CODE"]);
            });

            // The returned drawing holds no blocks at all, so this run starts without the first
            // run's points, and ESC at the pick places nothing.
            doc = HostSession.Run("CEX3_COORDINATE_POINT|1|||ESC");
            Assert.Empty(HostSession.Entities<BlockReference>(doc));
        }
    }
}
