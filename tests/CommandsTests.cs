/*
 * Each test builds a fresh drawing in its own temporary folder, makes it the active document and
 * working database, then runs a command through Run. Run feeds the command's prompts from a
 * string, captures what it writes, and answers its message box with No from a polling thread. The
 * EATT tests read the workbook back with ExcelDynamic, and the IATT tests edit that workbook
 * before importing it and then read attributes back through Attribute. Dispose puts standard input
 * back, because Run leaves its StringReader in place, and then deletes the folder.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ExcelLateBinding;
using Xunit;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

// EATT and IATT on a drawing made as the host makes one, the prompts fed through Console.SetIn.
public class CommandsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random folder and its
    /// own workbook path.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly Database _db;
    private readonly string _workbook;

    public CommandsTests()
    {
        Directory.CreateDirectory(_folder);
        var document = new Document(Path.Combine(_folder, "plan.dwg"));
        Core.Application.DocumentManager.MdiActiveDocument = document;
        // The chained assignment stores the same database in both places, so references added
        // through _db belong to the drawing the command works on.
        HostApplicationServices.WorkingDatabase = _db = document.Database;
        // Tests that answer the file prompt with an empty line still open this path, so they rely
        // on the command's default being the drawing's name with .xls.
        _workbook = Path.Combine(_folder, "plan.xls");
    }

    public void Dispose()
    {
        Console.SetIn(new StreamReader(Console.OpenStandardInput()));
        Directory.Delete(_folder, true);
    }

    private BlockReference Insert(ObjectId block, params string[] tagsAndValues)
    {
        var reference = new BlockReference(block);
        _db.AddDBObject(reference);
        // The arguments are read as tag, value pairs, so with no arguments, as in the last test,
        // the reference gets no attributes.
        for (int i = 0; i < tagsAndValues.Length; i += 2)
            reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = tagsAndValues[i], TextString = tagsAndValues[i + 1] });
        return reference;
    }

    // A door, a dynamic door (its reference's record is anonymous) and a window that lacks LARGEUR.
    private BlockReference[] Drawing()
    {
        var door = _db.AddDBObject(new BlockTableRecord { Name = "PORTE" });
        var anonymous = _db.AddDBObject(new BlockTableRecord { Name = "*U1" });
        var window = _db.AddDBObject(new BlockTableRecord { Name = "FENETRE" });
        var references = new[] { Insert(door, "NUM", "P1", "LARGEUR", "80"), Insert(anonymous, "NUM", "P2", "LARGEUR", "90"), Insert(window, "num", "F1") };
        // The second reference's own record is the anonymous *U1, so pointing its dynamic record
        // at PORTE is what makes the export below expect the name PORTE for it.
        references[1].DynamicBlockTableRecord = door;
        return references;
    }

    private static string Attribute(BlockReference reference, string tag)
    {
        var transaction = reference.Database.TransactionManager.StartTransaction();
        // Each attribute id is opened for reading and the tag is matched exactly with ==, so the
        // window's lowercase "num" must be asked for as "num"; Single throws when no attribute or
        // several have the tag.
        return reference.AttributeCollection.Select(id => (AttributeReference)transaction.GetObject(id, OpenMode.ForRead)).Single(a => a.Tag == tag).TextString;
    }

    // Runs a command with this console input, answering No to its message box; gives what it wrote.
    private string Run(Action command, string input)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        var done = false;
        // Every 50 ms the thread takes the first open form and, once its window exists, records
        // its caption and closes it with No through BeginInvoke on the form's own thread; it may
        // do this more than once while the form stays open.
        var answering = new Thread(() =>
        {
            while (!Volatile.Read(ref done))
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (box != null && box.IsHandleCreated)
                {
                    _asked = box.Text;
                    box.BeginInvoke((Action)(() => box.DialogResult = DialogResult.No));
                }
                Thread.Sleep(50);
            }
        });
        answering.Start();
        try
        {
            command();
        }
        finally
        {
            // The flag is set, and the thread joined, before the output is restored, so no late
            // poll can overwrite _asked after Run returns; Console.In is left as the StringReader,
            // which the last test then reads.
            Volatile.Write(ref done, true);
            answering.Join();
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private string _asked;

    [Fact]
    public void EattExportsEveryAttributedReference()
    {
        var references = Drawing();
        var culture = Thread.CurrentThread.CurrentCulture;
        // The command runs under fr-FR, and the previous culture comes back even if it throws; the
        // caption checked below is the French one.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            Run(new Commands().Eatt, "\n");
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
        Assert.Equal("Extraction d'attributs", _asked);
        DataTable table;
        using (var reader = new ExcelDynamic.ExcelReader(_workbook))
        {
            // Row 1 becomes the column names. The test expects HANDLE and NOM first, then the tags
            // in the order first met, with the window's "num" landing in NUM and its missing
            // LARGEUR left as DBNull.
            table = reader.RangeToDataTable(1, 1);
        }
        Assert.Equal(new[] { "HANDLE", "NOM", "NUM", "LARGEUR" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new object[] { references[0].Handle.ToString(), "PORTE", "P1", "80" }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { references[1].Handle.ToString(), "PORTE", "P2", "90" }, table.Rows[1].ItemArray);
        Assert.Equal(new object[] { references[2].Handle.ToString(), "FENETRE", "F1", DBNull.Value }, table.Rows[2].ItemArray);
    }

    [Fact]
    public void IattWritesChangedValuesBack()
    {
        var references = Drawing();
        Run(new Commands().Eatt, _workbook + "\n");
        using (var writer = new ExcelDynamic.ExcelWriter(_workbook))
        {
            // Row 1 holds headers and columns 3 and 4 are NUM and LARGEUR, so (2,3) is P1's NUM,
            // (3,4) is P2's LARGEUR and (4,3) is F1's num.
            writer.Write("P9", 2, 3);
            writer.Write("120", 3, 4);
            writer.Write("F7", 4, 3);
            writer.Save();
        }
        Run(new Commands().Iatts, _workbook + "\n");
        Assert.Equal(new[] { "P9", "120", "F7" }, new[] { Attribute(references[0], "NUM"), Attribute(references[1], "LARGEUR"), Attribute(references[2], "num") });
    }

    [Fact]
    public void IattWithAnUnknownHandleChangesNothing()
    {
        var references = Drawing();
        Run(new Commands().Eatt, "\n");
        using (var writer = new ExcelDynamic.ExcelWriter(_workbook))
        {
            writer.Write("P9", 2, 3);
            // Row 5, column 1 is the HANDLE cell of a row below the three exported ones. The test
            // expects the import to report FFFF and also drop the valid P9 at (2,3), leaving P1
            // unchanged.
            writer.Write("FFFF", 5, 1);
            writer.Save();
        }
        var output = Run(new Commands().Iatts, "\n");
        Assert.Contains("FFFF", output);
        Assert.Equal("P1", Attribute(references[0], "NUM"));
    }

    [Fact]
    public void EattWithoutAttributedReferencesAsksForNoFile()
    {
        Insert(_db.AddDBObject(new BlockTableRecord { Name = "VIDE" }));
        Run(new Commands().Eatt, _workbook + "\n");
        // With no attributed reference the command is expected not to prompt, so the path line is
        // still unread on Console.In and no workbook is written.
        Assert.Equal(_workbook, Console.In.ReadLine());
        Assert.False(File.Exists(_workbook));
    }
}
