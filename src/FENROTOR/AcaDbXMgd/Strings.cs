/*
 * Returns the fixed texts of two dialogs, one constant string per method, so callers build paths,
 * messages and SQL by joining pieces in the order they are listed. The pieces of one sentence or
 * statement sit on consecutive lines. A piece that opens a quoted value is followed by the piece
 * that closes it. No state is held beyond the literals.
 */
namespace FENROTOR.AcaDbXMgd
{
    /// <summary>
    /// Texts of the settings dialog (acDbSettings.cs) and the decimal format dialog
    /// (DecimalChoice.cs).
    /// </summary>
    internal static class Strings
    {
        internal static string e() => "";
        internal static string G() => "AcaDbXMgd";
        // Data Links folder under the roamable root, and the profile entry that can replace it.
        internal static string l() => "Data Links";
        internal static string M() => "General";
        internal static string m() => "DataLinksFolder";
        /// <summary>
        /// N(), the error text, then n() give "The Data Links folder could not be read from the
        /// profile (error text)."
        /// </summary>
        internal static string N() => "The Data Links folder could not be read from the profile (";
        internal static string n() => ").";
        internal static string O() => "The profile could not be read; the default Data Links folder is used.";
        /// <summary>
        /// Joined as folder, o(), name, P(), a data link named Site gives the file Site.udl inside
        /// the folder, so the name is passed without its extension.
        /// </summary>
        internal static string o() => "\\";
        internal static string P() => ".udl";
        /// <summary>
        /// p(), the name, then Q() or q() and the folder give one line, such as Data link "Site"
        /// not found in, followed by the folder.
        /// </summary>
        internal static string p() => "Data link \"";
        internal static string Q() => "\" found in ";
        internal static string q() => "\" not found in ";
        // OLE DB connection string prefix for a data link file.
        internal static string R() => "File Name=";
        internal static string r() => "Error: ";
        internal static string S() => "AcaDbXMgd - data source";
        // OLE DB provider names.
        internal static string s() => "Microsoft.Jet.OLEDB.4.0";
        internal static string t() => "Microsoft.ACE.OLEDB.12.0";
        internal static string U() => "Microsoft.ACE.OLEDB.16.0";
        // Mapping rows: data link, then the two columns that identify the row.
        internal static string T() => "SELECT DataLink, PropertySetName, PropertyName FROM AcaDbMapping";
        internal static string u() => "SELECT DataLink, PropertySetName, PropertyName FROM AcaDbMapping";
        internal static string V() => "!";
        internal static string v() => "DataLink";
        /// <summary>
        /// Joined as W(), link, w(), set name, Y(), property name, X(), the pieces give UPDATE
        /// AcaDbMapping SET DataLink = 'L' WHERE PropertySetName = 'S' AND PropertyName = 'P'. Each
        /// apostrophe inside a value must first become x(), so Door's goes in as Door''s; otherwise
        /// the literal ends early.
        /// </summary>
        internal static string W() => "UPDATE AcaDbMapping SET DataLink = '";
        internal static string y() => "UPDATE AcaDbMapping SET DataLink = '";
        internal static string w() => "' WHERE PropertySetName = '";
        internal static string Y() => "' AND PropertyName = '";
        internal static string X() => "'";
        internal static string x() => "''";
        internal static string Z() => "The mappings could not all be pointed at \"";
        internal static string z() => "\" in ";
        internal static string aA() => "No connection could be made to the data source.";
        internal static string aa() => "SELECT DataLink, PropertySetName, PropertyName FROM AcaDbMapping";
        /// <summary>
        /// aC() leaves the last literal open, so X() must follow the property name.
        /// </summary>
        internal static string aB() => "UPDATE AcaDbMapping SET DataLink = '";
        internal static string ab() => "' WHERE PropertySetName = '";
        internal static string aC() => "' AND PropertyName = '";
        internal static string ac() => "A mapping row could not be updated.";
        // Support files that Browse copies into the Data Links folder.
        internal static string aD() => "AcaDb.udl";
        internal static string ad() => "AcaDb.sql";
        // Settings dialog controls.
        internal static string aE() => "dataSourceTextBox";
        /// <summary>
        /// Each control's Name comes before its visible text, pair by pair; the text box aE() has
        /// no text and is labelled by aF() on ae().
        /// </summary>
        internal static string ae() => "dataSourceLabel";
        internal static string aF() => "Data source (data link name):";
        internal static string af() => "settingsGroupBox";
        internal static string aG() => "Data source";
        internal static string ag() => "browseButton";
        internal static string aH() => "Browse...";
        internal static string ah() => "applyButton";
        internal static string aI() => "Apply";
        internal static string ai() => "syncAecOnlyCheckBox";
        internal static string aJ() => "Multi-view blocks only";
        internal static string aj() => "okButton";
        internal static string aK() => "OK";
        internal static string ak() => "acDbSettings";
        internal static string aL() => "AcaDbXMgd Settings";
        // Decimal format: mapping ids, the two format entries and their codes (0 and 1).
        internal static string al() => "SELECT ID FROM AcaDbMapping";
        internal static string aM() => "SELECT ID FROM AcaDbMapping";
        internal static string am() => "ID";
        internal static string aN() => "Whole number and quarters";
        internal static string an() => "Full decimals";
        /// <summary>
        /// Followed by code 0 or 1 and with no WHERE clause appended, this changes every row: aO()
        /// plus 1 gives UPDATE AcaDbMapping SET DecimalCode = 1.
        /// </summary>
        internal static string aO() => "UPDATE AcaDbMapping SET DecimalCode = ";
        internal static string aP() => "UPDATE AcaDbMapping SET DecimalCode = ";
        internal static string ao() => "";
        internal static string ap() => "Whole number and quarters";
        /// <summary>
        /// Confirmation for code 0; aq() is the one for code 1.
        /// </summary>
        internal static string aQ() => "Decimal values will be written as a whole number and quarters.";
        internal static string aq() => "Decimal values will be written with full decimals.";
        // Decimal format dialog controls.
        internal static string aR() => "okButton";
        internal static string ar() => "OK";
        internal static string aS() => "Decimal format";
        internal static string @as() => "formatLabel";
        internal static string aT() => "Format:";
        internal static string at() => "formatComboBox";
        internal static string aU() => "DecimalChoice";
    }
}
