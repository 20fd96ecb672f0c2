/*
 * Both libraries' DatatableExtensions get the same inputs and must give the same results.
 * ToArray2D puts the column names as row 0 above the data rows, and a null table gives an empty
 * array. ToDataTable takes the first row of a one-based array as the column names.
 */
using System;
using System.Data;
using Xunit;

public class DatatableExtensionsTests
{
    private static DataTable Table()
    {
        var table = new DataTable();
        table.Columns.Add("HANDLE", typeof(string));
        table.Columns.Add("COUNT", typeof(int));
        table.Rows.Add("2F1", 3);
        table.Rows.Add("2F2", 4);
        return table;
    }

    [Fact]
    public void ToArray2DPutsTheHeaderRowFirst()
    {
        // Each implementation gets its own fresh Table, so neither can change what the other sees.
        foreach (var array in new[] { ExcelLateBinding.DatatableExtensions.ToArray2D(Table()), ExcelDynamic.DatatableExtensions.ToArray2D(Table()) })
        {
            Assert.Equal(new object[,] { { "HANDLE", "COUNT" }, { "2F1", 3 }, { "2F2", 4 } }, array);
        }
    }

    [Fact]
    public void ToDataTableTakesArraysWithLowerBoundsOfOneAndEmptyHeaders()
    {
        // The lower bounds of 1 give the shape of a range's cell values: 2 rows by 3 columns, with
        // the third header cell left null.
        var array = (object[,])Array.CreateInstance(typeof(object), new[] { 2, 3 }, new[] { 1, 1 });
        array[1, 1] = "HANDLE"; array[1, 2] = "NOM"; array[2, 1] = "2F1"; array[2, 2] = "PORTE"; array[2, 3] = "80";
        foreach (var table in new[] { ExcelLateBinding.DatatableExtensions.ToDataTable(array), ExcelDynamic.DatatableExtensions.ToDataTable(array) })
        {
            Assert.Equal("NOM", table.Columns[1].ColumnName);
            // The header row does not count as a data row, and the row still carries all 3 values
            // under the null header.
            Assert.Single(table.Rows);
            Assert.Equal(new object[] { "2F1", "PORTE", "80" }, table.Rows[0].ItemArray);
        }
    }

    [Fact]
    public void ANullTableGivesAnEmptyArray()
    {
        Assert.Empty(ExcelLateBinding.DatatableExtensions.ToArray2D(null));
        Assert.Empty(ExcelDynamic.DatatableExtensions.ToArray2D(null));
    }
}
