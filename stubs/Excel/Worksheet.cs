// Stand-in for Excel's automation server: a worksheet, its cells held in memory.
// Excel's Cells(row, column) and Range(...) are properties with arguments. C# declares those only as
// indexers, and all indexers of a class share one name ([IndexerName]), so each name has its own base
// class: SheetCells names its indexer "Cells", SheetRanges over it "Range". Worksheet adds the
// properties without arguments. Reflection (ExcelLateBinding: Get("Cells", r, c), Get("Range", a, b))
// finds the indexers by name; `dynamic` (ExcelDynamic: ws.Cells[r, c], ws.Range[a, b]) reads the
// property and indexes what it returns. This shape answers both callers under Mono.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Excel
{
    public abstract class SheetCells
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;

        [IndexerName("Cells")]
        public CellRange this[int row, int column] => new CellRange((Worksheet)this, row, column, row, column);
    }

    public abstract class SheetRanges : SheetCells
    {
        [IndexerName("Range")]
        public CellRange this[object cell] => this[cell, cell];

        [IndexerName("Range")]
        public CellRange this[object cell1, object cell2]
        {
            get
            {
                var first = cell1 as CellRange ?? ((Worksheet)this).Cells.Range[(string)cell1];
                var last = cell2 as CellRange ?? ((Worksheet)this).Cells.Range[(string)cell2];
                return new CellRange((Worksheet)this, Math.Min(first.Row, last.Row), Math.Min(first.Column, last.Column),
                    Math.Max(first.LastRow, last.LastRow), Math.Max(first.LastColumn, last.LastColumn));
            }
        }
    }

    public class Worksheet : SheetRanges
    {
        private string _name;
        internal readonly Dictionary<(int Row, int Column), object> Values = new Dictionary<(int Row, int Column), object>();
        internal readonly Dictionary<(int Row, int Column), string> Formats = new Dictionary<(int Row, int Column), string>();
        internal readonly Dictionary<int, int> Widths = new Dictionary<int, int>();

        internal Worksheet(Workbook workbook, string name)
        {
            Parent = workbook;
            _name = name;
        }

        internal Workbook Parent { get; }

        public string Name
        {
            get { return _name; }
            set
            {
                if (Parent.Worksheets.Items.Exists(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new COMException("Ce nom est déjà pris: " + value);
                _name = value;
            }
        }

        public CellRange Cells => new CellRange(this, 1, 1, MaxRows, MaxColumns);
        public SheetRanges Range => this;
        public CellRange Rows => new CellRange(this, 1, 1, MaxRows, MaxColumns, CellRange.Counting.Rows);
        public CellRange Columns => new CellRange(this, 1, 1, MaxRows, MaxColumns, CellRange.Counting.Columns);

        // From the first to the last used cell; A1 on an empty sheet.
        public CellRange UsedRange
        {
            get
            {
                if (Values.Count == 0) return new CellRange(this, 1, 1, 1, 1);
                int top = MaxRows, left = MaxColumns, bottom = 1, right = 1;
                foreach (var key in Values.Keys)
                {
                    top = Math.Min(top, key.Row);
                    left = Math.Min(left, key.Column);
                    bottom = Math.Max(bottom, key.Row);
                    right = Math.Max(right, key.Column);
                }
                return new CellRange(this, top, left, bottom, right);
            }
        }

        // Pastes what CellRange.Copy put on the clipboard, its top-left corner at the destination.
        public void Paste(object destination = null, object link = null)
        {
            var clip = CellRange.Clipboard;
            if (clip == null) throw new COMException("Le presse-papiers est vide");
            var anchor = destination as CellRange ?? Cells[1, 1];
            clip.PasteTo(this, anchor.Row, anchor.Column);
        }
    }
}
