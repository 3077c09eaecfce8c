namespace ca
{
    /// <summary>
    /// Texts of the start-up class and the commands (StartUp.cs).
    /// </summary>
    internal static class Strings
    {
        // Licence options and the application name passed to the licence library.
        internal static string A() => "AcaDbXMgd";
        internal static string a() => "";
        internal static string B() => "AcaDbXMgd";
        // Load banner: rule, then " product version x, company ", then rule.
        internal static string b() => "\n----------------------------------------\n";
        internal static string C() => " ";
        internal static string c() => " version ";
        internal static string D() => ", ";
        internal static string d() => "Licensed";
        // Data link file: the ODBC connection string follows the marker E(); F() and f() are removed.
        internal static string E() => "Extended Properties";
        internal static string e() => "";
        internal static string F() => "Extended Properties=";
        internal static string f() => "\"";
        internal static string G() => "AcaDbXMgd";
        // Key of the settings Xrecord in the block table's extension dictionary.
        internal static string g() => "AcaDbXMgd";
        internal static string H() => "ACADVER";
        internal static string h() => "This version of AcaDbXMgd runs on AutoCAD Architecture up to version 25.0 only.";
        internal static string I() => "AcaDbXMgd";
        internal static string i() => "\nSynchronising the drawing with its data source...\n";
        internal static string J() => "\nSave the drawing before you synchronise it.\n";
        internal static string j() => "\nThe drawing is read-only.\n";
        internal static string K() => "\nData source: ";
        internal static string k() => "\nData link name (without extension)";
        internal static string L() => "\nSynchronise multi-view block references (1) or block references (0)";
    }
}
