namespace ExcelLateBinding
{
    using System.Data;

    /// <summary>
	/// Extension methods for DataTable.
	/// Provides methods to convert an 2-dimensional array to a DataTable and a DataTable to an 2-dimensional array
    /// </summary>
    public static class DatatableExtensions
    {
        /// <summary>
        /// Converts a DataTable to a 2-dimensional array
        /// </summary>
        /// <param name="table">The DataTable</param>
        public static object[,] ToArray2D(this DataTable table)
        {
            // Row 0 holds the column names, so the array has one row more than the table; a 3-row,
            // 2-column table gives a 4x2 array; a null table gives an empty one.
            var result = table != null ? new object[table.Rows.Count + 1, table.Columns.Count] : new object[0, 0];
            if (table != null)
            {
                for (int x = 0; x < table.Columns.Count; x++)
                {
                    result[0, x] = table.Columns[x].ColumnName;
                }

                for (int y = 0; y < table.Rows.Count; y++)
                {
                    for (int x = 0; x < table.Columns.Count; x++)
                    {
                        result[y + 1, x] = table.Rows[y][x];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Converts a 2-dimensional array to a DataTable
        /// </summary>
        /// <param name="array">The 2-dimensional array</param>
        public static DataTable ToDataTable(this object[,] array)
        {
            var result = new DataTable();
            if (array != null)
            {
                // Dimension 0 is rows (y) and dimension 1 is columns (x).
                var yLow = array.GetLowerBound(0);
                var yHigh = array.GetUpperBound(0);
                var xLow = array.GetLowerBound(1);
                var xHigh = array.GetUpperBound(1);

                var r = 0;

                // The first array row supplies the column names; an empty header cell gets a default
                // name, and a repeated name makes Columns.Add throw.
                for (int x = xLow; x <= xHigh; x++)
                {
                    result.Columns.Add(array[yLow, x]?.ToString(), typeof(object));
                }

                // Starts one past the header row, so an array with only a header row gives a table
                // with columns and no rows.
                for (int y = yLow + 1; y <= yHigh; y++)
                {
                    result.Rows.Add();
                    for (int x = xLow; x <= xHigh; x++)
                    {
                        // Subtracting xLow maps arrays with any lower bound, such as 1-based
                        // arrays from Excel, onto 0-based DataTable columns.
                        result.Rows[r][x - xLow] = array[y, x];
                    }
                    r++;
                }
            }
            return result;
        }
    }
}
