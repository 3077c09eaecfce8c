// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// Autodesk.AutoCAD.EditorInput: the command line on the console (messages to standard output,
// answers from Console.In) and selection of objects by DXF name.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        Error,
    }

    public class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions
    {
        public PromptIntegerOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public int DefaultValue { get; set; }
        public int UpperLimit { get; set; } = int.MaxValue;
        public bool UseDefaultValue { get; set; }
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

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value)
            : base(status, null)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class SelectionFilter
    {
        internal readonly TypedValue[] Values;

        public SelectionFilter(TypedValue[] value)
        {
            Values = (TypedValue[])value.Clone();
        }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(SelectionSet value)
        {
            Value = value;
            Status = value == null ? PromptStatus.Error : PromptStatus.OK;
        }

        public PromptStatus Status { get; }
        /// <summary>Null when nothing was selected.</summary>
        public SelectionSet Value { get; }
    }

    /// <summary>The document's command line.</summary>
    public class Editor
    {
        private readonly Database db;

        internal Editor(Database db)
        {
            this.db = db;
        }

        /// <summary>True while the last text written did not end a line (the host then starts
        /// its own notes on a new line).</summary>
        internal static bool LineOpen;

        /// <summary>Writes the text as given (no line break added).</summary>
        public void WriteMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            Console.Out.Write(message);
            Console.Out.Flush();
            LineOpen = !message.EndsWith("\n");
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Message, options.UseDefaultValue ? options.DefaultValue : null);
            if (line == null)
                return new PromptResult(PromptStatus.Cancel, null);
            if (!options.AllowSpaces)
            {
                line = line.TrimStart(' ');
                int space = line.IndexOf(' ');
                if (space >= 0)
                    line = line.Substring(0, space);
            }
            if (line.Length == 0 && options.UseDefaultValue)
                line = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, line);
        }

        /// <summary>Asks again after a note until it gets an acceptable whole number.</summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message, options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null);
                if (line == null)
                    return new PromptIntegerResult(PromptStatus.Cancel, 0);
                line = line.Trim();
                int value;
                if (line.Length == 0 && options.UseDefaultValue)
                    value = options.DefaultValue;
                else if (!int.TryParse(line, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                {
                    WriteMessage("\nRequires an integer value.");
                    continue;
                }
                if (value < 0 && !options.AllowNegative)
                    WriteMessage("\nValue must not be negative.");
                else if (value > options.UpperLimit)
                    WriteMessage("\nValue must be " + options.UpperLimit.ToString(CultureInfo.InvariantCulture) + " or less.");
                else
                    return new PromptIntegerResult(PromptStatus.OK, value);
            }
        }

        /// <summary>Selects the drawing's entities whose DXF name equals (ignoring case) the
        /// filter's DxfCode.Start value; all entities when the filter has none.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            string name = null;
            foreach (TypedValue value in filter.Values)
                if (value.TypeCode == (short)DxfCode.Start)
                    name = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            var ids = new List<ObjectId>();
            foreach (DBObject obj in db.Objects.Values)
                if (obj is Autodesk.Aec.DatabaseServices.Entity entity && !entity.Erased
                    && (name == null || string.Equals(entity.DxfName, name, StringComparison.OrdinalIgnoreCase)))
                    ids.Add(entity.ObjectId);
            return new PromptSelectionResult(ids.Count == 0 ? null : new SelectionSet(ids.ToArray()));
        }

        /// <summary>Writes "message <default>: " (a colon ending the message moves behind the
        /// default) and reads a line; null at end of input.</summary>
        private string Ask(string message, string defaultText)
        {
            message = (message ?? "").TrimEnd(' ', ':');
            WriteMessage(message + (defaultText == null ? "" : " <" + defaultText + ">") + ": ");
            return Console.In.ReadLine();
        }
    }
}
