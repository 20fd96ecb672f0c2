// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): a document is a drawing's
// path with its database and editor; the host makes it active.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(Database);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            string path = DocumentManager.MdiActiveDocument.Name;
            switch (name.ToUpperInvariant())
            {
                case "DWGPREFIX": return Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
                case "DWGNAME": return Path.GetFileName(path);
                // An unknown name gives null in this stub, unlike AutoCAD, which throws.
                default: return null;
            }
        }
    }
}
