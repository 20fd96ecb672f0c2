// Stand-in for Excel's automation server: a workbook, read from and saved to .xls or .xlsx by NPOI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Excel
{
    public class Workbook
    {
        private const int XlOpenXmlWorkbook = 51, XlWorkbookNormal = -4143;
        private readonly Workbooks _workbooks;
        private string _filename;
        private int _fileFormat;

        internal Workbook(Workbooks workbooks, string filename)
        {
            _workbooks = workbooks;
            Worksheets = new Worksheets(this);
            if (filename == null)
            {
                Worksheets.Add();
                return;
            }
            IWorkbook book;
            using (var stream = File.OpenRead(filename)) book = WorkbookFactory.Create(stream);
            _filename = filename;
            _fileFormat = book is XSSFWorkbook ? XlOpenXmlWorkbook : XlWorkbookNormal;
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                var sheet = new Worksheet(this, book.GetSheetName(i));
                Worksheets.Items.Add(sheet);
                foreach (IRow row in book.GetSheetAt(i))
                {
                    foreach (ICell cell in row)
                    {
                        // A formula cell keeps only its cached result in this stub, unlike Excel,
                        // which keeps the formula.
                        var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                        var format = cell.CellStyle.GetDataFormatString();
                        if (format != "General") sheet.Formats[(cell.RowIndex + 1, cell.ColumnIndex + 1)] = format;
                        object value = type == CellType.Numeric ? cell.NumericCellValue : type == CellType.Boolean ? cell.BooleanCellValue
                            : type == CellType.String && cell.StringCellValue != "" ? cell.StringCellValue : (object)null;
                        if (value != null) sheet.Values[(cell.RowIndex + 1, cell.ColumnIndex + 1)] = value;
                    }
                }
            }
            ActiveSheet = Worksheets.Items[book.ActiveSheetIndex];
        }

        public Worksheet ActiveSheet { get; internal set; }
        public Worksheets Worksheets { get; }

        public void Save()
        {
            // A workbook that was never saved throws here in this stub; Excel saves it under the
            // name it was given when created.
            if (_filename == null) throw new InvalidOperationException("Le classeur n'a jamais été enregistré");
            Write();
        }

        public void SaveAs(object filename, object fileFormat = null, object password = null, object writeResPassword = null,
            object readOnlyRecommended = null, object createBackup = null, object accessMode = null, object conflictResolution = null)
        {
            // Only the file name and format are used in this stub; Excel also applies the
            // password, backup and access arguments.
            _filename = Path.GetFullPath((string)filename);
            _fileFormat = fileFormat is int ? (int)fileFormat
                : _filename.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? XlOpenXmlWorkbook : XlWorkbookNormal;
            Write();
        }

        public void Close(object saveChanges = null, object filename = null, object routeWorkbook = null)
        {
            // With saveChanges omitted, the workbook closes without saving in this stub, whereas
            // Excel asks about unsaved changes while alerts are on.
            if (saveChanges is bool && (bool)saveChanges) Save();
            _workbooks.Items.Remove(this);
        }

        private void Write()
        {
            // Only the two formats named above are written in this stub; Excel accepts many more
            // file formats.
            if (_fileFormat != XlOpenXmlWorkbook && _fileFormat != XlWorkbookNormal) throw new NotSupportedException("Format " + _fileFormat);
            IWorkbook book = _fileFormat == XlOpenXmlWorkbook ? new XSSFWorkbook() : (IWorkbook)new HSSFWorkbook();
            var styles = new Dictionary<string, ICellStyle>();
            foreach (var sheet in Worksheets.Items)
            {
                var target = book.CreateSheet(sheet.Name);
                foreach (var key in sheet.Values.Keys.Union(sheet.Formats.Keys))
                {
                    var cell = (target.GetRow(key.Row - 1) ?? target.CreateRow(key.Row - 1)).CreateCell(key.Column - 1);
                    object value;
                    sheet.Values.TryGetValue(key, out value);
                    if (value is double) cell.SetCellValue((double)value);
                    else if (value is bool) cell.SetCellValue((bool)value);
                    else if (value != null) cell.SetCellValue((string)value);
                    string format;
                    if (!sheet.Formats.TryGetValue(key, out format)) continue;
                    ICellStyle style;
                    if (!styles.TryGetValue(format, out style))
                    {
                        style = styles[format] = book.CreateCellStyle();
                        style.DataFormat = book.CreateDataFormat().GetFormat(format);
                    }
                    cell.CellStyle = style;
                }
                foreach (var width in sheet.Widths) target.SetColumnWidth(width.Key - 1, width.Value * 256);
            }
            book.SetActiveSheet(Worksheets.Items.IndexOf(ActiveSheet));
            using (var stream = File.Create(_filename)) book.Write(stream);
        }
    }
}
