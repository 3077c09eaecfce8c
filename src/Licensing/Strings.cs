/*
 * Returns the constant pieces from which paths, console messages and SQL are built, joined in the
 * order the methods are listed. Statements come in pairs per driver: OLE DB pieces quote names in
 * square brackets and ODBC pieces in backticks. Each value written goes through ? placeholders,
 * which both drivers fill by position, not by name. A value placed inside quotes must have each
 * csttApost() replaced by csttApostDouble() before it is joined in. Every method returns the same
 * literal on each call, and no state is held.
 */
namespace Licensing
{
    /// <summary>
    /// Texts of the synchronisation (DataLinkSyncer.cs). The ODBC texts are MariaDB SQL, the
    /// OLE DB texts Jet SQL, for the tables of data/AcaDb.sql.
    /// </summary>
    internal static class Strings
    {
        internal static string csttAppName() => "AcaDbXMgd";

        // Data Links folder, profile entry, data link file.
        internal static string csttNamFolder() => "Data Links";
        internal static string csttNamSubSec() => "General";
        internal static string csttNamDataFolder() => "DataLinksFolder";
        internal static string csttNamDataDir() => "The Data Links folder could not be read from the profile: ";
        /// <summary>
        /// Ends an error line: csttNamDataDir(), the error text, then csttNamEnter().
        /// </summary>
        internal static string csttNamEnter() => "\n";
        internal static string csttPathSep() => "\\";
        /// <summary>
        /// Added to a data link name to find its file: folder, csttPathSep(), Site, csttExtMDB()
        /// gives Site.udl in that folder.
        /// </summary>
        internal static string csttExtMDB() => ".udl";
        internal static string OLEDBPvdr() => "File Name=";
        internal static string csttJet4() => "Microsoft.Jet.OLEDB.4.0";
        internal static string csttAccess() => "Microsoft.ACE.OLEDB.12.0";
        internal static string csttAccess125() => "Microsoft.ACE.OLEDB.16.0";

        // Progress messages.
        internal static string csttData() => "\nData Links folder: ";
        /// <summary>
        /// csttselectddsa(), name, csttSrcDataset() give Data source "Site" selected. followed by a
        /// line break.
        /// </summary>
        internal static string csttselectddsa() => "Data source \"";
        internal static string csttSrcDataset() => "\" selected.\n";
        /// <summary>
        /// csttvaldd(), the server, csttNamDB(), the database name make one line.
        /// </summary>
        internal static string csttvaldd() => "Connected to ";
        internal static string csttNamDB() => ", database ";
        internal static string csttInvadd() => "The data link could not be opened.\n";
        internal static string csttBIdwgfcn() => "Multi-view block references in the drawing: ";
        internal static string csttFIdwgfcn() => "Block references in the drawing: ";
        internal static string csttBindwginDD() => "Multi-view block references with property sets of their own: ";
        internal static string csttFindwginDD() => "Block references with property sets of their own: ";
        internal static string csttAutoUpd() => "Multi-view block references without property sets of their own: ";
        internal static string csttNoAutoUpd() => "Block references without property sets of their own: ";
        internal static string csttNotFoundBI() => "No multi-view block references found in the drawing.\n";
        internal static string csttNotFoundFI() => "No block references found in the drawing.\n";
        internal static string csttErr_3() => "Synchronisation failed: ";
        internal static string csttselectname() => "Data link \"";
        internal static string csttnoexistInFol() => "\" does not exist in the Data Links folder.\n";
        /// <summary>
        /// Joined as csttselectname(), name, csttMsgExist(), csttAppName(), csttMsgExist1(), this
        /// reads "... does not exist. Choose the data source in the AcaDbXMgd settings
        /// (AcaDbSettings)." The text follows the name without a gap because csttMsgExist1() starts
        /// with a space.
        /// </summary>
        internal static string csttMsgExist() => "\" does not exist. Choose the data source in the ";
        internal static string csttMsgExist1() => " settings (AcaDbSettings).\n";
        internal static string csttnumOfPropSets() => "Property set definitions in the drawing: ";
        internal static string csttnoblockwithpropSet() => "The drawing has no property set definitions.\n";
        internal static string csttUpdVals() => "Reading values from the data source...\n";
        internal static string csttGetValsfromDD() => "Writing values to the data source...\n";
        internal static string csttwalk() => "Multi-view block references to write: ";
        internal static string csttnumOfPSet() => "\nWriting the property sets of their block definitions...\n";
        /// <summary>
        /// csttpwrt_1(), property, csttpwrt_2(), column, csttpwrt_3(), handle form one report line.
        /// </summary>
        internal static string csttpwrt_1() => "Property ";
        internal static string csttpwrt_2() => ": no value in column ";
        internal static string csttpwrt_3() => " for handle ";
        internal static string csttpwrt_ex() => ": value not set: ";
        internal static string csttRDrec() => "Rows found for one object: ";
        internal static string csttex_pdef_1() => "Property set ";
        internal static string csttex_pdef_2() => ", property ";
        internal static string csttex_pdef_3() => ": the value could not be written.\n";
        /// <summary>
        /// The form asked for has three parts split at csttesrpl_Cl(), for example
        /// Site!Doors!Width.
        /// </summary>
        internal static string csttKeyattb() => "The data link of property ";
        internal static string csttattbpropName() => " is not of the form name!table!column.\n";
        internal static string csttsatusHasRw() => "The drawing is not registered in this data source (ACADBMAKE).\n";
        internal static string csttDwgRegistered() => "The drawing is already registered in this data source.\n";
        internal static string csttDwgAdded() => "The drawing was added to the data source.\n";

        // Error messages.
        internal static string csttex_1() => "Error: ";
        /// <summary>
        /// csttex_1(), error, csttex_2(), source, csttex_3() form one message; the later detail
        /// pieces here start with a line break, so each detail gets its own line.
        /// </summary>
        internal static string csttex_2() => "\nData source: ";
        internal static string csttex_3() => ".";
        internal static string csttFrmDD() => "\nTable ";
        internal static string csttInTbl() => " of data link ";
        internal static string csttIntoFrm() => ", column ";
        internal static string csttNoUpdate() => ": the property is not updated.";
        internal static string csttFldVal() => ", value ";
        internal static string csttInField() => ": not written.";
        internal static string csttErr_2() => "Reading column ";
        internal static string csttErr_4() => "Writing column ";
        internal static string csttUpdateFL() => " failed: ";
        internal static string csttFindValFrmDD2() => "Values cannot be read from table ";
        internal static string csttFindVal() => "Values cannot be written to table ";
        internal static string csttInTbl2() => ": data link ";
        internal static string csttdonotexist1() => " does not exist in ";
        internal static string csttFromFile() => "\nData link: ";
        internal static string csttColOf() => "\nDrawing: ";
        internal static string csttOdbcFailed() => "No ODBC connection could be made through the data link.";

        // Drawing objects and property data.
        internal static string csttblkRefNam() => "AEC_MVBLOCK_REF";
        internal static string csttFcnRefNam() => "INSERT";
        internal static string csttMvBlockRef() => "MULTIVIEWBLOCKREFERENCE";
        /// <summary>
        /// Full .NET type name; csttPropId() names the property on that type that holds the block
        /// definition id, which is read by reflection.
        /// </summary>
        internal static string csttAecTypeName() => "Autodesk.Aec.DatabaseServices.MultiViewBlockReference";
        internal static string csttPropId() => "BlockDefId";
        internal static string csttShEntity() => "Style";
        /// <summary>
        /// Separates set and property in SetName:PropertyName, the form that
        /// PropertyDataServices.PropertyExists splits at its first colon.
        /// </summary>
        internal static string csttPropSep() => ":";
        internal static string csttCstScale() => "Scale";
        internal static string csttHandle() => "Handle";
        internal static string csttPrpSetNam() => "PropertySetName";
        /// <summary>
        /// For a set named Door's, csttPrpSetFilter(), Door''s and csttApost() give PropertySetName
        /// = 'Door''s'.
        /// </summary>
        internal static string csttPrpSetFilter() => "PropertySetName = '";
        internal static string csttApost() => "'";
        internal static string csttApostDouble() => "''";

        // Value formats: mapping flags, column types, decimal separator, quarters.
        internal static string csttTrue() => "1";
        internal static string csttTrue1() => "True";
        internal static string csttType() => "";
        /// <summary>
        /// Full .NET type names as Type.FullName gives them: the first four are numeric types, the
        /// last two text types.
        /// </summary>
        internal static string csttFormatdecimlblog() => "System.Double";
        internal static string csttNumType() => "System.Double";
        internal static string csttNumType1() => "System.Decimal";
        internal static string csttNumType2() => "System.Single";
        internal static string csttPrefixCstmPropSet() => "System.String";
        internal static string csttPrefixCstmPropSet1() => "System.Char";
        /// <summary>
        /// Registry key and value that hold the current user's Windows decimal separator;
        /// csttRule1() and csttStrPoint() are the comma and the point a number may carry.
        /// </summary>
        internal static string csttRegIntl() => "Control Panel\\International";
        internal static string csttRegDecimalSep() => "sDecimal";
        internal static string csttRule1() => ",";
        internal static string csttStrPoint() => ".";
        internal static string csttCellSp() => " ";
        /// <summary>
        /// The Nth quarter value pairs with the Nth fraction below it: 0.25 with 1/4, 0.5 with 1/2,
        /// 0.75 with 3/4.
        /// </summary>
        internal static string csttQuarter0() => "0";
        internal static string csttQuarter1() => "0.25";
        internal static string csttQuarter2() => "0.5";
        internal static string csttQuarter3() => "0.75";
        internal static string AutoCAD_Decimal_0_0_00_DD_() => "0";
        internal static string AutoCAD_Decimal_0_0_00_0_25_() => "1/4";
        internal static string AutoCAD_Decimal_0_0_00_DD_1_2_() => "1/2";
        internal static string AutoCAD_Decimal_0_0_00_DD_3_4_() => "3/4";

        // Drawing names through ODBC: each backslash doubled in a literal, and doubled again to
        // match the doubled names that value rows hold.
        internal static string csttNamNxt() => "\\\\";
        internal static string csttNamNxt2() => "\\\\\\\\";

        // Drawings table.
        internal static string csttsatustable() => "SELECT DwgName FROM AcaDbDrawings WHERE DwgName = '";
        internal static string csttsatusMemo() => "SELECT DwgName FROM AcaDbDrawings WHERE DwgName = '";
        /// <summary>
        /// The single ? takes the drawing name, passed as parameter csttDwgParam().
        /// </summary>
        internal static string csttInsertDwg() => "INSERT INTO AcaDbDrawings (DwgName) VALUES (?)";
        internal static string csttInsertDwgMemo() => "INSERT INTO AcaDbDrawings (DwgName) VALUES (?)";
        internal static string csttDwgParam() => "DwgName";

        // Mapping table.
        internal static string csttEditLongText() => "ALTER TABLE AcaDbMapping MODIFY DataLink LONGTEXT";
        internal static string csttEditLongText1() => "ALTER TABLE AcaDbMapping MODIFY PropertyName LONGTEXT";
        internal static string csttEditMemoText() => "ALTER TABLE AcaDbMapping ALTER COLUMN DataLink MEMO";
        internal static string csttEditMemoText1() => "ALTER TABLE AcaDbMapping ALTER COLUMN PropertyName MEMO";
        /// <summary>
        /// Closed by the set name and csttApost(); the four columns come back in this order for
        /// each mapping row of that set.
        /// </summary>
        internal static string csttSelText() => "SELECT PropertyName, DataLink, DecimalCode, UseFormat FROM AcaDbMapping WHERE PropertySetName = '";
        internal static string csttSelMemo() => "SELECT PropertyName, DataLink, DecimalCode, UseFormat FROM AcaDbMapping WHERE PropertySetName = '";
        internal static string csttSelOdbc() => "SELECT PropertyName, DataLink, DecimalCode, UseFormat FROM AcaDbMapping WHERE PropertySetName = '";
        /// <summary>
        /// Followed by a data link value and csttApost(), this reads the decimal code of each
        /// mapping row that names it.
        /// </summary>
        internal static string csttesrepl() => "SELECT DecimalCode FROM AcaDbMapping WHERE DataLink = '";
        internal static string csttespurs() => "SELECT DecimalCode FROM AcaDbMapping WHERE DataLink = '";
        internal static string csttesrpl_Cl() => "!";

        // Value tables: column types.
        internal static string csttsatusselect() => "SELECT * FROM [";
        internal static string csttsatusselect2() => "SELECT * FROM [";
        internal static string csttWhereMustI() => "] WHERE 1 = 0";
        internal static string csttsatusselectGm() => "SELECT * FROM `";
        internal static string csttsatusselectMm() => "` WHERE 1 = 0";
        /// <summary>
        /// Collection name that DbConnection.GetSchema takes to return column details.
        /// </summary>
        internal static string csttsatusreport() => "Columns";

        // Value tables: read one value.
        internal static string csttSelectPropVal() => "SELECT [";
        internal static string csttSelectPropValAcs() => "SELECT [";
        internal static string csttFrmAtt() => "] FROM [";
        internal static string csttWhrHndNotLike() => "] WHERE Handle = '";
        internal static string csttSelectPropValOdbc() => "SELECT `";
        internal static string csttFrmAttOdbc() => "` FROM `";
        internal static string csttWhrHndOdbc() => "` WHERE Handle = '";
        internal static string csttAndDwg() => "' AND DwgName = '";

        // Value tables: write one value (value, handle, drawing name).
        internal static string csttupdate() => "UPDATE [";
        internal static string csttupdateMemo() => "UPDATE [";
        internal static string csttUpdSet() => "] SET [";
        internal static string csttwhere() => "] = ? WHERE Handle = ? AND DwgName = ?";
        /// <summary>
        /// csttinsert(), table, csttvlE(), column, csttvlVal() give INSERT INTO [Doors] ([Width],
        /// Handle, DwgName) VALUES (?, ?, ?).
        /// </summary>
        internal static string csttinsert() => "INSERT INTO [";
        internal static string csttinsertMemo() => "INSERT INTO [";
        internal static string csttvlE() => "] ([";
        internal static string csttvlVal() => "], Handle, DwgName) VALUES (?, ?, ?)";
        internal static string csttupdateOdbc() => "UPDATE `";
        internal static string csttUpdSetOdbc() => "` SET `";
        internal static string csttwhereOdbc() => "` = ? WHERE Handle = ? AND DwgName = ?";
        internal static string csttinsertOdbc() => "INSERT INTO `";
        internal static string csttvlEOdbc() => "` (`";
        internal static string csttvlValOdbc() => "`, Handle, DwgName) VALUES (?, ?, ?)";
        /// <summary>
        /// Parameter names only; because the placeholders bind by position, parameters must be
        /// added as value, handle, drawing name, whatever they are called.
        /// </summary>
        internal static string csttWhrParVal() => "Value";
        internal static string csttWherPropSetNam() => "Handle";
        internal static string csttWhereDwgNam() => "DwgName";
        /// <summary>
        /// Composite format strings for string.Format, with the table name as {0}.
        /// csttsatusdelete() then needs the id appended: Doors and 7 give DELETE FROM `Doors` WHERE
        /// ID = 7.
        /// </summary>
        internal static string csttsatusselectAll() => "SELECT * FROM `{0}`";
        internal static string csttsatusdelete() => "DELETE FROM `{0}` WHERE ID = ";
    }
}
