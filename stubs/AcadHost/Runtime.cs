// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// Autodesk.AutoCAD.Runtime: the start-up interface, the command attribute and the status code.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in's start-up class; the host calls Initialize after
    /// loading the assembly and Terminate when it closes.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a method as the command of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        OK = 0,
    }
}
