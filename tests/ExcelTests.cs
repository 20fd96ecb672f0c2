/*
 * Each Theory runs once per library, and the Writer and Reader factories return dynamic, so the
 * same member calls bind at run time against either class. A test writes a workbook, saves it,
 * disposes the writer and reopens the file with a reader to check what came back. Every test
 * instance gets its own temporary folder, which Dispose deletes. Integers written to cells are
 * expected back as doubles.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

// Mono's CreateObject, which makes each Excel stand-in, fails now and then when called from two
// threads at once, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs each job through both libraries: "LateBinding" (001) and "Dynamic" (002).
public class ExcelTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public ExcelTests()
    {
        Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    private static dynamic Writer(string library, string path, string sheet = null)
    {
        return library == "LateBinding" ? (dynamic)new ExcelLateBinding.ExcelWriter(path, sheet) : new ExcelDynamic.ExcelWriter(path, sheet);
    }

    private static dynamic Reader(string library, string path, string sheet = null)
    {
        return library == "LateBinding" ? (dynamic)new ExcelLateBinding.ExcelReader(path, sheet) : new ExcelDynamic.ExcelReader(path, sheet);
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void WrittenWorkbooksReadBack(string library)
    {
        var table = new DataTable();
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Size", typeof(double));
        table.Rows.Add("007", 1.5);
        table.Rows.Add("b", 2);
        foreach (var extension in new[] { ".xls", ".xlsx" })
        {
            var path = Path.Combine(_folder, "book" + extension);
            using (var writer = Writer(library, path, "Data"))
            {
                // WriteLine fills A1:C1 and moves to row 2. The three Writes fill A2:C2 ("007",
                // 2.5, false), NewLine moves to row 3, and the table's header and two rows take
                // A3:B5.
                writer.WriteLine(new object[] { "texte", 42, true });
                writer.Write("007");
                writer.Write(2.5);
                writer.Write(false);
                writer.NewLine();
                writer.WriteRange(table);
                writer.SetActiveSheet("Second");
                // This value lands on the sheet "Second", which is also the active sheet when the
                // workbook is saved.
                writer.Write("B2 value", "B2");
                writer.Save();
            }

            using (var reader = Reader(library, path, "Data"))
            {
                Assert.Equal(1, reader.Peek());
                Assert.Equal(new object[] { "texte", 42.0, true, "007" }, new object[] { reader.Read(), reader.Read(), reader.Read(), reader.Read() });
                Assert.Equal(5, reader.Peek());
                // B2 is row 2, column 2, which the trace above puts at 2.5; the string "007" must
                // come back as text, not 7.
                Assert.Equal(2.5, reader.Read("B2"));
                Assert.Equal(new object[] { "texte", 42.0, true }, reader.ReadLine(1, 1));
                Assert.Equal(new object[] { "007", 2.5, false }, reader.ReadLine());
                // Rows 3 to 5 hold the table's header and its two rows, and the int 2 from the
                // double column reads back as 2.0.
                Assert.Equal(new object[,] { { "Name", "Size" }, { "007", 1.5 }, { "b", 2.0 } }, reader.ReadRange(3, 1, 5, 2));
                Assert.Equal("General", ((dynamic)reader.Worksheet).Cells[4, 2].NumberFormat);
                // Row 3 becomes the column names, so Rows[1] is sheet row 5.
                DataTable read = reader.RangeToDataTable(3, 1, 5, 2);
                Assert.Equal(new object[] { "b", 2.0 }, read.Rows[1].ItemArray);
                reader.SetActiveSheet("Second");
                Assert.Equal("B2 value", reader.Read("B2"));
            }
            // With no sheet named, the reader is expected to open on the sheet that was active at
            // save, which is "Second".
            using (var reader = Reader(library, path))
            {
                Assert.Equal("B2 value", reader.Read("B2"));
            }
        }
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void PeekLetsTheLastCellBeRead(string library)
    {
        var path = Path.Combine(_folder, "book.xlsx");
        using (var writer = Writer(library, path))
        {
            writer.WriteRange(new object[,] { { 1, 2 }, { 3, 4 } });
            writer.Save();
        }
        var cells = new System.Collections.Generic.List<object>();
        using (var reader = Reader(library, path))
        {
            while (reader.Peek() != -1) cells.Add(reader.Read());
        }
        Assert.Equal(new object[] { 1.0, 2.0, 3.0, 4.0 }, cells);
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void SheetsStartingAtB3AreReadToTheirLastCell(string library)
    {
        var path = Path.Combine(_folder, "book.xls");
        using (var writer = Writer(library, path))
        {
            // The range starts at B3, so column A and rows 1 and 2 stay empty.
            writer.WriteRange(new object[,] { { "A", "B" }, { 1, 2 } }, 3, 2);
            writer.Save();
        }
        using (var reader = Reader(library, path))
        {
            // Without an end corner, the read runs from B3 to the last used cell, and a ReadLine
            // started at column A gets null for the empty A4.
            Assert.Equal(new object[,] { { "A", "B" }, { 1.0, 2.0 } }, reader.ReadRange(3, 2));
            DataTable table = reader.RangeToDataTable(3, 2);
            Assert.Equal(new object[] { 1.0, 2.0 }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { null, 1.0, 2.0 }, reader.ReadLine(4, 1));
        }
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void ASheetWhoseOnlyCellIsANumberIsRead(string library)
    {
        var path = Path.Combine(_folder, "book.xlsx");
        using (var writer = Writer(library, path, "Nombre"))
        {
            writer.Write(42);
            writer.Save();
        }
        using (var reader = Reader(library, path, "Nombre"))
        {
            Assert.Equal(42.0, reader.Read());
            // Even a single cell comes back as a 1 by 1 array, not a bare value, and a numeric
            // header becomes the column name "42".
            Assert.Equal(new object[,] { { 42.0 } }, reader.ReadToEnd());
            Assert.Equal(new object[,] { { 42.0 } }, reader.ReadRange(1, 1, 1, 1));
            Assert.Equal("42", ((DataTable)reader.RangeToDataTable(1, 1)).Columns[0].ColumnName);
            // Selecting the sheet again, even the same one, is expected to restart reading, so
            // StreamEnded is false after the earlier reads.
            reader.SetActiveSheet("Nombre");
            Assert.False(reader.StreamEnded);
        }
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void AUserControlledExcelIsLeftOpenWithItsAlerts(string library)
    {
        var path = Path.Combine(_folder, "book.xlsx");
        var writer = Writer(library, path);
        writer.Write(1);
        writer.Save();
        foreach (var excel in new[] { writer, Reader(library, path) })
        {
            dynamic application = excel.Application;
            // With UserControl set, Dispose is expected to leave the workbook open and
            // DisplayAlerts true.
            application.UserControl = true;
            excel.Dispose();
            Assert.NotNull(excel.Workbook);
            Assert.True(application.DisplayAlerts);
        }
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void ClipboardCarriesTheUsedRange(string library)
    {
        var source = Path.Combine(_folder, "source.xlsx");
        var copy = Path.Combine(_folder, "copy.xlsx");
        using (var writer = Writer(library, source))
        {
            writer.WriteRange(new object[,] { { "a", 1 }, { "b", 2 } });
            writer.Save();
        }
        using (var reader = Reader(library, source))
        using (var writer = Writer(library, copy))
        {
            // The reader copies its used range A1:B2, and the writer pastes it at A1 of its own
            // sheet.
            reader.CopyToClipBoard();
            writer.PasteFromClipboard();
            writer.Save();
        }
        using (var reader = Reader(library, copy))
        {
            Assert.Equal(new object[,] { { "a", 1.0 }, { "b", 2.0 } }, reader.ReadToEnd());
        }
    }

    [Theory, InlineData("LateBinding"), InlineData("Dynamic")]
    public void MissingFilesSheetsAndRoomAreReported(string library)
    {
        var path = Path.Combine(_folder, "book.xls");
        // The file does not exist yet, so the reader must fail before the writer creates it.
        Assert.Throws<FileNotFoundException>(() => Reader(library, path));
        using (var writer = Writer(library, path))
        {
            writer.Write(1);
            // Two rows starting at row 1048576, the last row, overrun the sheet. The cast selects
            // Assert.Throws's Action overload for a lambda whose body is a dynamic call.
            Assert.Throws<EndOfStreamException>((Action)(() => writer.WriteRange(new object[2, 1], 1048576, 1)));
            writer.Save();
        }
        // A missing sheet is expected to raise the same exception type as a missing file, with
        // this French message.
        var error = Assert.Throws<FileNotFoundException>(() => Reader(library, path, "Absente"));
        Assert.Equal("La feuille 'Absente' n'existe pas", error.Message);
    }
}
