using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace ExcelDynamic
{
    public class ExcelReader : IDisposable
    {
        private int _numColumns;
        private int _numRows;
        private int _columnIndex;
        private readonly string _fileName;
        private int _rowIndex;

        public object Application { get; private set; }
        public object Workbook { get; private set; }
        public object Worksheet { get; private set; }
        public bool StreamEnded { get; private set; }

        public ExcelReader(string fileName, string sheetName = null)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException();
            StreamEnded = false;
            _fileName = fileName;

            //Création des objets Excel
            try
            {
                // An Excel instance that is already running is reused first. A new one is created
                // only when none is registered.
                Application = Marshal.GetActiveObject("Excel.Application");
            }
            catch
            {
                Application = Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application");
            }
            dynamic app = Application;
            try
            {
                Workbook = app.Workbooks.Open(fileName);
            }
            catch
            {
                // A file that cannot be opened does not leave the instance running.
                Dispose();
                throw;
            }
            if (string.IsNullOrEmpty(sheetName))
            {
                Worksheet = ((dynamic)Workbook).ActiveSheet;
            }
            else
            {
                try
                {
                    Worksheet = ((dynamic)Workbook).Worksheets[sheetName];
                }
                catch
                {
                    // The reader is disposed before throwing, so an Excel instance created above
                    // is not left running with the workbook open.
                    Dispose();
                    throw new FileNotFoundException(string.Format("La feuille '{0}' n'existe pas", sheetName));
                }
            }

            //Récupération des paramètres
            dynamic excelSheet = Worksheet;
            dynamic excelRange = excelSheet.UsedRange;
            _numColumns = excelRange.Column + excelRange.Columns.Count - 1;
            _numRows = excelRange.Row + excelRange.Rows.Count - 1;
            _columnIndex = 1;
            _rowIndex = 1;
            //Indique si la lecture est finie (c'est à dire si la cellule suivante n'est pas remplie)
            if ((_numRows == 1) && (_numColumns == 1))
            {
                dynamic cellule = excelSheet.Cells[1, 1];
                object myCell = cellule.Value2;
                if ((myCell == null) || ((myCell as string) == string.Empty))
                {
                    StreamEnded = true;
                }
            }
            //Permet d'empêcher Excel de poser des questions
            app.DisplayAlerts = false;
        }

        public void Close()
        {
            Dispose();
        }

        public void SetActiveSheet(string sheetName)
        {
            try
            {
                dynamic excelWorkbook = Workbook;
                Worksheet = excelWorkbook.Worksheets[sheetName];
                // Switching sheets resets the cursor to A1 and the sizes to the new sheet's used
                // range.
                StreamEnded = false;

                //Récupération des paramètres
                dynamic excelSheet = Worksheet;
                dynamic excelRange = excelSheet.UsedRange;
                _numColumns = excelRange.Column + excelRange.Columns.Count - 1;
                _numRows = excelRange.Row + excelRange.Rows.Count - 1;
                _columnIndex = 1;
                _rowIndex = 1;
                //Indique si la lecture est finie (c'est à dire si la cellule suivante n'est pas remplie)
                if ((_numRows == 1) && (_numColumns == 1))
                {
                    dynamic cellule = excelSheet.Cells[1, 1];
                    object myCell = cellule.Value2;
                    if ((myCell == null) || ((myCell as string) == string.Empty))
                    {
                        StreamEnded = true;
                    }
                }
            }
            catch
            {
                // A missing sheet disposes the reader completely. The reader must not be used
                // after this exception.
                Dispose();
                throw new FileNotFoundException(String.Format("La feuille '{0}' n'existe pas", sheetName));
            }
        }

        /// <summary>
        /// Regarde la prochaine cellule à lire
        /// </summary>
        /// <returns>le numéro de la prochaine donnée ou -1 si il n'y a pas de prochaine donnée</returns>
        public int Peek()
        {
            if (StreamEnded)
                return -1;

            // The returned number counts cells row by row from 1. For example, with 4 columns, row 2
            // column 3 gives 4*1+3 = 7.
            return _numColumns * (_rowIndex - 1) + _columnIndex;
        }

        /// <summary>
        /// Aller à la ligne suivante
        /// </summary>
        public void NewLine()
        {
            if (StreamEnded)
                throw new EndOfStreamException();

            if (_rowIndex < _numRows)
            {
                _rowIndex++;
                _columnIndex = 1;
                return;
            }

            //pas de nouvelle lignes
            StreamEnded = true;
            return;
        }
        
        /// <summary>
        /// Lit la donnée suivante
        /// </summary>
        /// <returns>La valeur de la cellule</returns>
        public object Read()
        {
            if (StreamEnded)
                return null;

            dynamic excelSheet = Worksheet;
            // The cell is read before the cursor moves, so each call returns the current cell and
            // then advances.
            dynamic excelCells = excelSheet.Cells[_rowIndex, _columnIndex];
            dynamic cell = excelCells.Value2;

            // At the end of a row the cursor wraps to column 1 of the next row. After the last
            // cell of the last row the stream ends, and later calls return null.
            if (_columnIndex == _numColumns)
            {
                //Si c'était la dernière cellule de la ligne
                if (_rowIndex < _numRows)
                {
                    //Si ce n'était pas la dernière ligne
                    _rowIndex++;
                    _columnIndex = 1;
                }
                else
                {
                    //Si c'était la dernière ligne
                    StreamEnded = true;
                }
            }
            else
            {
                _columnIndex++;
            }

            return cell;
        }

        public object Read(int row, int column)
        {
            // This overload sets the cursor without clearing StreamEnded, so it returns null once
            // the stream has ended. The cursor then advances from the given cell.
            _rowIndex = row;
            _columnIndex = column;
      
            return Read();
        }

        public object Read(string cellName)
        {
            object data;

            try
            {
                //Change la cellule pour celle donnée par le nom
                dynamic excelSheet = Worksheet;
                dynamic range = excelSheet.Cells.Range[cellName];

                //Récupération du couple (ligne, colonne) correspondant
                _rowIndex = range.Row;
                _columnIndex = range.Column;
                // Jumping to a named cell reopens the stream, even after the end was reached.
                StreamEnded = false;

                data = Read();
            }
            catch
            {
                //retourne null si la cellule n'a pas pu être lue
                data = null;
            }

            return data;
        }

        public Object[] ReadLine()
        {
            if (StreamEnded)
                return null;

            // A line always holds the column count of the used range, starting at column 1
            // whatever the current column is.
            Object[] results = new Object[_numColumns];

            for (int index = 0; index < _numColumns; index++)
            {
                //On lit l'ensemble de la ligne
                dynamic excelSheet = Worksheet;
                dynamic excelCells = excelSheet.Cells[_rowIndex, index + 1];
                dynamic cell = excelCells.Value2;

                results[index] = cell;
            }

            // Only the row advances. A partial read of the current row through Read is abandoned.
            if (_rowIndex < _numRows)
            {
                //Si ce n'était pas la dernière ligne
                _rowIndex++;
                _columnIndex = 1;
            }
            else
            {
                //Si c'était la dernière ligne
                StreamEnded = true;
            }

            return results;
        }

        public Object ReadLine(int row, int column)
        {
            _rowIndex = row;
            _columnIndex = column;

            return ReadLine();
        }

        public Object[,] ReadToEnd()
        {
            dynamic excelSheet = Worksheet;
            dynamic excelRange = excelSheet.UsedRange;
            // This reads the whole used range in one COM call. The first used cell may not be A1.
            dynamic cells = excelRange.Value2;
            return Base0((Object)cells);
        }

        public Object[,] ReadRange(int startRow, int startCol)
        {
            // The end defaults to the used range's last row and column.
            return ReadRange(startRow, startCol, _numRows, _numColumns);
        }

        public Object[,] ReadRange(int startRow, int startCol, int endRow, int endCol)
        {
            // Reversed bounds are rejected before any COM call.
            if ((endRow < startRow) || (endCol < startCol))
                throw new IndexOutOfRangeException();

            // A start outside the used-range size returns null instead of an empty array.
            if ((_numRows < startRow) || (_numColumns < startCol))
                return null;

            dynamic excelSheet = Worksheet;
            // Range is given its two corner cells, so the bounds are 1-based worksheet rows and
            // columns.
            dynamic excelRange = excelSheet.Range[excelSheet.Cells[startRow, startCol], excelSheet.Cells[endRow, endCol]];
            dynamic cells = excelRange.Value2;

            return Base0((Object)cells);
        }

        public DataTable RangeToDataTable(int startRow, int startCol)
        {
            return RangeToDataTable(startRow, startCol, _numRows, _numColumns);
        }

        public DataTable RangeToDataTable(int startRow, int startCol, int endRow, int endCol)
        {
            if ((endRow < startRow) || (endCol < startCol))
                throw new IndexOutOfRangeException();

            if ((_numRows < startRow) || (_numColumns < startCol))
                return null;

            dynamic excelSheet = Worksheet;
            dynamic excelRange = excelSheet.Range[excelSheet.Cells[startRow, startCol], excelSheet.Cells[endRow, endCol]];
            dynamic cells = excelRange.Value2;

            // Base0 also turns the value of a one-cell range into an array.
            return DatatableExtensions.ToDataTable(Base0((Object)cells));
        }

        /// <summary>
        /// Copie la feuille courante dans le presse papier
        /// </summary>
        public void CopyToClipBoard()
        {
            dynamic excelSheet = Worksheet;
            dynamic excelRange = excelSheet.UsedRange;
            // Only the used range is copied to the clipboard, not the whole sheet.
            excelRange.Copy();
        }

        //Partie Dispose de l'interface IDisposable
        public void Dispose()
        {
            if (Application != null)
            {
                // Alerts come back, also in an Excel that the user keeps.
                ((dynamic)Application).DisplayAlerts = true;
                // UserControl is true when the user started or took over this Excel instance, for
                // example one found by GetActiveObject. In that case the workbook is left open and
                // Excel keeps running, and only the COM reference is released.
                if (!((dynamic)Application).UserControl)
                {
                    if (Workbook!=null)
                    {
                        dynamic excelWorkbook = Workbook;
                        //On ferme le fichier et on quitte l'application
                        excelWorkbook.Close(false);
                        Workbook = null;
                    }
                    ((dynamic)Application).Quit();
                }
                // Releasing the reference lets the Excel process exit once it has quit. Setting
                // Application to null makes a second Dispose call do nothing.
                if (Marshal.IsComObject(Application)) Marshal.ReleaseComObject(Application);
                Application = null;
            }
        }

        private Object[,] Base0(Object value)
        {
            // A one-cell range gives its value alone, not an array.
            Object[,] source = value as Object[,];
            if (source == null)
                return new Object[,] { { value } };

            int rows = source.GetLength(0);
            int columns = source.GetLength(1);
            Object[,] results = new Object[rows, columns];

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Value2 on a multi-cell range returns a 1-based array, so each cell is
                    // shifted down by one. For example, source[1,1] lands in results[0,0].
                    results[row, column] = source[row + 1, column + 1];
                }
            }

            return results;
        }
    }
}
