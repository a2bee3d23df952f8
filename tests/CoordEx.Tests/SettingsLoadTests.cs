/*
 * Checks where settings are loaded from at start: the file named in the user settings, else the
 * default file beside the plug-in, else the built-in defaults. The default file is deleted first
 * and again in finally, so the outcome does not depend on files left by other runs.
 */
using System.IO;
using System.Linq;
using EvleTec;
using Teigha.DatabaseServices;
using Xunit;

namespace CoordEx.Tests
{
    public class SettingsLoadTests
    {
        [Fact]
        public void LoadReadsTheNamedFileElseTheDefaultFileElseKeepsTheDefaults()
        {
            string named = Path.GetTempFileName();
            File.WriteAllText(named, "{\"Layer\":\"Named\",\"BlockRefScale\":2.0}");
            File.Delete(HostSession.DefaultSettingsFile);
            try
            {
                var doc = HostSession.Run("CEX3_COORDINATE_POINT|1|||1,1|", named);
                Assert.Equal("Named", DwgSubroutines.CoordExSettings.Layer);
                BlockReference point = HostSession.Entities<BlockReference>(doc).Single();
                Assert.Equal("Named", point.Layer);
                // The named file's BlockRefScale of 2 replaces the 0.5 seen in PointCommandTests.
                Assert.Equal(2.0, point.ScaleFactors.X);
                // Terminate saved the user settings, which still name the file.
                EvleTec.Properties.Settings.Default.Reload();
                Assert.Equal(named, EvleTec.Properties.Settings.Default.CoordEx_CurrentSettingsFile);

                // The named file is missing and so is the default file, so the built-in layer
                // Coordinates stays.
                HostSession.Run("", Path.Combine(Path.GetTempPath(), "missing.json"));
                Assert.Equal("Coordinates", DwgSubroutines.CoordExSettings.Layer);
                DwgSubroutines.CoordExSettings.Save();
                // Saving after that load creates the default file beside the plug-in.
                Assert.True(File.Exists(HostSession.DefaultSettingsFile));

                File.WriteAllText(HostSession.DefaultSettingsFile, "{\"Layer\":\"Default\"}");
                HostSession.Run("");
                Assert.Equal("Default", DwgSubroutines.CoordExSettings.Layer);
                // Keys missing from the file, such as IDTag, keep their built-in values.
                Assert.Equal("ID", DwgSubroutines.CoordExSettings.IDTag);
            }
            finally
            {
                File.Delete(named);
                File.Delete(HostSession.DefaultSettingsFile);
            }
        }
    }
}
