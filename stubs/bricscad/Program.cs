// Stand-in for the host program (the drawing program can't be had here): loads a plug-in
// assembly as the host does, runs the commands typed on standard input, and prints the drawing
// they leave.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace BricscadStandIn
{
    /// <summary>
    /// Runs a plug-in assembly the way the host does, in one in-memory drawing. It starts each
    /// non-abstract IExtensionApplication type and maps each CommandMethod global name to its
    /// method, case-insensitively, with a later method winning on a duplicate name. It then reads
    /// command names from input, runs each one, and prints the entities of the current space. An
    /// error thrown inside a command is printed and the run goes on.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: bricscad.exe PLUGIN.dll  (commands on standard input)");
                return 2;
            }
            Host.Run(args[0], Console.In, Console.Out);
            return 0;
        }
    }

    public static class Host
    {
        /// <summary>
        /// Opens a new drawing, loads the plug-in, runs the commands read from input (the lines
        /// after a command answer its prompts), unloads the plug-in and prints the drawing.
        /// </summary>
        public static Document Run(string pluginPath, TextReader input, TextWriter output)
        {
            Document doc = Application.DocumentManager.Open("Drawing1.dwg", input, output);
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            Type[] types;
            try
            {
                types = plugin.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types built on what this machine lacks (WPF under Mono) are left out.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var applications = new List<IExtensionApplication>();
            foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                application.Initialize();
                applications.Add(application);
            }

            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in types)
                foreach (MethodInfo method in type.GetMethods())
                    foreach (CommandMethodAttribute command in method.GetCustomAttributes<CommandMethodAttribute>())
                        commands[command.GlobalName] = method;

            var instances = new Dictionary<Type, object>();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string name = line.Trim();
                if (name.Length == 0) continue;
                output.WriteLine("Command: " + name);
                if (name.Equals("PLINE", StringComparison.OrdinalIgnoreCase))
                {
                    Pline(doc, input, output);
                }
                else if (commands.TryGetValue(name, out MethodInfo method))
                {
                    try
                    {
                        object instance = null;
                        if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out instance))
                            instances[method.DeclaringType] = instance = Activator.CreateInstance(method.DeclaringType);
                        method.Invoke(instance, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        output.WriteLine("\nError in " + name + ": " + ex.InnerException);
                    }
                }
                else
                {
                    output.WriteLine("Unknown command \"" + name + "\".");
                }
            }

            foreach (IExtensionApplication application in applications) application.Terminate();
            PrintDrawing(doc, output);
            return doc;
        }

        /// <summary>
        /// A polyline from the vertices typed as "x,y", one a line, until an empty line.
        /// </summary>
        private static void Pline(Document doc, TextReader input, TextWriter output)
        {
            var polyline = new Polyline();
            // Only points are asked for here. The host's PLINE also offers options such as Arc,
            // Close and Width, which this stub does not.
            var options = new Bricscad.EditorInput.PromptPointOptions("\nSpecify next point: ") { AllowNone = true };
            while (true)
            {
                var result = doc.Editor.GetPoint(options);
                if (result.Status == Bricscad.EditorInput.PromptStatus.Cancel) return;
                if (result.Status != Bricscad.EditorInput.PromptStatus.OK) break;
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(result.Value.X, result.Value.Y), 0, 0, 0);
            }
            if (polyline.NumberOfVertices < 2) return;

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                polyline.SetDatabaseDefaults();
                ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                tr.Commit();
            }
            output.WriteLine("Polyline " + polyline.ObjectId.Handle);
        }

        private static void PrintDrawing(Document doc, TextWriter output)
        {
            Database db = doc.Database;
            output.WriteLine("Drawing " + doc.Name);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    output.Write($"[{id.Handle}] {entity.DxfName} layer={entity.Layer}");
                    switch (entity)
                    {
                        case BlockReference blockRef:
                            output.Write($" name={blockRef.Name} position={blockRef.Position} scale={blockRef.ScaleFactors}");
                            foreach (ObjectId attId in blockRef.AttributeCollection)
                            {
                                var att = (AttributeReference)tr.GetObject(attId, OpenMode.ForRead);
                                output.Write($" {att.Tag}={att.TextString}{(att.Invisible ? "(invisible)" : "")}");
                            }
                            break;
                        case Polyline polyline:
                            for (int i = 0; i < polyline.NumberOfVertices; i++) output.Write(" " + polyline.GetPoint3dAt(i));
                            break;
                        case Table table:
                            output.Write($" position={table.Position}");
                            for (int r = 0; r < table.Rows.Count; r++)
                                output.Write(Environment.NewLine + "  | " + string.Join(" | ", Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString)));
                            break;
                    }
                    output.WriteLine();
                }
            }
            output.Flush();
        }
    }
}
