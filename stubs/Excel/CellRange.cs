// Stand-in for Excel's automation server: a rectangle of cells. RangeIndexer names its indexer
// "Range" (Range(name), relative to the range), CellRange adds Item(row, column) and the property
// without arguments; the class can't be named Range, as it has a member of that name.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Excel
{
    public abstract class RangeIndexer
    {
        [IndexerName("Range")]
        public CellRange this[string cell]
        {
            get
            {
                var range = (CellRange)this;
                string name = cell.Replace("$", "").ToUpperInvariant();
                int letters = name.TakeWhile(char.IsLetter).Count(), column = 0, row;
                foreach (char letter in name.Substring(0, letters)) column = column * 26 + letter - 'A' + 1;
                // Only one-cell names are read in this stub. An area such as A1:B2 and any bad
                // name throw ArgumentException, whereas Excel accepts areas and raises a
                // COMException for a bad name.
                if (letters == 0 || !int.TryParse(name.Substring(letters), out row) || row < 1)
                    throw new ArgumentException("Nom de cellule incorrect: " + cell);
                row += range.Row - 1;
                column += range.Column - 1;
                if (row > SheetCells.MaxRows || column > SheetCells.MaxColumns) throw new ArgumentException("Nom de cellule incorrect: " + cell);
                return new CellRange(range.Worksheet, row, column, row, column);
            }
        }
    }

    public class CellRange : RangeIndexer
    {
        internal enum Counting { Cells, Rows, Columns }

        // Shared by every Application of the process, as the system clipboard is.
        internal static Snapshot Clipboard;

        private readonly Counting _counting;

        internal CellRange(Worksheet worksheet, int row, int column, int lastRow, int lastColumn, Counting counting = Counting.Cells)
        {
            if (row < 1 || column < 1 || lastRow > SheetCells.MaxRows || lastColumn > SheetCells.MaxColumns)
                throw new ArgumentOutOfRangeException(nameof(row), "Hors de la feuille");
            Worksheet = worksheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            _counting = counting;
        }

        internal Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }

        public CellRange this[int row, int column] => new CellRange(Worksheet, Row + row - 1, Column + column - 1, Row + row - 1, Column + column - 1);
        public RangeIndexer Range => this;
        public CellRange Rows => new CellRange(Worksheet, Row, Column, LastRow, LastColumn, Counting.Rows);
        public CellRange Columns => new CellRange(Worksheet, Row, Column, LastRow, LastColumn, Counting.Columns);

        public int Count
        {
            get
            {
                int rows = LastRow - Row + 1, columns = LastColumn - Column + 1;
                return _counting == Counting.Rows ? rows : _counting == Counting.Columns ? columns : rows * columns;
            }
        }

        // One cell: its value, null when empty; more: object[,] with lower bounds of 1, as Excel gives.
        public object Value2
        {
            get
            {
                if (Row == LastRow && Column == LastColumn) return Get(Row, Column);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                        values[r - Row + 1, c - Column + 1] = Get(r, c);
                return values;
            }
            set
            {
                var values = value as object[,];
                for (int r = Row; r <= LastRow; r++)
                {
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        if (values == null) Set(r, c, value);
                        else if (r - Row <= values.GetUpperBound(0) - values.GetLowerBound(0) && c - Column <= values.GetUpperBound(1) - values.GetLowerBound(1))
                            Set(r, c, values[values.GetLowerBound(0) + r - Row, values.GetLowerBound(1) + c - Column]);
                    }
                }
            }
        }

        public object NumberFormat
        {
            get
            {
                string format;
                // A range of several cells gives its first cell's format in this stub, whereas
                // Excel gives null when the cells' formats differ.
                return Worksheet.Formats.TryGetValue((Row, Column), out format) ? format : "General";
            }
            set
            {
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                        Worksheet.Formats[(r, c)] = (string)value;
            }
        }

        // Values and formats.
        public void Clear()
        {
            foreach (var key in Worksheet.Values.Keys.Where(Contains).ToList()) Worksheet.Values.Remove(key);
            foreach (var key in Worksheet.Formats.Keys.Where(Contains).ToList()) Worksheet.Formats.Remove(key);
        }

        // With no destination the cells go to the clipboard, for Worksheet.Paste.
        public void Copy(object destination = null)
        {
            var snapshot = new Snapshot(this);
            var target = destination as CellRange;
            if (target == null) Clipboard = snapshot;
            else snapshot.PasteTo(target.Worksheet, target.Row, target.Column);
        }

        // Column widths, in characters, from the longest text of each column.
        public void AutoFit()
        {
            foreach (var column in Worksheet.Values.Where(v => Contains(v.Key)).GroupBy(v => v.Key.Column))
                Worksheet.Widths[column.Key] = Math.Min(255, column.Max(v => Convert.ToString(v.Value, CultureInfo.CurrentCulture).Length) + 2);
        }

        private bool Contains((int Row, int Column) key)
        {
            return key.Row >= Row && key.Row <= LastRow && key.Column >= Column && key.Column <= LastColumn;
        }

        private object Get(int row, int column)
        {
            object value;
            return Worksheet.Values.TryGetValue((row, column), out value) ? value : null;
        }

        // Numbers are kept as double; a string that reads as a number becomes one unless the cell is text ("@").
        private void Set(int row, int column, object value)
        {
            var code = value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
            double number;
            string format;
            Worksheet.Formats.TryGetValue((row, column), out format);
            if (code >= TypeCode.SByte && code <= TypeCode.Decimal) value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (code == TypeCode.DateTime) value = ((DateTime)value).ToOADate();
            else if (code == TypeCode.String && format != "@" && double.TryParse((string)value, NumberStyles.Float, CultureInfo.CurrentCulture, out number)) value = number;
            else if (code != TypeCode.Boolean && code != TypeCode.Empty && code != TypeCode.DBNull) value = value.ToString();
            if (code == TypeCode.Empty || code == TypeCode.DBNull || (value as string) == "") Worksheet.Values.Remove((row, column));
            else Worksheet.Values[(row, column)] = value;
        }

        internal class Snapshot
        {
            private readonly object[,] _values;
            private readonly string[,] _formats;

            internal Snapshot(CellRange range)
            {
                _values = new object[range.LastRow - range.Row + 1, range.LastColumn - range.Column + 1];
                _formats = new string[_values.GetLength(0), _values.GetLength(1)];
                for (int r = 0; r < _values.GetLength(0); r++)
                {
                    for (int c = 0; c < _values.GetLength(1); c++)
                    {
                        _values[r, c] = range.Get(range.Row + r, range.Column + c);
                        range.Worksheet.Formats.TryGetValue((range.Row + r, range.Column + c), out _formats[r, c]);
                    }
                }
            }

            internal void PasteTo(Worksheet worksheet, int row, int column)
            {
                var target = new CellRange(worksheet, row, column, row + _values.GetLength(0) - 1, column + _values.GetLength(1) - 1);
                target.Clear();
                for (int r = 0; r < _values.GetLength(0); r++)
                {
                    for (int c = 0; c < _values.GetLength(1); c++)
                    {
                        if (_formats[r, c] != null) worksheet.Formats[(row + r, column + c)] = _formats[r, c];
                        if (_values[r, c] != null) worksheet.Values[(row + r, column + c)] = _values[r, c];
                    }
                }
            }
        }
    }
}
