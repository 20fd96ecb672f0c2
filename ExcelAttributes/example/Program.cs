// Example host: does AutoCAD's part for the plug-in and no more. It opens a new drawing, then reads
// commands at a "Command:" prompt: those of the plug-in's [CommandMethod] methods, and two of its own,
// INSERT name TAG=value ... (a block reference with attributes) and LIST (the block references).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace ExcelLateBinding.Host
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The full path becomes the document's name, from which DWGPREFIX and DWGNAME are
            // worked out. The active document and the working database are set before the loop, so
            // any command finds them in place.
            var document = new Document(Path.GetFullPath("Drawing1.dwg"));
            Core.Application.DocumentManager.MdiActiveDocument = document;
            HostApplicationServices.WorkingDatabase = document.Database;

            // Every public method, static or instance, of every type in the assembly that holds
            // Commands is scanned. Names match regardless of case, and when two methods share a
            // GlobalName the one scanned later wins.
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var method in typeof(Commands).Assembly.GetTypes().SelectMany(t => t.GetMethods()))
            {
                var attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                if (attribute != null) commands[attribute.GlobalName] = method;
            }
            // As AutoCAD does, one instance of a command class for the document, made on first use.
            var instances = new Dictionary<Type, object>();
            // Block records made by INSERT, one per name regardless of case, so INSERT door and
            // INSERT DOOR share one record.
            var blocks = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            const string prompt = "\nCommand: ";
            string line;
            // Input ends when ReadLine returns null. The prompt is written as the loop's step, so
            // it appears again after every command, and also after an empty line, because continue
            // runs the step too.
            for (Console.Write(prompt); (line = Console.ReadLine()) != null; Console.Write(prompt))
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                MethodInfo command;
                try
                {
                    if (words.Length == 0) continue;
                    // INSERT with no name fails the length test and goes on to the command lookup,
                    // where it is unknown unless a plug-in command has that name.
                    if (words[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase) && words.Length > 1) Insert(document.Database, blocks, words);
                    else if (words[0].Equals("LIST", StringComparison.OrdinalIgnoreCase)) List(document);
                    else if (commands.TryGetValue(words[0], out command))
                    {
                        object instance = null;
                        // A static command is invoked on null. An instance method needs a public
                        // parameterless constructor, and a failure to build one is caught below
                        // like any other error.
                        if (!command.IsStatic && !instances.TryGetValue(command.DeclaringType, out instance))
                            instances[command.DeclaringType] = instance = Activator.CreateInstance(command.DeclaringType);
                        command.Invoke(instance, null);
                    }
                    else Console.WriteLine("Unknown command \"{0}\".", words[0]);
                }
                catch (Exception ex)
                {
                    // Invoke wraps what a command throws in a TargetInvocationException, so the
                    // inner message is shown when there is one; the loop then prompts again.
                    Console.WriteLine("{0}", (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
                }
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Traced for INSERT door WIDTH=90 NOTE=a=b on a new drawing: record door gets handle 1 and
        /// the reference 2, attributes WIDTH with 90 and NOTE with a=b get 3 and 4, and 2 door is
        /// printed. The split keeps later equals signs in the value, and a word with no equals sign
        /// gives an empty value.
        /// </summary>
        private static void Insert(Database database, Dictionary<string, ObjectId> blocks, string[] words)
        {
            ObjectId block;
            if (!blocks.TryGetValue(words[1], out block))
                blocks[words[1]] = block = database.AddDBObject(new BlockTableRecord { Name = words[1] });
            var reference = new BlockReference(block);
            database.AddDBObject(reference);
            foreach (var pair in words.Skip(2).Select(w => w.Split(new[] { '=' }, 2)))
                reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = pair[0], TextString = pair.Length > 1 ? pair[1] : "" });
            Console.Write("{0} {1}", reference.Handle, words[1]);
        }

        private static void List(Document document)
        {
            // Only block references pass the filter; with none in the drawing the status is not OK
            // and nothing is printed.
            var selection = document.Editor.GetSelection(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
            if (selection.Status != PromptStatus.OK) return;
            // Every object is opened ForRead and nothing is committed, so disposing the
            // transaction has nothing to undo.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject selected in selection.Value)
                {
                    var reference = (BlockReference)transaction.GetObject(selected.ObjectId, OpenMode.ForRead);
                    // The dynamic record is read so that a dynamic block's own name is printed
                    // rather than its anonymous record's; for other blocks both are the same
                    // record.
                    var block = (BlockTableRecord)transaction.GetObject(reference.DynamicBlockTableRecord, OpenMode.ForRead);
                    var attributes = reference.AttributeCollection.Cast<ObjectId>()
                        .Select(id => (AttributeReference)transaction.GetObject(id, OpenMode.ForRead))
                        .Select(a => a.Tag + "=" + a.TextString);
                    Console.Write("\n{0} {1} {2}", reference.Handle, block.Name, string.Join(" ", attributes));
                }
            }
        }
    }
}
