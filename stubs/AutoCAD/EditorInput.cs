// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): a selection takes every entity of
// the drawing that passes the filter, as when the user answers ALL; messages go to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Cancel = -5002,
        Error = -5001
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
            Value = value;
        }

        public TypedValue[] Value { get; }
    }

    public class SelectedObject
    {
        public SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : List<SelectedObject> { }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Database _db;

        internal Editor(Database db)
        {
            _db = db;
        }

        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            var set = new SelectionSet();
            set.AddRange(_db.Objects.Where(o => filter.Value.All(o.Matches)).Select(o => new SelectedObject(o.ObjectId)));
            return new PromptSelectionResult(set.Count > 0 ? PromptStatus.OK : PromptStatus.Error, set.Count > 0 ? set : null);
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(message, parameter);
        }
    }
}
