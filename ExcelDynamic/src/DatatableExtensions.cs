/*
 * Converts between a DataTable and a 2D object array whose first row holds the column names and
 * whose later rows hold the cells. ToArray2D writes the header row and then copies each data row
 * one index down. ToDataTable reads the header from the array's lower bounds and offsets both
 * dimensions to zero-based table positions.
 */
using System.Data;

namespace ExcelDynamic
{
    public static class DatatableExtensions
    {
        public static object[,] ToArray2D(this DataTable table)
        {
            // A null table gives a 0-by-0 array; otherwise one extra row holds the header, so 3
            // rows by 2 columns gives a 4-by-2 array.
            object[,] array = table != null ? new object[table.Rows.Count + 1, table.Columns.Count] : new object[0, 0];

            if (table != null)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    array[0, i] = table.Columns[i].ColumnName;
                }

                for (int row = 0; row < table.Rows.Count; row++)
                {
                    for (int col = 0; col < table.Columns.Count; col++)
                    {
                        // Cells are copied as stored, so DBNull values stay DBNull.
                        array[row + 1, col] = table.Rows[row][col];
                    }
                }
            }

            return array;
        }

        public static DataTable ToDataTable(this object[,] array)
        {
            DataTable table = new DataTable();

            if (array != null)
            {
                var lowerFirst = array.GetLowerBound(0);
                var upperFirst = array.GetUpperBound(0);
                var lowerSecond = array.GetLowerBound(1);
                var upperSecond = array.GetUpperBound(1);

                // header
                int dtRow = 0;
                // Two header cells with the same text make Columns.Add throw.
                for (int i = lowerSecond; i <= upperSecond; i++)
                {
                    // Every column is typed object, so cell values keep their own types; an empty
                    // header cell gets a default name.
                    table.Columns.Add(array[lowerFirst, i]?.ToString(), typeof(object));
                }


                // Starts one past the header row, so a one-row array yields columns but no rows.
                for (int i = lowerFirst + 1; i <= upperFirst; i++)
                {
                    table.Rows.Add();
                    for (int h = lowerSecond; h <= upperSecond; h++)
                    {
                        // dtRow counts table rows from zero because i starts at lowerFirst + 1.
                        table.Rows[dtRow][h - lowerSecond] = array[i, h];
                    }
                    dtRow++;
                }
            }

            return table;
        }
    }
}
