// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Windows): the file dialogs ask at the console,
// as AutoCAD asks at its command line when file dialogs are off.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public abstract class FileDialogStandIn
    {
        private readonly string _title;
        private readonly string _defaultName;

        protected FileDialogStandIn(string title, string defaultName)
        {
            _title = title;
            _defaultName = defaultName;
        }

        public string Filename { get; private set; }

        public DialogResult ShowDialog()
        {
            Console.Write("\n{0} <{1}>: ", _title, _defaultName);
            string answer = Console.In.ReadLine();
            if (answer == null) return DialogResult.Cancel;
            Filename = answer.Trim().Length == 0 ? _defaultName : answer.Trim();
            return DialogResult.OK;
        }
    }

    public class SaveFileDialog : FileDialogStandIn
    {
        public enum SaveFileDialogFlags
        {
            DoNotWarnIfFileExist = 1
        }

        public SaveFileDialog(string title, string defaultName, string extension, string dialogName, SaveFileDialogFlags flags)
            : base(title, defaultName) { }
    }

    public class OpenFileDialog : FileDialogStandIn
    {
        public enum OpenFileDialogFlags
        {
            AllowMultiple = 1
        }

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
            : base(title, defaultName) { }
    }
}
