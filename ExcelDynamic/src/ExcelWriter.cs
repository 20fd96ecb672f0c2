using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;

namespace ExcelDynamic
{
	// Low level class
	public class ExcelWriter : IDisposable
	{
		#region Properties

		public dynamic Application { get; private set; }
		public dynamic Workbook { get; private set; }
		public dynamic Worksheet { get; private set; }

		/// <summary>
		/// Indicator when export is finished.
		/// Attempt to write to the object after it is finished will throw an EndOfStreamException.
		/// </summary>
		public bool StreamEnded { get; private set; }

		#endregion Properties

		private int _numColumns;
		private int _numRows;

		private int _columnIndex;
		private int _rowIndex;

		private string _fileName;

		#region Constructors

		/// <summary>
		/// Creates or opens the given file,
		/// creates or opens the given sheet name,
		/// prepares to write rows no wider than the worksheet's column count,
		/// no longer than the worksheet's row count.
		/// </summary>
		public ExcelWriter(string fileName, string sheetName = null)
		{
			StreamEnded = false;
			_fileName = fileName;

			// Open or deploy a new Excel workbook.
			try
			{
				// Attaches to an already running Excel if there is one, so Dispose checks
				// UserControl before quitting a shared instance.
				Application = Marshal.GetActiveObject("Excel.Application");
			}
			catch
			{
				// servers should have the permission 
				// to create a com object for excel
				Application = Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application");
			}
			if (!File.Exists(fileName))
			{
				Workbook = Application.Workbooks.Add();
			}
			else
			{
				// A file that cannot be opened does not leave the instance running.
				try
				{
					Workbook = Application.Workbooks.Open(fileName);
				}
				catch
				{
					Dispose();
					throw;
				}
			}

			// Open or create the given sheet name.
			if (string.IsNullOrEmpty(sheetName))
			{
				Worksheet = Workbook.ActiveSheet;
			}
			else
			{
				try
				{
					Worksheet = Workbook.Worksheets[sheetName];
				}
				catch
				{
					dynamic newWS = Workbook.Worksheets.Add();
					try
					{
						newWS.Name = sheetName;
					}
					catch
					{
						// A name that is taken or invalid does not leave the instance running.
						Dispose();
						throw;
					}
					Worksheet = newWS;
				}
			}

			// Get dimensions of work sheet.
			_numColumns = (int)Worksheet.Columns.Count;
			_numRows = (int)Worksheet.Rows.Count;

			// Start writing at beginning of worksheet.
			_columnIndex = 1;
			_rowIndex = 1;

			// Do not prompt the user for confirmation when overwriting a file.
			Application.DisplayAlerts = false;
		}

		#endregion Constructors

		#region Low-level Methods

		/// <summary>
		/// Clears the entire worksheet.
		/// </summary>
		public void Clear()
		{
		    Worksheet.Cells.Clear();
		}

		/// <summary>
		/// Closes the workbook without saving, ends the Excel process
		/// and frees resources
		/// </summary>
		public void Close()
		{
			Dispose();
		}

		/// <summary>
		/// Saves the current Excel file.
		/// </summary>
		public void Save()
		{
			// An existing file keeps its current format through Save; only a new file gets the
			// format chosen from the version and extension.
			if (File.Exists(_fileName))
			{
				Workbook.Save();
			}
			else
			{
				// Save to OOXML format.
				int oSaveAsFormat =
					string.Compare("11.0", Application.Version) < 0 && _fileName.EndsWith(".xlsx", StringComparison.CurrentCultureIgnoreCase) ?
						51 : //  xlOpenXMLWorkbook in xlsx
						-4143; // xlWorkbookNormal in xls
				Workbook.SaveAs(_fileName, oSaveAsFormat);
			}
		}

		/// <summary>
		/// Saves as a new file.
		/// </summary>
		/// <param name="fileName"></param>
		public void SaveAs(string fileName)
		{
			// Save to OOXML format.
			int oSaveAsFormat =
				string.Compare("11.0", Application.Version) < 0 && fileName.EndsWith(".xlsx", StringComparison.CurrentCultureIgnoreCase) ?
				51 :
				-4143;

			Workbook.SaveAs(fileName, oSaveAsFormat);
		}

		/// <summary>
		/// Opens or creates the given sheet name.
		/// </summary>
		/// <param name="sheetName"></param>
		public void SetActiveSheet(string sheetName)
		{
			StreamEnded = false;

			try
			{
				// Set to specified sheet.
				Worksheet = Workbook.Worksheets[sheetName];
			}
			catch
			{
				// Sheet doesn't exist, so add it.
				dynamic newWS = Workbook.Worksheets.Add();
				newWS.Name = sheetName;
				Worksheet = newWS;
			}

			// Start writing at beginning of worksheet.
			_columnIndex = 1;
			_rowIndex = 1;

			// Get dimensions of work sheet.
			_numColumns = (int)Worksheet.Columns.Count;
			_numRows = (int)Worksheet.Rows.Count;
		}

		#endregion Low-level Methods

		#region Write

		/// <summary>
		/// Advances the stream to the start of the next line.
		/// Raises an exception if the object is not open.
		/// </summary>
		public void NewLine()
		{
			if (StreamEnded)
				throw new EndOfStreamException();

			// On the last worksheet row the stream ends instead of wrapping, and every later write
			// throws EndOfStreamException.
			if (_rowIndex < _numRows)
			{
				_rowIndex++;
				_columnIndex = 1;
			}
			else
			{
				StreamEnded = true;
				return;
			}
		}

		/// <summary>
		/// Writes the given value in the current cell position.
		/// Does not advance past the current row.
		/// Raises an exception if the object is not open.
		/// </summary>
		public void Write(object value)
		{
			if (StreamEnded)
				throw new EndOfStreamException();

			// Select the single cell.
			dynamic cell = Worksheet.Cells[_rowIndex, _columnIndex];

			// Treat any string values as such to remove NumberStoredAsText warnings and have GIGO.
			if (value is string)
				cell.NumberFormat = "@";
			cell.Value2 = value;

			// Update coordinates.
			if (_columnIndex == _numColumns)
			{
				// End of row
				if (_rowIndex < _numRows)
				{
					_rowIndex++;
					_columnIndex = 1;
				}
				else
				{
					// End stream.
					StreamEnded = true;
				}
			}
			else
			{
				// Mid-row.
				_columnIndex++;
			}
		}

		/// <summary>
		/// Writes the given value in the given row, column position.
		/// Moves the current cell position to the given row, column.
		/// Raises an exception if the object is not open.
		/// </summary>
		public void Write(object value, int row, int column)
		{
			// Coordinates are not range-checked here; values past the sheet bounds fail in the
			// Cells call inside Write.
			_rowIndex = row;
			_columnIndex = column;
			Write(value);
		}

		/// <summary>
		/// Writes the given value in the given named cell position.
		/// Moves the current cell position.
		/// Any error is ignored.
		/// 
		/// Yields error 1004 - An attempt to expand the data
		/// on the worksheet so that it advanced to a new row or column
		/// occurred while there were blank rows or columns within the
		/// new region.
		/// </summary>
		public void Write(object value, string cellName)
		{
			try
			{
				// Select the single cell.
				dynamic anchor = Worksheet.Range[cellName];
				// Only the top-left cell of a multi-cell name is used as the position.
				_rowIndex = anchor.Row;
				_columnIndex = anchor.Column;

				Write(value);
			}
			catch
			{
				// Ignore
			}
		}

		/// <summary>
		/// Writes the given values in the current cell position,
		/// then goes to the start of the next line.
		/// Raises an exception if the object is not open.
		/// </summary>
		public void WriteLine(object[] values)
		{
			if (StreamEnded)
				throw new EndOfStreamException();

			// Write row
			int cachedColIndex = _columnIndex;
			foreach (object value in values)
			{
				// Values past the last column are ignored.
				if (_columnIndex <= _numColumns)
				{
					// Select the single cell.
					dynamic cell = Worksheet.Cells[_rowIndex, _columnIndex];

					// Treat any string values as such to remove NumberStoredAsText warnings and have GIGO.
					if (value is string)
						cell.NumberFormat = "@";
					cell.Value2 = value;

					_columnIndex++;
				}
			}

			// Go to next line, maintaining cached column index; the last row ends the stream.
			if (_rowIndex < _numRows)
			{
				_rowIndex++;
				_columnIndex = cachedColIndex;
			}
			else
			{
				StreamEnded = true;
			}
		}

		/// <summary>
		/// Writes the given values in the given row, column position,
		/// then goes to the start of the next line.
		/// Raises an exception if the object is not open.
		/// </summary>
		public void WriteLine(object[] values, int row, int column)
		{
			_rowIndex = row;
			_columnIndex = column;
			WriteLine(values);
		}

		/// <summary>
		/// Writes the given collection at the current row and column.
		/// </summary>
		public void WriteRange(object[,] values)
		{
			WriteRange(values, _rowIndex, _columnIndex);
		}

		/// <summary>
		/// Writes the given collection at the supplied start row and column.
		/// </summary>
		public void WriteRange(object[,] values, int startRow, int startCol)
		{
			if (this.StreamEnded)
				throw new EndOfStreamException();

			// Check range, incorrect values raise an exception.
			int rowCount = values.GetLength(0) - 1; // starts with 0
			int colCount = values.GetLength(1) - 1;

			// rowCount is the last zero-based row offset, so a 3x2 array at row 5 fills rows 5..7
			// and needs 5 + 2 <= _numRows; the same holds for columns.
			if (startRow + rowCount > _numRows)
				throw new EndOfStreamException();
			if (startCol + colCount > _numColumns)
				throw new EndOfStreamException();

			//Get range
			dynamic anchor = Worksheet.Cells[startRow, startCol];
			dynamic range = Worksheet.Range[anchor, Worksheet.Cells[startRow + rowCount, startCol + colCount]];
			range.Value2 = values;

			// Update end coordinates
			_rowIndex = startRow + rowCount + 1;
			_columnIndex = 1;
		}

		public void WriteRange(DataTable table)
		{
			WriteRange(table, _rowIndex, _columnIndex);
		}

		/// <summary>
		/// Writes the given collection at the supplied start row and column
		/// with dimensions provided by the given DataTable.
		/// </summary>
		public void WriteRange(DataTable table, int startRow, int startCol)
		{
			if (this.StreamEnded)
				throw new EndOfStreamException();

			// Check range, incorrect values raise an exception.
			int rowCount = table.Rows.Count;
			int colCount = table.Columns.Count - 1;

			if (startRow + rowCount > _numRows)
				throw new EndOfStreamException();
			if (startCol + colCount > _numColumns)
				throw new EndOfStreamException();

			// Set the anchor as text so leading zeroes get honored
			dynamic anchor = Worksheet.Cells[startRow, startCol];
			dynamic cell = Worksheet.Cells[startRow, startCol + colCount];
			dynamic headerPasteRange = Worksheet.Range[anchor, cell];
			headerPasteRange.NumberFormat = "@";

			// Set desired cell format based on the column data type.
			// Be sure that header row does not get set to any
			// of these formats, so account for row offset.
			for (int colIndex = 0; colIndex < table.Columns.Count; colIndex++)
			{
				Type colTypeIn = table.Columns[colIndex].DataType;
				string colFormat = null;

				if (colTypeIn == typeof(string))
				{
					colFormat = "@";
				}
				else if (colTypeIn == typeof(int) || colTypeIn == typeof(double))
				{
					// "General" keeps the decimal places of doubles that "0" would hide.
					colFormat = colTypeIn == typeof(double) ? "General" : "0";
				}

				// An empty table has no data rows, and the range would fall back on the header.
				if (colFormat != null && rowCount > 0)
				{
					// Starts one row below startRow so the header row keeps the "@" text format
					// set above; columns of other types keep whatever format the cells had.
					dynamic columnRange = Worksheet.Range[Worksheet.Cells[startRow + 1, startCol + colIndex], Worksheet.Cells[startRow + rowCount, startCol + colIndex]];
					columnRange.NumberFormat = colFormat;
				}
			}

			//Get range
			dynamic range = Worksheet.Range[Worksheet.Cells[startRow, startCol], Worksheet.Cells[startRow + rowCount, startCol + colCount]];
			// Headers land in startRow and data rows below, so the target height is rowCount + 1;
			// this relies on ToArray2D returning that shape.
			range.Value2 = table.ToArray2D();

			// Update coordinates.
			_rowIndex = startRow + rowCount + 1;
			_columnIndex = 1;
		}

		#endregion Write

		#region Clipboard

		/// <summary>
		/// Pastes the data on the clipboard into the worksheet.
		/// Uses the current cell as the start anchor for the paste range.
		/// </summary>
		public void PasteFromClipboard()
		{
			dynamic anchor = Worksheet.Cells[_rowIndex, _columnIndex];
			// The second argument false means the paste is not linked to its source.
			Worksheet.Paste(anchor, false);
		}

		#endregion Clipboard

		#region IDisposable Members

		/// <summary>
		/// Performs cleanup of Excel COM objects.
		/// Can be called implicitly or explictly.
		/// All calls after the first do nothing.
		/// </summary>
		public void Dispose()
		{
			if (Application == null)
				return;

			// Re-enable alerts, also in an Excel that the user keeps.
			Application.DisplayAlerts = true;

			// Close Excel only if the user is not controlling it.
			if (!Application.UserControl)
			{
				// Unbind from sheets and workbooks.
				if (Workbook != null)
				{
					// Close workbook, we are done.
					Workbook.Close(false);
					Workbook = null;
				}

				Application.Quit();
			}

			if (Marshal.IsComObject(Application)) Marshal.ReleaseComObject(Application);
			// Clearing Application makes later Dispose or Close calls return at the null check.
			Application = null;
		}

		#endregion IDisposable Members
	}
}
