/*
 * Hooks the coordinate tool into the host CAD application: on load it creates one shared
 * DwgSubroutines instance, and on unload it disposes of it. Each of the four registered commands
 * forwards straight to a static DwgSubroutines method rather than through that instance.
 */
using EvleTec;
using Teigha.Runtime;

namespace PelvaNor
{
    public class MyCommands : IExtensionApplication
    {
        public static DwgSubroutines CoordExDwgSubroutines;

        // Initialize
        
        void IExtensionApplication.Initialize()
        {
            try{
                CoordExDwgSubroutines = new DwgSubroutines(true);
            }
            catch(System.Exception ex){
                // A load failure is shown to the user instead of being thrown, and the shared
                // instance stays null.
                System.Windows.Forms.MessageBox.Show("Error loading \"Coordex3\":" + System.Environment.NewLine + ex.ToString());
            }
        }

        // Terminate

        void IExtensionApplication.Terminate()
        {
            // The null-conditional call covers a load that failed before the instance was
            // assigned.
            CoordExDwgSubroutines?.Dispose();
        }



        [CommandMethod("CoordinateExtractor", "CEX3_SETTINGS", CommandFlags.Modal)]
        public void CEX3_SETTINGS()
        {
            DwgSubroutines.CEX3_SETTINGS();
        }
        [CommandMethod("CoordinateExtractor", "CEX3_COORDINATE_POINT", CommandFlags.Modal)]
        public void CEX3_COORDINATE_POINT()
        {
            DwgSubroutines.CEX3_COORDINATE_POINT();
        }
        [CommandMethod("CoordinateExtractor", "CEX3_COORDINATE_POLYLINE", CommandFlags.Modal)]
        public void CEX3_COORDINATE_POLYLINE()
        {
            DwgSubroutines.CEX3_COORDINATE_POLYLINE();
        }
        [CommandMethod("CoordinateExtractor", "CEX3_EXTRACT", CommandFlags.Modal)]
        public void CEX3_EXTRACT()
        {
            DwgSubroutines.CEX3_EXTRACT();
        }
    }
}
