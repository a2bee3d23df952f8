using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bricscad.ApplicationServices;
using BricscadStandIn;
using Teigha.DatabaseServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoordEx.Tests
{
    /// <summary>
    /// Runs typed commands through the host stand-in, which loads the built plug-in as the
    /// host does, and reads the drawing they leave.
    /// </summary>
    internal static class HostSession
    {
        public static string PluginPath => typeof(EvleTec.DwgSubroutines).Assembly.Location;
        /// <summary>
        /// The default settings file sits beside the built plug-in.
        /// </summary>
        public static string DefaultSettingsFile => Path.Combine(Path.GetDirectoryName(PluginPath), "CoordExDefaultSettings.json");

        public static Document Run(string script, string settingsFile = "")
        {
            // This is set before the host starts so the loading at start picks it up, as
            // SettingsLoadTests checks. It is shared static state, which is one reason the
            // assembly turns off parallel test runs.
            EvleTec.Properties.Settings.Default.CoordEx_CurrentSettingsFile = settingsFile;
            // Each pipe becomes a line break, so each segment is one typed answer and an empty
            // segment is a bare Enter. The host's output is discarded.
            return Host.Run(PluginPath, new StringReader(script.Replace("|", Environment.NewLine)), TextWriter.Null);
        }

        public static List<T> Entities<T>(Document doc) where T : Entity
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only the current space is read, so entities held in other block records are not
                // returned.
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                return space.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
            }
        }

        public static Dictionary<string, string> Attributes(BlockReference blockRef)
        {
            using (Transaction tr = blockRef.Database.TransactionManager.StartTransaction())
            {
                // Results are keyed by tag, and ToDictionary throws if a block carries the same
                // tag twice.
                return blockRef.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(a => a.Tag, a => a.TextString);
            }
        }

        public static string[] Row(Table table, int row)
        {
            // Returns one text per column, from column 0 to the last, so for a table split into
            // blocks it returns every block's cells for that row.
            return Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[row, c].TextString).ToArray();
        }
    }

    /// <summary>
    /// Answers the next Windows Forms save dialog as a user does: finds the field holding the
    /// proposed file name, types the path into it and presses Save.
    /// </summary>
    internal sealed class SaveDialogAnswer : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread's message loop, which the modal save dialog
        /// keeps running, so the tick can reach the dialog's controls.
        /// </summary>
        private readonly Timer m_Timer = new Timer { Interval = 200 };

        public SaveDialogAnswer(string proposedName, string path)
        {
            m_Timer.Tick += (sender, e) =>
            {
                // The open forms are copied first, because pressing Save closes the dialog and
                // would change OpenForms during the loop.
                foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    Control name = Descendants(form).FirstOrDefault(c => (c is ComboBox || c is TextBox) && c.Text.StartsWith(proposedName));
                    Button save = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Save");
                    if (name != null && save != null)
                    {
                        // The timer is stopped before clicking so the answer is given only once.
                        m_Timer.Stop();
                        name.Text = path;
                        save.PerformClick();
                    }
                }
            };
            m_Timer.Start();
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            // Walks depth-first, each control before its children, so it reaches fields nested
            // inside panels.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        public void Dispose()
        {
            m_Timer.Dispose();
        }
    }
}
