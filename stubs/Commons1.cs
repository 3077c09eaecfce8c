// Stand-in for this project: JTBW_AutoCAD.Commons1, the small helper library the plug-in's
// Licensing.LicenseManager calls. Written from that caller only.
namespace JTBW_AutoCAD
{
    public static class Commons1
    {
        private static string applicationName;

        /// <summary>Records the application name.</summary>
        public static void Activate(string applicationName)
        {
            Commons1.applicationName = applicationName;
        }

        /// <summary>The active document's editor, or null when no document is open.</summary>
        public static Autodesk.AutoCAD.EditorInput.Editor ThisEditor()
        {
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        }
    }
}
