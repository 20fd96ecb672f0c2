namespace ExcelLateBinding
{
    using System;
    using System.IO;
    using System.Data;

    /// <summary>
	/// ExcelWriter.
	/// Writes an Excel file
    /// </summary>
	public class ExcelWriter : IDisposable
	{
        // Current column, row, count of columns, count of rows
        private int _columnCount, _columnIndex, _rowCount, _rowIndex;

        // Filename
        private string _filename;

        // Missing value
        private object _mis = Type.Missing;

        // Application object
        public object Application { get; private set; }

        // Workbook object
        public object Workbook { get; private set; }

        // Worksheet object
        public object Worksheet { get; private set; }

        // End-of-File flag
        public bool StreamEnded { get; private set; }

        /// <summary>
        /// Create a Microsoft Excel workbook for writing
        /// </summary>
        /// <param name="filename">The (file)name of the Microsoft Excel document</param>
        public ExcelWriter(string filename) : this(filename, null) { }

        /// <summary>
        /// Create a Microsoft Excel workbook for writing
        /// </summary>
        /// <param name="filename">The (file)name of the Microsoft Excel document</param>
        /// <param name="worksheetName">The name of the worksheet to write</param>
        public ExcelWriter(string filename, string worksheetName)
        {
            // Alerts are only turned off at the end of the constructor, so opening or adding the
            // workbook can still show dialogs.
            this.StreamEnded = false;
            _filename = filename;

            // Open Excel Instance
            Application = LateBinding.GetOrCreateInstance("Excel.Application");

            // Retrieve Instance.Workbooks
            var workbooks = Application.Get("Workbooks");

            // Open or create workbook; a file that cannot be opened quits the instance first
            try
            {
                Workbook = !File.Exists(filename) ?
                    // Add a new workbook
                    workbooks.Invoke("Add", _mis) :
                    // Open existing workbook
                    workbooks.Invoke("Open", filename);
            }
            catch { Close(); throw; }

            // Get worksheet
            if (String.IsNullOrEmpty(worksheetName)) Worksheet = Workbook.Get("ActiveSheet");
            else
            {
                try
                {
                    // Throws an exception when sheet does not exist
                    Worksheet = Workbook.Get("Worksheets").Get("Item", worksheetName);
                }
                catch
                {
                    // If it does not exist, create a new one
                    var newSheet = Workbook.Get("Worksheets").Invoke("Add", _mis);
                    // Setting Name throws if another sheet already uses it or the name is invalid,
                    // and that exception quits the instance first.
                    try { newSheet.Set("Name", worksheetName); }
                    catch { Close(); throw; }
                    Worksheet = newSheet;
                }
            }

            // The counts cover the whole sheet grid rather than the used range, so the cursor
            // limits are the sheet's full size.
            _rowIndex = 1;
            _columnIndex = 1;
            _rowCount = (int)Worksheet.Get("Rows").Get("Count");
            _columnCount = (int)Worksheet.Get("Columns").Get("Count");

            // Disable alerts
            Application.Set("DisplayAlerts", false);
        }

        /// <summary>
        /// Clear all contents of all cells
        /// </summary>
        public void Clear()
        {
            // Cells.Clear
            Worksheet.Get("Cells").Invoke("Clear");
        }

        /// <summary>
        /// Closes the file
        /// </summary>
        public void Close()
        {
            this.Dispose();
        }

        /// <summary>
		/// Save
		/// </summary>
		public void Save()
        {
            // Check if workbook was saved before
            if (File.Exists(_filename)) Workbook.Invoke("Save");
            else SaveAs(_filename);
        }

        /// <summary>
        /// Save as
        /// </summary>
        /// <param name="filename">Target filename</param>
        public void SaveAs(string filename)
        {
            // Backward compatibility
            int type = (string.Compare("11.0", (string)Application.Get("Version")) < 0 &&
                        filename.EndsWith(".xlsx", StringComparison.CurrentCultureIgnoreCase)) ?
                        /*xlOpenXMLWorkbook*/   51 : /*xlWorkbookNormal*/ -4143;

            // The two empty strings leave the password arguments blank; type 51 is the xlsx format
            // and -4143 the legacy xls format.
            Workbook.Invoke("SaveAs", filename, type, string.Empty, string.Empty, false, false, 1, 1);
        }

        /// <summary>
        /// Set sheet active
        /// </summary>
        /// <param name="sheetName">The name of the worksheet to write</param>
        public void SetActiveSheet(string sheetName)
        {
            // The end flag is cleared before the lookup, so it stays cleared even if adding the
            // sheet fails.
            StreamEnded = false;

            // Get worksheet
            try
            {
                // Throws an exception when sheet does not exist
                Worksheet = Workbook.Get("Worksheets").Get("Item", sheetName);
            }
            catch
            {
                // If it does not exist, create a new one
                var newSheet = Workbook.Get("Worksheets").Invoke("Add", _mis);
                // The new sheet gets Excel's default name first, and this Name set can throw on a
                // duplicate name.
                newSheet.Set("Name", sheetName);
                Worksheet = newSheet;
            }

            // Switching sheets resets the cursor to A1 on the new sheet.
            _rowIndex = 1;
            _columnIndex = 1;
            _rowCount = (int)Worksheet.Get("Rows").Get("Count");
            _columnCount = (int)Worksheet.Get("Columns").Get("Count");
        }

        /// <summary>
        /// Skips to the next row
        /// </summary>
        public void NewLine()
        {
            if (this.StreamEnded) throw new EndOfStreamException();
            if (_rowIndex < _rowCount)
            {
                _rowIndex++;
                _columnIndex = 1;
                return;
            }
            this.StreamEnded = true;
        }

        /// <summary>
        /// Writes a sigle cell. Writes to the next cell according to current position
        /// </summary>
        public void Write(object value)
        {
            // The text format is set before the value; setting it afterwards would not stop Excel
            // converting strings such as "007" to numbers.
            if (StreamEnded) throw new EndOfStreamException();

            // Add Value
            var cell = Worksheet.Get("Cells").Get("Item", _rowIndex, _columnIndex);

            // Force no save-time data-conversion
            if (value is string) cell.Set("NumberFormat", "@");

            // Write value
            cell.Set("Value2", value);

            // Writing the very last cell of the sheet ends the stream, and any later Write throws.
            if (_columnIndex == _columnCount)
            {
                // Next row
                if (_rowIndex < _rowCount)
                {
                    _rowIndex++;
                    _columnIndex = 1;
                }
                else
                {
                    this.StreamEnded = true;
                }
            }
            else
            {
                // Next column
                _columnIndex++;
            }
        }

        /// <summary>
        /// Writes a sigle cell at specified position
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="row">The cell row index</param>
        /// <param name="column">The cell column index</param>
        public void Write(object value, int row, int column)
        {
            _rowIndex = row;
            _columnIndex = column;
            Write(value);
        }

        /// <summary>
        /// Writes a sigle cell at specified position
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="cellName">The cell name</param>
        public void Write(object value, string cellName)
        {
            // An invalid cell name, a write after the stream has ended, or a failed COM call are
            // all swallowed silently.
            try
            {
                var rng = Worksheet.Get("Cells").Get("Range", cellName);
                _rowIndex = (int)rng.Get("Row");
                _columnIndex = (int)rng.Get("Column");

                this.Write(value);
            }
            catch
            {
                // Do nothing;
            }
        }

        /// <summary>
        /// Writes a row and skips to the next row
        /// </summary>
        /// <param name="values">Values</param>
        public void WriteLine(object[] values)
        {
            if (this.StreamEnded) throw new EndOfStreamException();

            // Values past the last sheet column are ignored.
            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];

                // Silent ignore
                if (_columnIndex > _columnCount) continue;
                var cell = Worksheet.Get("Cells").Get("Item", _rowIndex, _columnIndex);

                // Force no save-time data-conversion
                if (value is string) cell.Set("NumberFormat", "@");

                // Write value
                cell.Set("Value2", value);

                _columnIndex++;
            }

            // On the last row the stream ends, as NewLine does.
            if (_rowIndex < _rowCount)
            {
                // New line
                _rowIndex++;
                _columnIndex = 1;
                return;
            }
            this.StreamEnded = true;
        }

        /// <summary>
        /// Skips to the specified row and writes a row
        /// </summary>
        /// <param name="values">Values</param>
        /// <param name="row">The target row</param>
        /// <param name="column">The target column</param>
        public void WriteLine(object[] values, int row, int column)
        {
            _rowIndex = row;
            _columnIndex = column;
            WriteLine(values);
        }

        /// <summary>
        /// Writes a range of cells
        /// </summary>
        /// <param name="values">The range of values</param>
        public void WriteRange(object[,] values)
        {
            this.WriteRange(values, _rowIndex, _columnIndex);
        }

        /// <summary>
        /// Writes a range of cells
        /// </summary>
        /// <param name="values">The range of values</param>
        /// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
        public void WriteRange(object[,] values, int startRow, int startCol)
        {
            if (this.StreamEnded) throw new EndOfStreamException();
            // GetLength minus 1 gives the offset of the far corner; a 3x2 array at (1,1) covers
            // the cells from (1,1) to (3,2).
            var maxRows = values.GetLength(0) - 1;
            var maxCols = values.GetLength(1) - 1;
            // Overflow past the sheet's edge throws before anything is written.
            if (startRow + maxRows > _rowCount) throw new EndOfStreamException();
            if (startCol + maxCols > _columnCount) throw new EndOfStreamException();

            var rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow, startCol), Worksheet.Get("Cells", startRow + maxRows, startCol + maxCols));
            // Value2 takes a 0-based or a 1-based array, as long as its shape matches the range.
            rng.Set("Value2", values);
            // The cursor moves to column 1 of the row below the block, not back to startCol.
            _rowIndex = startRow + maxRows + 1;
            _columnIndex = 1;
        }

        /// <summary>
        /// Writes a datatable at the current position
        /// </summary>
        /// <param name="table">The datatable</param>
        public void WriteRange(DataTable table)
        {
            this.WriteRange(table, _rowIndex, _columnIndex);
        }

        /// <summary>
        /// Writes a datatable
        /// </summary>
        /// <param name="table">The datatable</param>
        /// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
        public void WriteRange(DataTable table, int startRow, int startCol)
        {
            if (this.StreamEnded) throw new EndOfStreamException();
            // Rows.Count has no minus 1 because the header row that ToArray2D adds takes up one
            // extra sheet row.
            var maxRows = table.Rows.Count;
            var maxCols = table.Columns.Count - 1;
            if (startRow + maxRows > _rowCount) throw new EndOfStreamException();
            if (startCol + maxCols > _columnCount) throw new EndOfStreamException();
            
            // Force no save-time data-conversion
            var rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow, startCol), Worksheet.Get("Cells", startRow, startCol + maxCols));
            // The header row is formatted as text so that column names such as "2020" stay
            // strings.
            rng.Set("NumberFormat", "@");

            for (int col = 0; col < table.Columns.Count; col++)
            {
                var type = table.Columns[col].DataType;
                string fmt = null;
                // Text format on the data cells keeps strings from being converted by Excel.
                if (type == typeof(string)) fmt = "@";

                // Optimize options
                else if (type == typeof(Int32)) fmt = "0";
                // General keeps the decimals that "0" would hide
                else if (type == typeof(Double)) fmt = "General";
                // Columns of any other type keep whatever number format the cells already have.
                // An empty table has no data cells, and the range would fall back on the header.
                if (fmt != null && maxRows > 0)
                {
                    rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow + 1, startCol + col), Worksheet.Get("Cells", startRow + maxRows, startCol + col));
                    rng.Set("NumberFormat", fmt);
                }
            }

            // Convert to 2-dimensional array
            rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow, startCol), Worksheet.Get("Cells", startRow + maxRows, startCol + maxCols));
            // The array has Rows.Count+1 rows, which matches the startRow..startRow+maxRows range.
            rng.Set("Value2", table.ToArray2D());
            _rowIndex = startRow + maxRows + 1;
            _columnIndex = 1;
        }

        /// <summary>
        /// Pastes from clipboard
        /// </summary>
        public void PasteFromClipboard()
        {
            var range = Worksheet.Get("Cells", 1, 1);
            // Pastes at A1 whatever is on the clipboard, no matter where the write cursor is.
            Worksheet.Invoke("Paste", range, false);
        }

        /// <summary>
        /// Disposes all unmanaged resources
        /// </summary>
        public void Dispose()
        {
            // Close Excel application only when opened
            if (Application != null)
            {
                // Enable alerts, also in an Excel that the user keeps
                Application.Set("DisplayAlerts", true);

                // It is not interactively used
                if (!Convert.ToBoolean(Application.Get("UserControl")))
                {
                    // Close Workbook and release reference
                    if (Workbook != null)
                    {
                        // The workbook is only closed when Excel is not under user control, so a
                        // user's open Excel session is not shut down; in that case the workbook
                        // stays open.
                        Workbook.Invoke("Close", false, _mis, _mis);
                        Workbook = null;
                    }

                    // Quit Excel
                    Application.Invoke("Quit");
                }
                // Release
                Application.ReleaseInstance();
                // Release happens in both cases, so this object no longer holds a reference to
                // Excel.
                Application = null;
            }
        }
    }
}
