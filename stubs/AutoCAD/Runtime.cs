// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): only the members the plug-in uses.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            // The flags are dropped in this stub; AutoCAD keeps them in the attribute's Flags
            // property.
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
