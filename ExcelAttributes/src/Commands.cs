/*
 * Two AutoCAD commands move block attribute values between a drawing and an Excel workbook. EATT
 * builds a DataTable from the selected attributed block references, with one row per block, keyed
 * by its handle, and one column per upper-cased tag, then writes it through ExcelWriter. IATT
 * reads a workbook back through ExcelReader, finds each block by its hexadecimal handle and
 * overwrites the attribute text from the column named after its tag. Both commands use the
 * database, editor and culture-chosen messages held by the instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Threading;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ExcelDynamic;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using SaveFileDialog = Autodesk.AutoCAD.Windows.SaveFileDialog;
using OpenFileDialog = Autodesk.AutoCAD.Windows.OpenFileDialog;

namespace ExcelLateBinding
{
	public class Commands
	{
		/// <summary>
		/// Culture names such as "fr-FR" or "fr-CA" select the French dialog texts.
		/// </summary>
		bool _fr = Thread.CurrentThread.CurrentCulture.Name.StartsWith("fr");

		/// <summary>
		/// Both fields are captured once, when the instance is created, and are not re-read per
		/// call.
		/// </summary>
		Database _db = HostApplicationServices.WorkingDatabase;
		Editor _ed = Core.Application.DocumentManager.MdiActiveDocument.Editor;

		string _expMsg;
		string _dispMsg;
		string _impMsg;

		public Commands()
		{
			_expMsg = _fr ? "Extraction d'attributs" : "Attributes Extract";
			_dispMsg = _fr ? "Ouvrir le fichier Excel ?" : "Open Excel file ?";
			_impMsg = _fr ? "Importation d'attributs" : "Attributes Import";
		}

		[CommandMethod("EATT", CommandFlags.UsePickSet)]
		public void Eatt()
		{
			ExportAttributes();
		}

		private void ExportAttributes()
		{
			// Keeps only INSERT entities whose group 66 flag is 1, meaning block references with
			// attributes following; UsePickSet lets a pre-selection be used.
			TypedValue[] arrayType = 
			{
				new TypedValue((int)DxfCode.Start, "INSERT"),
				new TypedValue((int)DxfCode.HasSubentities, 1)
			};
			PromptSelectionResult selectionResult = _ed.GetSelection(new SelectionFilter(arrayType));
			if (selectionResult.Status != PromptStatus.OK)
			{
				return;
			}
			// Default file name is the drawing's folder and name with .xls, so plan.dwg suggests
			// plan.xls beside it.
			string fName = Path.Combine((string)Core.Application.GetSystemVariable("dwgprefix"), 
				Path.GetFileNameWithoutExtension((string)Core.Application.GetSystemVariable("dwgname"))) + ".xls";
			SaveFileDialog saveFileDialog = new SaveFileDialog(_expMsg, fName, "xls;xlsx", "", 0);
			if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}
			string filename = saveFileDialog.Filename;

			// HANDLE is the key IATT uses to find each block again.
			DataTable dt = new DataTable();
			dt.Columns.Add("HANDLE", typeof(string));
			dt.Columns.Add("NOM", typeof(string));

			using (Transaction tr = _db.TransactionManager.StartTransaction())
			{
				foreach (SelectedObject selectedObject in selectionResult.Value)
				{
					BlockReference bref = tr.GetObject(selectedObject.ObjectId, OpenMode.ForRead) as BlockReference;
					// A dynamic block reference can point at an anonymous record, so the dynamic
					// definition supplies the readable name.
					BlockTableRecord block = bref.IsDynamicBlock ?
											tr.GetObject(bref.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord :
											tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
					dt.Rows.Add(bref.Handle.ToString(), block.Name);
					Dictionary<string, string> dict = GetAttributes(bref, tr);
					foreach (KeyValuePair<string, string> kvp in dict)
					{
						// Tags become columns on first sight, so the table holds the union of all
						// tags and blocks lacking a tag leave that cell empty.
						if (!dt.Columns.Contains(kvp.Key))
						{
							dt.Columns.Add(kvp.Key, typeof(string));
						}
						// Fills the row just added for this block.
						dt.Rows[dt.Rows.Count - 1][kvp.Key] = kvp.Value;
					}
				}
			}

			try
			{
				// Excel
				using (ExcelWriter ew = new ExcelWriter(filename))
				{
					if (File.Exists(filename))
					{
						// An existing file is cleared before the table is written.
						ew.Clear();
					}
					dynamic cols = ew.Worksheet.Columns;
					ew.WriteRange(dt);
					cols.AutoFit();
					ew.Save();

					// Yes leaves the Excel instance visible and under the user's control.
					if (MessageBox.Show(_dispMsg, _expMsg, MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
					{
						dynamic app = ew.Application;
						app.DisplayAlerts = true;
						app.Visible = true;
						app.UserControl = true;
					}
				}
			}
			catch (System.Exception ex)
			{
				_ed.WriteMessage("\n{0}\n{1}", ex.Message, ex.StackTrace);
			}
		}

		[CommandMethod("IATT")]
		public void Iatts()
		{
			ImportAttributes();
		}

		private void ImportAttributes()
		{
			string fName = Path.Combine((string)Core.Application.GetSystemVariable("dwgprefix"),
				Path.GetFileNameWithoutExtension((string)Core.Application.GetSystemVariable("dwgname"))) + ".xls";
			OpenFileDialog openFileDialog = new OpenFileDialog(_impMsg, fName, "xls;xlsx", "", 0);
			if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}
			string fn = openFileDialog.Filename;

			DataTable dt;

			using (ExcelReader er = new ExcelReader(fn))
			{
				dt = er.RangeToDataTable(1, 1); // System.Data.DataTable
			}

			try
			{
				if (dt == null)
				{
					return;
				}

				using (Transaction tr = _db.TransactionManager.StartTransaction())
				{
					foreach (DataRow row in dt.Rows)
					{
						// The handle text is parsed as base 16, so "2A3F" becomes 10815; a row
						// without a parseable HANDLE throws and ends the import before Commit,
						// leaving the drawing unchanged.
						ObjectId id = _db.GetObjectId(false, new Handle(Convert.ToInt64(row["HANDLE"].ToString(), 16)), 0);
						// Opening with openErased true can return erased objects; anything not a
						// block reference gives null and the row is skipped.
						BlockReference br = tr.GetObject(id, OpenMode.ForRead, true) as BlockReference;
						if (br != null)
						{
							foreach (ObjectId id2 in br.AttributeCollection)
							{
								try
								{
									AttributeReference ar = (AttributeReference)tr.GetObject(id2, OpenMode.ForWrite);
									// A tag with no matching column throws here and leaves that
									// attribute unchanged.
									ar.TextString = row[ar.Tag].ToString();
								}
								catch
								{
								}
							}
						}
					}
					// Changes from all rows are committed together.
					tr.Commit();
				}
			}
			catch (System.Exception ex)
			{
				_ed.WriteMessage("\n{0}\n{1}", ex.Message, ex.StackTrace);
			}
		}

		private Dictionary<string, string> GetAttributes(BlockReference br, Transaction tr)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();
			foreach (ObjectId id in br.AttributeCollection)
			{
				AttributeReference attref = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
				// Upper-casing matches the column names; two attributes with the same tag in one
				// block make Add throw.
				dict.Add(attref.Tag.ToUpper(), attref.TextString);
			}
			return dict;
		}
	}
}
