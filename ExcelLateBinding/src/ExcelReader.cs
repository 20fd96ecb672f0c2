namespace ExcelLateBinding
{
    using System;
    using System.Data;
    using System.IO;

    /// <summary>
	/// ExcelReader.
	/// Read an Excel file
    /// </summary>
    public class ExcelReader : IDisposable
    {
        // Application object
        public object Application { get; private set; }

        // Workbook object
        public object Workbook { get; private set; }

        // Worksheet object
        public object Worksheet { get; private set; }

        // End-of-File flag
        public bool StreamEnded { get; private set; }

        // Current column, row, numrows, numcolumns
        private int _columnIndex, _rowIndex, _numColumns, _numRows;

        // private _mis (missing value)
        private object _mis = Type.Missing;

        /// <summary>
        /// Opens a Microsoft Excel file for read access
        /// </summary>
        /// <param name="filename">The(file)name of the Microsoft Excel document</param>
        public ExcelReader(string filename) : this(filename, null) { }

        /// <summary>
        /// Opens a Microsoft Excel file for read access
        /// </summary>
        /// <param name="filename">The(file)name of the Microsoft Excel document</param>
        /// <param name="worksheetName">The name of the worksheet to read</param>
        public ExcelReader(string filename, string worksheetName)
        {
            // Check file
            if (!File.Exists(filename)) throw new FileNotFoundException();

            // Open Excel Instance
            Application = LateBinding.GetOrCreateInstance("Excel.Application");

            // Disable alerts
            Application.Set("DisplayAlerts", false);

            // Open Workbook; a file that cannot be opened quits the instance first
            try { Workbook = Application.Get("Workbooks").Invoke("Open", filename); }
            catch { Close(); throw; }

            // Get worksheet
            if (String.IsNullOrEmpty(worksheetName)) Worksheet = Workbook.Get("ActiveSheet");
            else
            {
                // The sheet lookup fails for an unknown name, and the catch turns any such failure
                // into FileNotFoundException after closing the instance.
                try
                {
                    // Throws an exception when sheet does not exist
                    Worksheet = Workbook.Get("Worksheets").Get("Item", worksheetName);
                }
                catch
                {
                    // Free resources
                    Close();
                    throw new FileNotFoundException(String.Format("La feuille '{0}' n'existe pas", worksheetName));
                }
            }

            // Position is 1-based because Excel Cells(row, column) indexes start at 1.
            StreamEnded = false;
            _rowIndex = 1;
            _columnIndex = 1;

            // Get (max) rows and columns
            var usedRange = Worksheet.Get("UsedRange");
            // Reads index from A1, so the bounds are the used range's last row and column.
            _numRows = (int)usedRange.Get("Row") + (int)usedRange.Get("Rows").Get("Count") - 1;
            _numColumns = (int)usedRange.Get("Column") + (int)usedRange.Get("Columns").Get("Count") - 1;

            // A used range of a single cell may still be empty
            if (_numRows == 1 && _numColumns == 1)
            {
                // check for empty cell
                var cell = Worksheet.Get("Cells").Get("Item", 1, 1).Get("Value2");
                if (cell == null || (cell as string) == string.Empty)
                {
                    // empty
                    this.StreamEnded = true;
                }
            }
        }

        /// <summary>
        /// Closes the file
        /// </summary>
        public void Close()
        {
            // Close and Dispose do the same work; once it has run, Workbook and Application are
            // null and this reader can no longer be used.
            Dispose();
        }

        /// <summary>
        /// Set sheet active
        /// </summary>
        /// <param name="sheetName">The name of the worksheet to read</param>
        public void SetActiveSheet(string sheetName)
        {
            // Any failure here, not only an unknown sheet name, closes the workbook and quits
            // Excel before throwing, so the reader is unusable afterwards.
            try
            {
                // Throws an exception when sheet does not exist
                Worksheet = Workbook.Get("Worksheets").Get("Item", sheetName);

                StreamEnded = false;
                _rowIndex = 1;
                _columnIndex = 1;

                // Get (max) rows and columns
                var usedRange = Worksheet.Get("UsedRange");
                _numRows = (int)usedRange.Get("Row") + (int)usedRange.Get("Rows").Get("Count") - 1;
                _numColumns = (int)usedRange.Get("Column") + (int)usedRange.Get("Columns").Get("Count") - 1;

                // A used range of a single cell may still be empty
                if (_numRows == 1 && _numColumns == 1)
                {
                    // check for empty cell
                    var cell = Worksheet.Get("Cells").Get("Item", 1, 1).Get("Value2");
                    if (cell == null || (cell as string) == string.Empty)
                    {
                        // empty
                        this.StreamEnded = true;
                    }
                }
            }
            catch
            {
                // Free resources
                Close();
                throw new FileNotFoundException(String.Format("La feuille '{0}' n'existe pas", sheetName));
            }
        }

        /// <summary>
        /// Retrieves the current position of the cell
        /// </summary>
        public int Peek()
        {
            // Returns the 1-based linear cell number in row-major order; with 5 columns, row 2
            // column 3 gives 5*1+3 = 8.
            if (this.StreamEnded) return -1;

            return _numColumns * (_rowIndex - 1) + _columnIndex;
        }

        /// <summary>
        /// Skips to the first cell of the next line
        /// </summary>
        public void NewLine()
        {
            // Calling NewLine on the last row ends the stream instead of throwing; only a call
            // after that throws.
            if (this.StreamEnded) throw new EndOfStreamException();
            if (_rowIndex < _numRows)
            {
                _rowIndex++;
                _columnIndex = 1;
                return;
            }
            this.StreamEnded = true;
        }

        /// <summary>
        /// Reads the current cell
        /// </summary>
        /// <returns>Returns null if the file has ended</returns>
        public object Read()
        {
            if (StreamEnded) return null;
            // Value2 returns raw values: dates come back as doubles and currency comes back as a
            // plain double.
            object result = Worksheet.Get("Cells").Get("Item", _rowIndex, _columnIndex).Get("Value2");
            // The cursor wraps to column 1 of the next row after the last used column, and reading
            // the last cell ends the stream.
            if (_columnIndex == _numColumns)
            {
                // Next row
                if (_rowIndex < _numRows)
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
            return result;
        }

        /// <summary>
        /// Reads a specified cell. Read at the current position
        /// </summary>
        /// <param name="row">The index of the row</param>
        /// <param name="column">The index of the column</param>
        /// <returns>Returns null if the file has ended or no content at the specified position</returns>
        public object Read(int row, int column)
        {
            // No bounds check is made: a position past the used range is still read, and the
            // cursor wrap is based on that position.
            _rowIndex = row;
            _columnIndex = column;
            return Read();
        }

        /// <summary>
        /// Reads a specified cell
        /// </summary>
        /// <param name="cellName">Name of the cell</param>
        /// <returns>Returns null if the file has ended or no content at the specified position</returns>
        public object Read(string cellName)
        {
            try
            {
                var rng = Worksheet.Get("Cells").Get("Range", cellName);
                _rowIndex = (int)rng.Get("Row");
                _columnIndex = (int)rng.Get("Column");

                // Clears the end flag so a named cell can be read again after the stream has
                // ended.
                StreamEnded = false;
                return Read();
            }
            catch
            {
                // A bad cell name or a failed COM call returns null, which looks the same as
                // reading an empty cell.
                return null;
            }
        }

        /// <summary>
        /// Reads the full current row and skips to the next row
        /// </summary>
        /// <remarks>Returns null when called multiple times after reading the last line</remarks>
        /// <returns>Returns null if the file has ended or no content</returns>
        public object[] ReadLine()
        {
            if (StreamEnded) return null;

            // Always holds _numColumns values, whatever the current column is; cells before the
            // current column are included.
            var result = new object[_numColumns];
            for (int column = 0; column < _numColumns; column++)
            {
                result[column] = Worksheet.Get("Cells").Get("Item", _rowIndex, column + 1).Get("Value2");
            }

            // new line
            if (_rowIndex < _numRows)
            {
                _rowIndex++;
                _columnIndex = 1;
            }
            else
            {
                this.StreamEnded = true;
            }
            return result;
        }

        /// <summary>
        /// Reads as a column the specified row
        /// </summary>
        /// <param name="row">The row number to be read</param>
        /// <param name="column">The start column</param>
        /// <returns>Returns null if the file has ended or no content</returns>
        public object ReadLine(int row, int column)
        {
            // Setting the column has no effect, because ReadLine() always starts at column 1.
            _rowIndex = row;
            _columnIndex = column;
            return ReadLine();
        }

        /// <summary>
        /// Reads the remaining range of cells
        /// </summary>
        /// <remarks>Cell indexes of returned array starts at zero</remarks>
        /// <returns>Returns null if no content</returns>
        public object[,] ReadToEnd()
        {
            return Base0(Worksheet.Get("UsedRange").Get("Value2"));
        }

        /// <summary>
        /// Reads a range of cells
        /// </summary>
        /// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
        /// <remarks>Cell indexes of returned array starts at zero</remarks>
        /// <returns>Returns null if no content or specified cell out of bounds</returns>
        public object[,] ReadRange(int startRow, int startCol)
        {
            // Reads to the used range's last row and column.
            return ReadRange(startRow, startCol, _numRows, _numColumns);
        }

        /// <summary>
        /// Reads a range of cells
        /// </summary>
        /// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
        /// <param name="endRow">The end row index</param>
        /// <param name="endCol">The end column index</param>
        /// <remarks>Cell indexes of returned array starts at zero</remarks>
        /// <returns>Returns null if no content or specified cell out of bounds</returns>
        public object[,] ReadRange(int startRow, int startCol, int endRow, int endCol)
        {
            // Reversed bounds throw, while a start past the used range returns null instead.
            if (endRow < startRow || endCol < startCol) throw new IndexOutOfRangeException();
            if (_numRows < startRow || _numColumns < startCol) return null;
            // Range(Cells(a,b), Cells(c,d)) gives the rectangle between the two corner cells,
            // inclusive.
            var rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow, startCol), Worksheet.Get("Cells", endRow, endCol));
            return Base0(rng.Get("Value2"));
        }

        /// <summary>
		/// Reads to end into a DataTable
		/// </summary>
		/// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
		public DataTable RangeToDataTable(int startRow, int startCol)
		{
			// The first row of the range becomes the column names of the DataTable.
			return RangeToDataTable(startRow, startCol, _numRows, _numColumns);
		}

		/// <summary>
		/// Reads into a DataTable
		/// </summary>
		/// <param name="startRow">The start row index</param>
        /// <param name="startCol">The start column index</param>
		/// <param name="endRow">The end row index</param>
        /// <param name="endCol">The end column index</param>
		public DataTable RangeToDataTable(int startRow, int startCol, int endRow, int endCol)
		{
			if (endRow < startRow || endCol < startCol) throw new IndexOutOfRangeException();
			if (_numRows < startRow || _numColumns < startCol) return null;
			var rng = Worksheet.Get("Range", Worksheet.Get("Cells", startRow, startCol), Worksheet.Get("Cells", endRow, endCol));
            // Base0 also turns the value of a one-cell range into an array.
            return Base0(rng.Get("Value2")).ToDataTable();
		}

        /// <summary>
        /// Put used range to the clipboard
        /// </summary>
        public void CopyToClipBoard()
        {
            // Copy with a missing destination puts the range on the system clipboard, ready for
            // ExcelWriter.PasteFromClipboard.
            Worksheet.Get("UsedRange").Invoke("Copy", _mis);
        }

        /// <summary>
        /// Disposes all unmanaged resources
        /// </summary>
        public void Dispose()
		{
            // Close Excel application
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
                        // Closes without saving, and the false argument suppresses the save prompt.
                        Workbook.Invoke("Close", false, _mis, _mis);
                        Workbook = null;
                    }

                    // Quit Excel
                    Application.Invoke("Quit");
                }

                // Release
                Application.ReleaseInstance();
                Application = null;
            }
		}

		// Convert 1-based to 0-based array; a one-cell range gives its value alone
		private object[,] Base0(object value)
		{
			var source = value as object[,];
			if (source == null) return new object[,] { { value } };
			// Excel returns arrays with lower bounds of 1 in both dimensions, and this copy
			// assumes exactly that.
			int rows = source.GetLength(0);
			int columns = source.GetLength(1);
			var destination = new object[rows, columns];
			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					// Shifts each index down by one: source[1,1] ends up at destination[0,0].
					destination[row, column] = source[row + 1, column + 1];
				}
			}
			return destination;
		}
	}
}
