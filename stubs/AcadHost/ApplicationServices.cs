// Stand-in of the CAD host (AutoCAD with AutoCAD Architecture) for this project, not the real host.
// Autodesk.AutoCAD.ApplicationServices: the application, its one open document, system variables
// and the user profile, all pointing at this machine (see HostApplicationServices for the folder).
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly object acadApplication = new object();

        /// <summary>Stands for the host's COM object; a plain object here.</summary>
        public static object AcadApplication => acadApplication;
    }

    public interface IConfigurationSection
    {
        IConfigurationSection OpenSubsection(string name);
        object ReadProperty(string name, object defaultValue);
        void Close();
    }

    /// <summary>Reads the profile from profile.ini in the roamable root folder: properties before
    /// the first [Section] line belong to the root section, "name=value" lines after a [Name] line
    /// to that section (a nested section is named "Parent\Child"). A missing file is empty.</summary>
    public class UserConfigurationManager
    {
        internal UserConfigurationManager()
        {
        }

        public IConfigurationSection OpenCurrentProfile()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sections[""] = current;
            string file = HostApplicationServices.Current.RoamableRootFolder + "profile.ini";
            if (File.Exists(file))
            {
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string name = line.Substring(1, line.Length - 2).Trim();
                        if (!sections.TryGetValue(name, out current))
                            sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else if (equals > 0)
                        current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return new ProfileSection(sections, "");
        }

        private class ProfileSection : IConfigurationSection
        {
            private readonly Dictionary<string, Dictionary<string, string>> sections;
            private readonly string path;

            internal ProfileSection(Dictionary<string, Dictionary<string, string>> sections, string path)
            {
                this.sections = sections;
                this.path = path;
            }

            public IConfigurationSection OpenSubsection(string name) => new ProfileSection(sections, path.Length == 0 ? name : path + "\\" + name);

            public object ReadProperty(string name, object defaultValue)
            {
                if (sections.TryGetValue(path, out var properties) && properties.TryGetValue(name, out string value))
                    return value;
                return defaultValue;
            }

            public void Close()
            {
            }
        }
    }

    /// <summary>The open documents; this stand-in has one at a time.</summary>
    public class DocumentCollection
    {
        internal DocumentCollection()
        {
        }

        public Document MdiActiveDocument { get; private set; }

        /// <summary>Opens a drawing file and makes it the active document; a null path gives a
        /// new, never-saved drawing named Drawing1.dwg.</summary>
        public Document Open(string path)
        {
            var db = new Database();
            if (path != null)
            {
                db.FilePath = Path.GetFullPath(path);
                AcadHost.DrawingFile.Read(db, db.FilePath);
            }
            else
                db.CreateBlockTable();
            MdiActiveDocument = new Document(db);
            return MdiActiveDocument;
        }
    }

    public class Document
    {
        internal Document(Database db)
        {
            Database = db;
            Editor = new Editor(db);
        }

        /// <summary>The file's full path written with backslashes, as the host names it
        /// (/tmp/a/b.dwg gives \tmp\a\b.dwg); Drawing1.dwg for a drawing never saved.</summary>
        public string Name => Database.FilePath == null ? "Drawing1.dwg" : Database.FilePath.Replace('/', '\\');
        public bool IsReadOnly => Database.ReadOnly;
        public Editor Editor { get; }
        public Database Database { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>Writes the drawing back to the file it was opened from.</summary>
        public void Save()
        {
            if (Database.FilePath == null)
                throw new InvalidOperationException("Drawing1.dwg was never saved: it has no file.");
            if (Database.ReadOnly)
                throw new InvalidOperationException("The drawing is read-only.");
            AcadHost.DrawingFile.Write(Database, Database.FilePath);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly DocumentCollection documentManager = new DocumentCollection();
        private static readonly UserConfigurationManager userConfigurationManager = new UserConfigurationManager();

        public static DocumentCollection DocumentManager => documentManager;
        public static UserConfigurationManager UserConfigurationManager => userConfigurationManager;

        /// <summary>ACADVER gives the environment variable ACADVER, or "24.3s"; others give null.</summary>
        public static object GetSystemVariable(string name)
        {
            if (!string.Equals(name, "ACADVER", StringComparison.OrdinalIgnoreCase))
                return null;
            string version = Environment.GetEnvironmentVariable("ACADVER");
            return string.IsNullOrEmpty(version) ? "24.3s" : version;
        }
    }
}
