// Stand-in for the host's Bricscad.ApplicationServices API (the drawing program can't be had
// here): one open drawing, its editor, system variables and modal windows.
using System;
using System.Collections.Generic;
using System.IO;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;

namespace Bricscad.ApplicationServices
{
    public class Document
    {
        internal Document(string name, TextReader input, TextWriter output)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(Database, input, output);
        }

        /// <summary>
        /// The drawing's full file name.
        /// </summary>
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }

        /// <summary>
        /// Opens a new drawing, named in the current folder, as the active one.
        /// </summary>
        internal Document Open(string name, TextReader input, TextWriter output)
        {
            MdiActiveDocument = new Document(Path.Combine(Directory.GetCurrentDirectory(), name), input, output);
            HostApplicationServices.WorkingDatabase = MdiActiveDocument.Database;
            return MdiActiveDocument;
        }
    }

    /// <summary>
    /// The host's main window, which owns the plug-in's modal windows. The stand-in has none.
    /// </summary>
    public class HostWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            // The stand-in drawing stays in model space, in its one viewport.
            { "TILEMODE", (short)1 },
            { "CVPORT", (short)2 }
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static HostWindow MainWindow { get; } = new HostWindow();

        public static object GetSystemVariable(string name)
        {
            if (!SystemVariables.TryGetValue(name, out object value)) throw new ArgumentException("eInvalidInput: unknown system variable " + name);
            return value;
        }

        /// <summary>
        /// Shows the WPF window modally (over the main window on the real host).
        /// </summary>
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition)
        {
            return window.ShowDialog();
        }
    }
}
