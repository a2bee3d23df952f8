/*
 * Checks the plug-in's helpers directly: splitting a start ID, station text, GSI16 words, point
 * equality and the parsing of typed numbers.
 */
using System.Collections.Generic;
using EvleTec;
using File_Names;
using Teigha.Geometry;
using Xunit;

namespace CoordEx.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("1", "", 1, "")]
        [InlineData("A1", "A", 1, "")]
        [InlineData("1A", "", 1, "A")]
        [InlineData("A12B3", "A", 12, "B3")]
        [InlineData("A", "A", 1, "")]
        [InlineData("", "", 1, "")]
        public void StartNumberingSplitsPrefixNumberAndSuffix(string start, string prefix, int number, string suffix)
        {
            // Letters before the first digits form the prefix and everything after those digits
            // the suffix, so A12B3 gives 12 and B3. With no digits the number is 1.
            Assert.Equal(number, CoordExExtensions.GetStartNumbering(start, out string pref, out string suff));
            Assert.Equal(prefix, pref);
            Assert.Equal(suffix, suff);
        }

        [Theory]
        [InlineData(1234.5, 0, 2, "12+35")]
        [InlineData(50, 0, 3, "0+050")]
        [InlineData(1234.567, 2, 3, "1+234.57")]
        [InlineData(999.6, 0, 3, "1+000")]
        public void StationTextCarriesIntoTheWholeUnits(double station, int precision, int decPlaces, string text)
        {
            // The value is rounded to the precision and split decPlaces digits from the units.
            // 999.6 at precision 0 rounds to 1000 and carries into 1+000, and 50 is padded to
            // 0+050.
            Assert.Equal(text, station.GetStationNumber(precision, decPlaces));
        }

        [Fact]
        public void Gsi16WordsAreZeroFilledMillimetres()
        {
            Assert.Equal("0000000000000012", "12".ToGSI16format());
            Assert.Equal("00000000000000KP", "KP".ToGSI16format());
            // Numbers are rounded to the given places and written in thousandths: 5123.456 at 2
            // places is 5123.46, written as 5123460.
            Assert.Equal("0000000005123460", 5123.456.ToGSI16format(2));
            Assert.Equal("0000000005123456", 5123.456.ToGSI16format(3));
        }

        [Fact]
        public void PointsWithinTheToleranceAreOneInAHashSet()
        {
            var points = new HashSet<CoordExPoint_StringNumber>
            {
                new CoordExPoint_StringNumber("1", new Point3d(100, 200, 0), "", "", ""),
                new CoordExPoint_StringNumber("2", new Point3d(100.00005, 200, 0), "", "", "")
            };
            // The second point is 0.00005 away and has another ID, yet the set keeps only one, so
            // equality and hashing go by position within a tolerance.
            Assert.Single(points);
        }

        [Fact]
        public void TypedNumbersTakeCommaOrDot()
        {
            Assert.Equal(2.5, "2,5".ToMyDouble(out bool comma));
            Assert.True(comma);
            Assert.Equal(2.5, "2.5".ToMyDouble(out bool dot));
            Assert.True(dot);
            "abc".ToMyDouble(out bool letters);
            Assert.False(letters);
            "1.2,3".ToMyDouble(out bool twoSymbols);
            Assert.False(twoSymbols);
        }
    }
}
