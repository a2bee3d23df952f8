// Stand-in for the host's Bricscad.EditorInput API (the drawing program can't be had here):
// an editor that writes each prompt to its output and reads the answer from the next line of
// its input. A line "ESC", or the end of input, cancels any prompt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Bricscad.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Error = -5001,
        Cancel = -5002,
        OK = 5100
    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message)
        {
        }

        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class KeywordCollection : IEnumerable<string>
    {
        private readonly List<string> m_Keywords = new List<string>();

        public string Default { get; set; }

        public void Add(string globalName)
        {
            m_Keywords.Add(globalName);
        }

        public IEnumerator<string> GetEnumerator() => m_Keywords.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message)
        {
        }

        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message)
        {
        }

        public double DefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message)
        {
        }

        public int DefaultValue { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message)
        {
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public string MessageForRemoval { get; set; } = "\nRemove objects: ";
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, "")
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, "")
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, "")
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId objectId)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> m_Objects;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            m_Objects = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count => m_Objects.Count;
        public IEnumerator<SelectedObject> GetEnumerator() => m_Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(SelectionSet value)
        {
            Value = value;
            Status = value != null && value.Count > 0 ? PromptStatus.OK : value == null ? PromptStatus.Cancel : PromptStatus.Error;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>
    /// Conditions that an entity must all pass: entity type, block name and layer name,
    /// between AND operators.
    /// </summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] m_Values;

        public SelectionFilter(TypedValue[] value)
        {
            m_Values = value;
        }

        internal bool Passes(Entity entity)
        {
            foreach (TypedValue value in m_Values)
            {
                string text = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                bool ok;
                switch ((DxfCode)value.TypeCode)
                {
                    case DxfCode.Operator:
                        if (text != "<AND" && text != "AND>") throw new NotSupportedException("the stand-in filter knows only AND: " + text);
                        ok = true;
                        break;
                    case DxfCode.Start:
                        ok = string.Equals(entity.DxfName, text, StringComparison.OrdinalIgnoreCase);
                        break;
                    case DxfCode.BlockName:
                        ok = entity is BlockReference blockRef && string.Equals(blockRef.Name, text, StringComparison.OrdinalIgnoreCase);
                        break;
                    case DxfCode.LayerName:
                        ok = string.Equals(entity.Layer, text, StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        throw new NotSupportedException("the stand-in filter does not know DXF code " + value.TypeCode);
                }
                if (!ok) return false;
            }
            return true;
        }
    }

    public class JigPrompts
    {
        private readonly Editor m_Editor;

        internal JigPrompts(Editor editor)
        {
            m_Editor = editor;
        }

        /// <summary>
        /// A typed point; an empty line gives None.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            PromptPointResult result = m_Editor.GetPoint(new PromptPointOptions(options.Message) { AllowNone = true });
            LastStatus = result.Status;
            return result;
        }

        internal PromptStatus LastStatus { get; private set; } = PromptStatus.Cancel;
    }

    public abstract class EntityJig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        public Entity Entity { get; }

        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool Update();
    }

    public class Editor
    {
        private readonly Database m_Database;
        private readonly TextReader m_Input;
        private readonly TextWriter m_Output;

        internal Editor(Database database, TextReader input, TextWriter output)
        {
            m_Database = database;
            m_Input = input;
            m_Output = output;
        }

        /// <summary>
        /// The world coordinate system: the stand-in has no other.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message)
        {
            m_Output.Write(message);
            m_Output.Flush();
        }

        public void SwitchToPaperSpace()
        {
            throw new NotSupportedException("the stand-in drawing stays in model space");
        }

        /// <summary>
        /// Writes the prompt and reads the answer: null for a cancel (ESC or the end of input).
        /// </summary>
        private string Ask(string message)
        {
            WriteMessage(message);
            string line = m_Input.ReadLine();
            m_Output.WriteLine(line ?? "*Cancel*");
            if (line == null || line.Trim().Equals("ESC", StringComparison.OrdinalIgnoreCase)) return null;
            return line;
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Message);
            if (line == null) return new PromptResult(PromptStatus.Cancel, "");
            if (line.Length == 0 && options.UseDefaultValue) line = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string message = options.Message + "[" + string.Join("/", options.Keywords) + "]" + (options.Keywords.Default != null ? " <" + options.Keywords.Default + ">" : "") + ": ";
            while (true)
            {
                string line = Ask(message);
                if (line == null) return new PromptResult(PromptStatus.Cancel, "");
                line = line.Trim();
                if (line.Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                string keyword = options.Keywords.FirstOrDefault(k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase));
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, line);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        /// <summary>
        /// Reads a number under the options: null with the status where the prompt ends without one.
        /// </summary>
        private double? AskNumber(PromptNumericalOptions options, double defaultValue, bool integer, out PromptStatus status)
        {
            while (true)
            {
                status = PromptStatus.OK;
                string line = Ask(options.Message);
                if (line == null)
                {
                    status = PromptStatus.Cancel;
                    return null;
                }
                line = line.Trim();
                if (line.Length == 0)
                {
                    if (options.UseDefaultValue) return defaultValue;
                    if (options.AllowNone)
                    {
                        status = PromptStatus.None;
                        return null;
                    }
                    continue;
                }
                NumberStyles style = integer ? NumberStyles.Integer : NumberStyles.Float;
                if (!double.TryParse(line, style, CultureInfo.InvariantCulture, out double value) || (integer && (value < int.MinValue || value > int.MaxValue)))
                    WriteMessage(integer ? "\nRequires an integer value." : "\nRequires numeric value.");
                else if (value == 0 && !options.AllowZero)
                    WriteMessage("\nValue must be nonzero.");
                else if (value < 0 && !options.AllowNegative)
                    WriteMessage("\nValue must be positive.");
                else
                    return value;
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            double? value = AskNumber(options, options.DefaultValue, false, out PromptStatus status);
            return new PromptDoubleResult(status, value ?? 0);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            double? value = AskNumber(options, options.DefaultValue, true, out PromptStatus status);
            return new PromptIntegerResult(status, (int)(value ?? 0));
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null) return new PromptPointResult(PromptStatus.Cancel, new Point3d());
                line = line.Trim();
                if (line.Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, new Point3d());
                    continue;
                }
                string[] parts = line.Split(',');
                var xyz = new double[3];
                bool ok = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; ok && i < parts.Length; i++)
                {
                    ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]);
                }
                if (ok) return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        /// <summary>
        /// The entities of model space, not erased, that pass the filter.
        /// </summary>
        private List<ObjectId> Candidates(SelectionFilter filter)
        {
            var tr = m_Database.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(m_Database.CurrentSpaceId, OpenMode.ForRead);
            return space.Where(id => filter == null || filter.Passes((Entity)tr.GetObject(id, OpenMode.ForRead))).ToList();
        }

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            return new PromptSelectionResult(new SelectionSet(Candidates(filter)));
        }

        /// <summary>
        /// Answered with ALL, or with entity handles separated by spaces.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Ask(options.MessageForAdding);
            if (line == null) return new PromptSelectionResult(null);
            List<ObjectId> candidates = Candidates(filter);
            if (line.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)) return new PromptSelectionResult(new SelectionSet(candidates));

            var taken = new List<ObjectId>();
            foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = long.TryParse(word, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle) ? m_Database.GetObjectId(handle) : ObjectId.Null;
                if (candidates.Contains(id) && (options.AllowDuplicates || !taken.Contains(id))) taken.Add(id);
            }
            WriteMessage($"\n{taken.Count} found");
            return new PromptSelectionResult(new SelectionSet(taken));
        }

        /// <summary>
        /// Drags the jig's entity: the sampler takes the typed point, and the entity is updated
        /// where it gives one.
        /// </summary>
        public PromptResult Drag(EntityJig jig)
        {
            var prompts = new JigPrompts(this);
            // The sampler runs once on one typed point, whereas the host's editor calls it over
            // and over as the cursor moves, until a point is picked or the prompt ends.
            if (jig.Sampler(prompts) == SamplerStatus.Cancel)
                return new PromptResult(prompts.LastStatus == PromptStatus.OK ? PromptStatus.Cancel : prompts.LastStatus, "");
            jig.Update();
            return new PromptResult(PromptStatus.OK, "");
        }
    }
}
