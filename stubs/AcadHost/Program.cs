// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// The host's command line:  mono AcadHost.exe <plug-in.dll> [drawing file]
// Opens the drawing (none: a new, never-saved Drawing1.dwg), loads the plug-in and calls Initialize
// on each public IExtensionApplication, runs the commands read from standard input (one a line,
// by their [CommandMethod] name, ignoring case; a command's prompts read the lines after it),
// and at end of input calls Terminate and saves the drawing unless it is read-only or never saved.
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: AcadHost.exe <plug-in.dll> [drawing file]");
                return 2;
            }
            Document document;
            Type[] types;
            try
            {
                document = CoreApplication.DocumentManager.Open(args.Length > 1 ? args[1] : null);
                types = Assembly.LoadFrom(args[0]).GetExportedTypes();
            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine("AcadHost: " + OneLine(ex));
                return 1;
            }

            var applications = new List<IExtensionApplication>();
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in types)
            {
                if (type.IsClass && !type.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(type))
                    Run("Initialize", () =>
                    {
                        var application = (IExtensionApplication)Activator.CreateInstance(type);
                        applications.Add(application);
                        application.Initialize();
                    });
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                    foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        commands[attribute.GlobalName] = method;
            }

            var instances = new Dictionary<Type, object>();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string name = line.Trim();
                if (name.Length == 0)
                    continue;
                if (!commands.TryGetValue(name, out MethodInfo method))
                {
                    Note("Unknown command \"" + name + "\".");
                    continue;
                }
                Run(name, () =>
                {
                    object target = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                        instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                    method.Invoke(target, null);
                });
            }

            foreach (IExtensionApplication application in applications)
                Run("Terminate", application.Terminate);
            Note(null);
            if (!document.IsReadOnly && document.Database.FilePath != null)
            {
                try
                {
                    document.Save();
                }
                catch (System.Exception ex)
                {
                    Console.Error.WriteLine("AcadHost: cannot save the drawing: " + OneLine(ex));
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>Runs a step; an exception that escapes it is printed in one line.</summary>
        private static void Run(string name, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                Note("Error in " + name + ": " + OneLine(ex));
            }
        }

        /// <summary>Ends a line the plug-in left open, then writes a line of the host's own (if any).</summary>
        private static void Note(string text)
        {
            if (Editor.LineOpen)
                Console.WriteLine();
            Editor.LineOpen = false;
            if (text != null)
                Console.WriteLine(text);
        }

        private static string OneLine(System.Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex.GetType().FullName + ": " + ex.Message.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
