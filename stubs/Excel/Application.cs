// Stand-in for Excel's automation server ("Excel.Application"), for machines without Excel or COM:
// the members that ExcelLateBinding, ExcelDynamic and the plug-in call, with NPOI doing the file work.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Excel
{
    [ProgId("Excel.Application")]
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }
        public bool DisplayAlerts { get; set; } = true;
        /// <summary>
        /// A fixed value in this stub; Excel gives the version of the copy that is running.
        /// </summary>
        public string Version => "16.0";
        public bool UserControl { get; set; }
        public bool Visible { get; set; }

        public void Quit()
        {
            // Every open workbook is closed without saving in this stub, whatever DisplayAlerts
            // holds; Excel asks about unsaved changes while alerts are on.
            foreach (var workbook in new List<Workbook>(Workbooks.Items))
                workbook.Close(false);
        }
    }

    public class Workbooks
    {
        private readonly Application _application;
        internal readonly List<Workbook> Items = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// The template is ignored in this stub; Excel builds the new workbook from it when one is
        /// given.
        /// </summary>
        public Workbook Add(object template = null)
        {
            var workbook = new Workbook(this, null);
            Items.Add(workbook);
            return workbook;
        }

        public Workbook Open(string filename)
        {
            var workbook = new Workbook(this, filename);
            Items.Add(workbook);
            return workbook;
        }
    }

    public class Worksheets
    {
        private readonly Workbook _workbook;
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        internal Worksheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        public Worksheet this[string name]
        {
            get
            {
                var sheet = Items.Find(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (sheet == null) throw new COMException("Index hors plage: " + name);
                return sheet;
            }
        }

        // A new sheet goes before the given one, or before the active one, and becomes active.
        public Worksheet Add(object before = null)
        {
            int number = 1;
            while (Items.Exists(s => s.Name == "Sheet" + number)) number++;
            var sheet = new Worksheet(_workbook, "Sheet" + number);
            var index = Items.IndexOf(before as Worksheet ?? _workbook.ActiveSheet);
            Items.Insert(index < 0 ? Items.Count : index, sheet);
            _workbook.ActiveSheet = sheet;
            return sheet;
        }
    }
}
