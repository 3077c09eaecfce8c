/*
 * Copies property-set values between objects in the active AutoCAD drawing and database files kept
 * in a data folder. Synchronize opens the master file named by DataSourceName, trying OLE DB first
 * and ODBC second. It then checks that the drawing is registered there, selects objects with a DXF
 * filter and records one handle and set-name row per property set. Depending on the direction,
 * UpdatePropertyValues reads linked values into the drawing, or Find_automatic_PropertyData and
 * getPropertyValuesfromDD write drawing values out. find_table supplies the per-set links,
 * ReadValue and WriteValue do the per-value work, and RegisterDocument adds the drawing to the
 * master file. SetDocument must run before any other call, and GetDataFolder must run before any
 * linked-file path is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Runtime;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using Microsoft.Win32;

using Autodesk.AutoCAD.DatabaseServices;                        //DatabaseServices
using Autodesk.AutoCAD.ApplicationServices;                     //Application
using Autodesk.AutoCAD.EditorInput;                             //PromptSelectOptions
using Autodesk.Aec.PropertyData.DatabaseServices;
using FENROTOR.AcaDbXMgd;

namespace Licensing
{
    class DataLinkSyncer : IDisposable
    {
        /// <summary>
        /// Records which provider opened the master file. Every query method branches on it, and a
        /// value of None makes them do nothing.
        /// </summary>
        public enum ConnectionKind
        {
            None = 0,
            OleDb = 1,
            Odbc = 2
        }

        /// <summary>
        /// The document whose Editor and Database every method uses. Nearly all members dereference
        /// it, so SetDocument must come first.
        /// </summary>
        private Document _db;
        /// <summary>
        /// Written only by GetDataFolder. ReadValue, WriteValue, checkingforkeyword, GetColumnType
        /// and the ActiveDataFile builder all join this folder with a link's first part, so they
        /// rely on GetDataFolder having run in the same instance.
        /// </summary>
        private string _datalocation;
        /// <summary>
        /// Static, so every instance shares the same master file name. Synchronize and
        /// RegisterDocument append csttPathSep() in front and csttExtMDB() behind it.
        /// </summary>
        public static string DataSourceName;
        /// <summary>
        /// Static and set by Find_automatic_PropertyData from the first mapped property it meets in
        /// each call. It keeps its value until the next such call.
        /// </summary>
        public static string ActiveDataFile;
        /// <summary>
        /// Set when connection_1 or connection_odbc_1 opens, and read by find_table, ReadValue,
        /// WriteValue, checkingforkeyword, GetColumnType and IsDocumentRegistered to choose their
        /// provider branch.
        /// </summary>
        private ConnectionKind _connectionKind;

        public void SetDocument(Document document)
        {
            _db = document;
        }

        public void SetDataSourceName(string name)
        {
            DataSourceName = name;
        }

        /// <summary>
        /// Only 0 and 1 are told apart. getlistofblocks tests for 0 to switch to csttFcnRefNam,
        /// while Synchronize tests for 1 to choose its messages, so any other value gets the
        /// default filter with the second set of messages.
        /// </summary>
        public void SetSyncAecOnly(int syncAecOnly)
        {
            this.syncAecOnly = syncAecOnly;
        }

        /// <summary>
        /// Used as the caption of the error message boxes.
        /// </summary>
        private string appName = Strings.csttAppName();
        private int syncAecOnly = 1;
        /// <summary>
        /// Rebuilt by every find_table call, which clears it first. Each entry holds a property
        /// name and the texts from the third and fourth query columns. Callers search it by name,
        /// ignoring case, and compare entries 1 and 2 with csttTrue() or csttTrue1().
        /// </summary>
        public List<string[]> propertyMappings = new List<string[]>();
        /// <summary>
        /// connection_1 and connection_odbc_1 hold the master file for the length of Synchronize.
        /// connection_2 and connection_odbc_2 are opened and closed around each query on a linked
        /// file.
        /// </summary>
        private OleDbConnection connection_1 = new OleDbConnection();
        private OleDbConnection connection_2 = new OleDbConnection();
        /// <summary>
        /// Both ODBC fields are replaced by whatever AcaDbCommands.GetOdbcConnection returns, so
        /// the instances created here only last until the first such call.
        /// </summary>
        private OdbcConnection connection_odbc_1 = new OdbcConnection();
        private OdbcConnection connection_odbc_2 = new OdbcConnection();
        /// <summary>
        /// Gets its two string columns in getListOfPropertyDef. The handle is stored as text, and
        /// later readers parse that text as hexadecimal before resolving it with GetObjectId.
        /// </summary>
        private System.Data.DataTable dataTable = new System.Data.DataTable();
        /// <summary>
        /// Holds each set name once, in the order first seen. UpdatePropertyValues and
        /// Find_automatic_PropertyData loop over it to pick matching dataTable rows.
        /// </summary>
        private List<string> propertySetNames = new List<string>();
        /// <summary>
        /// Objects that have no property sets of their own. Synchronize subtracts its count from
        /// the selection size for its messages.
        /// </summary>
        private List<ObjectId> objectsWithoutOwnSets = new List<ObjectId>();
        /// <summary>
        /// Limits the error dialog to the first failure per instance. firstMissingFile does the same
        /// for missing data files.
        /// </summary>
        private bool firstError = true;
        private bool firstMissingFile = true;
        /// <summary>
        /// Gates the two setup commands in find_table, so they run only on that method's first call
        /// in this instance.
        /// </summary>
        private bool firstRun = true;

        /// <summary>
        /// Releases all four connections and empties the collections. Any exception is swallowed,
        /// so Dispose never throws to its caller.
        /// </summary>
        public void Dispose()
        {
            // The ODBC fields may already point at connections returned by GetOdbcConnection, so
            // these are the objects disposed here.
            try
            {
                connection_1.Dispose();
                connection_2.Dispose();
                connection_odbc_1.Dispose();
                connection_odbc_2.Dispose();
                dataTable.Clear();
                dataTable.Dispose();
                propertySetNames.Clear();
                objectsWithoutOwnSets.Clear();
                return;
            }
            catch
            {

                return;
            }
        }

        /// <summary>
        /// Starts from the roamable root folder plus csttNamFolder(). The profile subsection may
        /// name another folder, which replaces the default only if that directory exists. The
        /// result is stored in _datalocation and also returned.
        /// </summary>
        public string GetDataFolder()
        {
            string folder = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.RoamableRootFolder;              // Get the roamable root folder

            folder += Strings.csttNamFolder();

            IConfigurationSection acadConfig = null;                                            // Declare  Acad folder config          
            IConfigurationSection mainSection = null;                                           // Declare  Main data pref config (data folder)

            try                                                                                 // Get Acad data folder from the profile
            {
                acadConfig = Autodesk.AutoCAD.ApplicationServices.Core.Application.UserConfigurationManager.OpenCurrentProfile();
                mainSection = acadConfig.OpenSubsection(Strings.csttNamSubSec());

                // The default folder is passed as ReadProperty's fallback, so a missing profile
                // entry yields the default path. The existence test below then keeps the default.
                string strdataFolder = mainSection.ReadProperty(Strings.csttNamDataFolder(), folder).ToString();

                // A configured path that does not exist on disk is ignored without any message,
                // and the default stays in place.
                if (Directory.Exists(strdataFolder)) folder = strdataFolder;
            }
            catch (Exception ex)                                                                // Handle Exceptions
            {
                // Profile errors are only printed to the command line. The default folder computed
                // above is still returned.
                _db.Editor.WriteMessage(Strings.csttNamDataDir() + ex.Message + Strings.csttNamEnter());
            }
            finally                                                                             // Close used profiles
            {
                // Each section is closed only if it was opened, so a failure in OpenCurrentProfile
                // leaves both null and nothing is closed.
                if (acadConfig != null) acadConfig.Close();

                if (mainSection != null) mainSection.Close();
            }

            // The assignment caches the folder for the path builders and returns the same string.
            return _datalocation = folder;                                                      // Return data location
        }

        /// <summary>
        /// Returns false when no provider can open the file, the drawing is not registered, or any
        /// step throws. If the master file does not exist, only a message is printed and result
        /// keeps its initial true. connection_1 stays open across all the steps inside, and the
        /// finally block below closes it.
        /// </summary>
        public bool Synchronize(SyncDirection synctype)                                         // Sync metadata with the selected database
        {
            bool result = true;
            // Calling GetDataFolder here also sets _datalocation, which the next message and every
            // linked-file path depend on. For a data folder D and name N, the path is D +
            // csttPathSep() + N + csttExtMDB().
            string dataSourceFile = GetDataFolder() + Strings.csttPathSep() + DataSourceName + Strings.csttExtMDB();
            Editor ed = _db.Editor;
            
            ed.WriteMessage(Strings.csttData() + _datalocation + Strings.csttNamEnter());
            ed.WriteMessage(Strings.csttselectddsa() + DataSourceName + Strings.csttSrcDataset());

            if (System.IO.File.Exists(dataSourceFile))                                          // Existing selected dataset
            {
                try
                {
                    try
                    {

                        // OLE DB is tried first. Any failure to open, whatever the cause, falls
                        // through to the ODBC attempt.
                        connection_1.ConnectionString = Strings.OLEDBPvdr() + dataSourceFile;
                        connection_1.Open();
                        ed.WriteMessage(Strings.csttvaldd() + connection_1.DataSource + Strings.csttNamDB() + connection_1.Database + Strings.csttNamEnter());
                        _connectionKind = ConnectionKind.OleDb;
                    }
                    catch
                    {
                        try
                        {

                            // The returned connection is used with no further Open call, and its
                            // DataSource is printed right away.
                            connection_odbc_1 = AcaDbCommands.GetOdbcConnection(dataSourceFile);
                            ed.WriteMessage(Strings.csttvaldd() + connection_odbc_1.DataSource + Strings.csttNamDB() + connection_odbc_1.Database + Strings.csttNamEnter());
                            _connectionKind = ConnectionKind.Odbc;

                        }
                        catch (Exception)
                        {
                            // Both providers failed. The outer finally still runs, but with None
                            // it closes nothing.
                            _connectionKind = ConnectionKind.None;
                            result = false;
                            ed.WriteMessage(Strings.csttInvadd());
                            return false; 
                        }

                    }

                    // Queries the master file for the current drawing name. If no row comes back
                    // the pass stops here and returns false.
                    if (IsDocumentRegistered())                                                 // Check if current dwg is registered in the dataset
                    {
                        ObjectId[] objids;
                        // When nothing matches the filter, only a not-found message is printed and
                        // result stays true.
                        if (getlistofblocks(out objids))
                        {
                            if (syncAecOnly == 1)
                                ed.WriteMessage(Strings.csttBIdwgfcn() + objids.Length.ToString() + Strings.csttNamEnter());
                            else
                                ed.WriteMessage(Strings.csttFIdwgfcn() + objids.Length.ToString() + Strings.csttNamEnter());

                            // Fills dataTable and propertySetNames. Both sync directions work only
                            // from these two collections.
                            getListOfPropertyDef(objids);

                            // With no rows there is nothing to sync, so neither direction runs and
                            // no count is printed.
                            if (dataTable.Rows.Count > 0)
                            {
                                // objectsWithoutOwnSets counts objects without their own property
                                // sets, so the difference is the number of objects that have their
                                // own sets.
                                if (syncAecOnly == 1)
                                    ed.WriteMessage(Strings.csttBindwginDD() + (objids.Length - objectsWithoutOwnSets.Count).ToString() + Strings.csttNamEnter());
                                else
                                    ed.WriteMessage(Strings.csttFindwginDD() + (objids.Length - objectsWithoutOwnSets.Count).ToString() + Strings.csttNamEnter());

                                // DBtoDWG writes linked values into the drawing. Any other
                                // direction first writes values out per set, then writes the
                                // block-level sets of the collected references.
                                if (synctype == SyncDirection.DBtoDWG)
                                    UpdatePropertyValues();
                                else
                                {
                                    // Besides collecting ids, this call already writes each
                                    // object's own set values to the linked files.
                                    ObjectIdCollection ObjectIds = Find_automatic_PropertyData();
                                    if (ObjectIds.Count > 0)
                                        getPropertyValuesfromDD(ObjectIds);
                                }

                                if (syncAecOnly == 1)
                                    ed.WriteMessage(Strings.csttAutoUpd() + objectsWithoutOwnSets.Count.ToString() + Strings.csttNamEnter());
                                else
                                    ed.WriteMessage(Strings.csttNoAutoUpd() + objectsWithoutOwnSets.Count.ToString() + Strings.csttNamEnter());
                            }

                        }
                        else
                        {
                            if (syncAecOnly == 1)
                                ed.WriteMessage(Strings.csttNotFoundBI());
                            else
                                ed.WriteMessage(Strings.csttNotFoundFI());
                        }
                    }
                    else
                        result = false;

                }
                catch (Exception e_)
                {
                    // Catches anything thrown by the steps above, including exceptions escaping
                    // UpdatePropertyValues and getPropertyValuesfromDD, and reports only its
                    // message.
                    result = false;
                    ed.WriteMessage(Strings.csttErr_3() + e_.Message);
                }
                finally
                { if (_connectionKind == ConnectionKind.OleDb)
                        connection_1.Close(); 
                    else if (_connectionKind == ConnectionKind.Odbc)
                        connection_odbc_1.Close(); 
                }

            }
            else                                                                                // Selected file not Exist
            {
                // The file is missing, so no connection is opened and result stays true.
                ed.WriteMessage(Strings.csttselectname() + DataSourceName + Strings.csttnoexistInFol());
            }            
            
            // false means a failure was reported. true also covers the runs where the file or the
            // objects were missing.
            return result;
        }

        /// <summary>
        /// Returns true only when at least one object matches. When SelectAll finds nothing its
        /// Value is null, so the count check throws, the empty catch absorbs it, and the method
        /// returns false with objId still null.
        /// </summary>
        private bool getlistofblocks(out ObjectId[] objId)                                      // Get block references in current dwg
        {
            // Declaration
            bool result = false;
            string filtername = Strings.csttblkRefNam();                                   // Default filtername for block references
            objId = null;

            // Only 0 switches to the other DXF name. Every other value keeps csttblkRefNam().
            if (syncAecOnly == 0)
                filtername = Strings.csttFcnRefNam();                                      // Filtername for the other object kind

            // The Body    
            try
            {
                Editor ed = _db.Editor;                                                    // Initialize AutoCAD document enviroment

                // A single DxfCode.Start entry matches objects by their DXF type name, so one run
                // selects only one object kind.
                SelectionFilter filter = new SelectionFilter
                    (
                        new TypedValue[]                                                   // Create a TypedValue array to define the filter criteria
                        {
                            new TypedValue((int)DxfCode.Start, filtername)                      // Set the DXF name in filter
                        }
                    );

                // SelectAll searches the whole drawing without prompting the user.
                PromptSelectionResult psr = ed.SelectAll(filter);
                {
                    // Count is read through Value, so this test is reached only when the selection
                    // returned a set.
                    if (psr.Value.Count > 0)
                    {
                        objId = psr.Value.GetObjectIds();
                        result = true;                                                      // Found objects in the drawing
                    }
                }
            }
            catch
            { }
            return result;
        }

        /// <summary>
        /// Fills dataTable with one (handle, set name) row per property set on each object, and
        /// propertySetNames with the distinct set names. Objects with no own sets use the sets of
        /// their block and are counted in objectsWithoutOwnSets.
        /// </summary>
        private void getListOfPropertyDef(ObjectId[] objId)                                 // Get the list of property 
        {
            // Any exception in here shows one message box. dataTable keeps whatever rows were
            // added before the failure.
            try
            {
                Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions dictionaryPropertySetDefinitions =
                    new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(_db.Database);

                DBObject databaseDBObject = null;                                            // declare Database object 
                ObjectIdCollection PropSetIdCollection = null;                               // declare Properset Collection list      
                PropertySet Propset = null;                                                  // declare property set
                ObjectIdCollection objIdPropSet = new ObjectIdCollection();                  // Create list of object_id of database

                // With no set definitions in the drawing, the columns are never added and
                // dataTable stays empty. Synchronize then skips both directions.
                if (dictionaryPropertySetDefinitions.Records.Count > 0)
                {
                    // The columns are added each time this method runs. Their names are the keys
                    // that the Select filters and the handle reads use later.
                    dataTable.Columns.Add(Strings.csttHandle(), typeof(string));     //Create a colunm Handle for the database values 
                    dataTable.Columns.Add(Strings.csttPrpSetNam(), typeof(string));  //Create a colunm DefName for the database values 

                    // The objects are opened with ObjectId.GetObject, which needs an active top
                    // transaction. This one provides it and is aborted at the end because nothing
                    // is modified.
                    Transaction trans = _db.Database.TransactionManager.StartTransaction();

                    try
                    {
                        Editor ed = _db.Editor;
                        ed.WriteMessage(Strings.csttnumOfPropSets() + dictionaryPropertySetDefinitions.Records.Count.ToString() + Strings.csttNamEnter());

                        foreach (ObjectId id in objId)                                       // Select and review the found blocks
                        {

                            databaseDBObject = id.GetObject(OpenMode.ForRead, false);       // Get objected form Object_id
                            // Returns the ids of the sets attached directly to the object. An
                            // empty collection sends it to the block branch below.
                            PropSetIdCollection = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(databaseDBObject);

                            // The cast gives null for objects that are not Aec entities. The
                            // reflection call below then throws into the same empty catch, after
                            // the object has already been counted.
                            Autodesk.Aec.DatabaseServices.Entity aecObjtype = id.GetObject(OpenMode.ForRead, false) as Autodesk.Aec.DatabaseServices.Entity;

                            if (PropSetIdCollection.Count > 0)                              // The block reference contain PropertySet collection
                            {
                                foreach (ObjectId psid in PropSetIdCollection)              // Review the collection of PropertySet
                                {

                                    Propset = (PropertySet)psid.GetObject(OpenMode.ForRead, false);     // Get the PropertySet object from Object_id of collection

                                    // Keeps propertySetNames distinct while dataTable gets a row
                                    // for every pair. For example, two objects with set S give two
                                    // rows and one name.
                                    if (!propertySetNames.Contains(Propset.PropertySetDefinitionName))  // If not exist the list add the name to the List
                                        propertySetNames.Add(Propset.PropertySetDefinitionName);        // Create the list of PropertySet introduced in the drawing   

                                    // One row per set on each object. An object with three sets
                                    // adds three rows with the same handle.
                                    dataTable.Rows.Add(                                                 // Add per each PropertySet row in the dataTable
                                        databaseDBObject.Handle,                                        // Collect the handle of DBObject (unique identifier)    
                                        Propset.PropertySetDefinitionName);                             // PropertySet short name
                                }

                            }
                            else   // the block reference has no PropertySet
                            {
                                if (PropSetIdCollection.Count == 0)
                                {
                                    try
                                    {
                                        // Added before the reflection lookup, so the object counts
                                        // as having no own sets even when the lookup fails.
                                        objectsWithoutOwnSets.Add(id);                      // add list the object with null PropertySet

                                        // The reflected property may not exist on this object. The
                                        // exception is swallowed, and the object stays counted in
                                        // objectsWithoutOwnSets.
                                        var blockId = aecObjtype.GetType().InvokeMember(Strings.csttPropId(),  // if no local PropertySet, read the ones of the inserted block
                    BindingFlags.GetProperty, null, aecObjtype, null);

                                        // The reflected value is boxed, so this test both checks
                                        // the type and skips results that are not object ids.
                                        if (blockId is ObjectId)                                                    // found block id from the property 
                                        {
                                            ObjectId ids = (ObjectId)blockId;                                       // Get object_id froom the insert id

                                            // Reads the sets of the object referenced by the
                                            // reflected id, through this transaction, instead of
                                            // the selected object's own sets.
                                            foreach (ObjectId psid in Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(trans.GetObject(ids, OpenMode.ForRead, false)))   // Review the PropertySets of the block
                                            {

                                                Propset = (PropertySet)psid.GetObject(OpenMode.ForRead, false);             // get the PropertySet from Object_id

                                                PropertySet PropertySetEl = psid.GetObject(OpenMode.ForRead, false) as PropertySet; // get the PropertySet from Object_id
                                                ObjectId propSetDefId = PropertySetEl.PropertySetDefinition;                // get the PropertySetDefinition id
                                                trans.GetObject(propSetDefId, OpenMode.ForRead, false);
                                                PropertySetEl.PropertySetDefinition.GetObject(OpenMode.ForRead, false);


                                                if (!propertySetNames.Contains(Propset.PropertySetDefinitionName))          // If not exist the list add the name to the List
                                                    propertySetNames.Add(Propset.PropertySetDefinitionName);                // Create the list of PropertySet introduced in the drawing   

                                                // The row carries the selected object's handle
                                                // together with the name of the block's set. Later
                                                // lookups by handle therefore resolve to the object
                                                // itself.
                                                dataTable.Rows.Add(                                                         // Add per each PropertySet row in the dataTable
                                                    databaseDBObject.Handle,
                                                    Propset.PropertySetDefinitionName);

                                            }
                                        }

                                    }
                                    catch (System.Exception)
                                    {

                                    }



                                }
                            }

                        }
                        // Aborted because the pass only reads. The finally block then calls
                        // Dispose once more.
                        trans.Abort(); trans.Dispose();                                     // abort the transaction
                    }
                    finally
                    {
                        if (trans != null) trans.Dispose();
                    }
                }
                else
                {
                    _db.Editor.WriteMessage(Strings.csttnoblockwithpropSet());
                }
            }
            catch (Exception ex)
            {
                // The message box here replaces any error output to the command line for this
                // pass.
                System.Windows.Forms.MessageBox.Show(ex.Message, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// For each set name, takes its dataTable rows and the link table from find_table. For
        /// every row it opens the object's set for write and fills each eligible property with the
        /// value ReadValue finds for that handle. All changes are committed together at the end.
        /// </summary>
        private void UpdatePropertyValues()                                                 // Update Values to Dwg from the dataset
        {
            _db.Editor.WriteMessage(Strings.csttUpdVals());

            Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions dictpropertySetdefs =
                new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(_db.Database);

            Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition propSetdefn = null;
            ObjectId pSetDefId, pSetid; PropertySet PropSet = null; Handle hand;

            // Changes become permanent only at the Commit at the end. An exception escaping before
            // that leaves through the using block without a commit, so the drawing keeps its
            // earlier values.
            using (Transaction trans = _db.Database.TransactionManager.StartTransaction())
            {
                foreach (string strProsetName in propertySetNames)
                {
                    // Doubling apostrophes keeps the name a single literal inside the DataTable
                    // filter. A set named O'Neil becomes O''Neil between the quotes.
                    System.Data.DataRow[] res = dataTable.Select(Strings.csttPrpSetFilter() + strProsetName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost());

                    if (res.Length > 0)
                    {

                        pSetDefId = dictpropertySetdefs.GetAt(strProsetName);                           // Get de object_id for the PropertySetName from dictPropDef

                        propSetdefn = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition)trans.GetObject(pSetDefId, OpenMode.ForRead, false);

                        bool first = false;
                        // The returned table is shared by every row of this set. Each removal
                        // below therefore skips that property for all remaining rows too.
                        Dictionary<string, string[]> table = find_table(strProsetName, out first);      // Get the list of PropertySetDefinition from the PropertySetDef 

                        // A set with no valid links in the master file is left untouched for all
                        // its rows.
                        if (table.Count > 0)
                        {

                            foreach (System.Data.DataRow id in res)
                            {
                                // The test is on the set name, not on the row, so a name
                                // containing csttShEntity() skips every row of that set.
                                if (strProsetName.Contains(Strings.csttShEntity()) == false)                 // avoid the blocks what cannot update
                                {
                                    // The stored handle text is hexadecimal. For example, "2A5"
                                    // parses to 677, which is rebuilt into a Handle and resolved
                                    // without creating a new id.
                                    long val = Convert.ToInt64(id[Strings.csttHandle()].ToString(), 16);     // convert hexadecimal value to long
                                    hand = new Handle(val);                                                             // Declare new handle with long value
                                    ObjectId dBObjectId = _db.Database.GetObjectId(false, hand, 0);                     // Object_id of current handle selection
                                    // Opens the object for write and looks up the set that uses
                                    // this definition. The set itself is opened for write on the
                                    // next line.
                                    pSetid = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySet(dBObjectId.GetObject(OpenMode.ForWrite, false), pSetDefId);
                                    // Get object_id of PropertySet object from DBObject

                                    bool cont = true; bool add = true;
                                    PropSet = pSetid.GetObject(OpenMode.ForWrite, false) as PropertySet;

                                    // Walks the definition's property list, not the link table, so
                                    // properties without a link are handled by the first test
                                    // below.
                                    foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition pdef in propSetdefn.Definitions)     // Review the collection of Definition into PropertySetDef
                                    {
                                        // Automatic, unlinked, AlphaIncrement, AutoIncrement and
                                        // Graphic properties are never written. They are dropped
                                        // from the table so the rows after this one skip them as
                                        // well.
                                        if (pdef.Automatic == true || table.ContainsKey(pdef.Name) == false || pdef.DataType == Autodesk.Aec.PropertyData.DataType.AlphaIncrement || pdef.DataType == Autodesk.Aec.PropertyData.DataType.AutoIncrement || pdef.DataType == Autodesk.Aec.PropertyData.DataType.Graphic)
                                        {
                                            table.Remove(pdef.Name);    // remove the propertyDef if we cannot update 
                                        }
                                        else
                                        {
                                            string[] prop = table[pdef.Name];                                                            // Get the list of value of Property

                                            // Passes the handle's text form, which is hexadecimal
                                            // like the stored value. cont comes back false only
                                            // when the linked file is missing, and add comes back
                                            // false when the query throws.
                                            cont = ReadValue(hand.ToString(), prop, out string strPWert, out add);                       // Read the value from the dataset
                                            if (cont && add)
                                            {
                                                // A null value means no matching row was found in
                                                // the linked table, so the property keeps its
                                                // current value and only a message is printed.
                                                if (strPWert == null)
                                                {
                                                    _db.Editor.WriteMessage(Strings.csttpwrt_1() + pdef.Name + Strings.csttpwrt_2() + prop[2] + Strings.csttpwrt_3() + hand.ToString() + Strings.csttNamEnter());
                                                    if (add == false) table.Remove(pdef.Name);
                                                }

                                                else
                                                {
                                                    try
                                                    {
                                                        // Reading the current value throws if the property
                                                        // holds no value. The catch below reports it and
                                                        // skips only this property.
                                                        string value = PropSet.GetAt(pdef.Id).ToString();                                        // get the actual value on the running dwg

                                                        Autodesk.Aec.PropertyData.DataType propType = pdef.DataType;

                                                        // Text and List take the string as it is. Types not
                                                        // handled below are left unchanged.
                                                        if (propType == Autodesk.Aec.PropertyData.DataType.Text || propType == Autodesk.Aec.PropertyData.DataType.List)
                                                        {
                                                            PropSet.SetAt(pdef.Id, strPWert);
                                                        }

                                                        else if (propType == Autodesk.Aec.PropertyData.DataType.Integer)
                                                        {
                                                            // Convert.ToInt32 parses the text, so "12" gives 12,
                                                            // while "12.5" or "abc" throws into the catch below
                                                            // and only this property is skipped.
                                                            Int32 NumOfSa = Convert.ToInt32(strPWert);
                                                            PropSet.SetAt(pdef.Id, NumOfSa);
                                                        }

                                                        else if (propType == Autodesk.Aec.PropertyData.DataType.Real)
                                                        {
                                                            double val1 = Convert.ToDouble(strPWert);
                                                            PropSet.SetAt(pdef.Id, val1);
                                                        }

                                                        else if (propType == Autodesk.Aec.PropertyData.DataType.TrueFalse)
                                                        {
                                                            // Convert.ToBoolean accepts only "True" or "False",
                                                            // in any letter case. "1" or "yes" throws and is
                                                            // reported below.
                                                            bool val1 = Convert.ToBoolean(strPWert);
                                                            PropSet.SetAt(pdef.Id, val1);
                                                        }
                                                    }

                                                    catch (Exception ex)
                                                    {
                                                        // Reports a failed conversion or write for this
                                                        // property and continues with the next definition.
                                                        _db.Editor.WriteMessage(Strings.csttpwrt_1() + pdef.Name + Strings.csttpwrt_ex() + ex.Message);

                                                    }
                                                }

                                            }

                                            else
                                            {
                                                // A missing linked file stops this object's
                                                // remaining properties. A failed query only drops
                                                // the property from the shared table.
                                                if (cont == false) break;
                                                else
                                                    table.Remove(pdef.Name);
                                            }
                                        }

                                    }
                                    // A missing linked file also stops the remaining rows of this
                                    // set. The loop over set names still goes on.
                                    if (cont == false) break;

                                }

                            }
                        }

                    }

                }

                // Commits the writes of every set in one step.
                trans.Commit(); trans.Dispose();
            }
        }

        /// <summary>
        /// Runs when values go from the drawing to the database. For sets whose name lacks
        /// csttShEntity(), each object's linked properties are computed and passed to WriteValue.
        /// For every set, objects whose type name contains csttMvBlockRef() are collected and
        /// returned for getPropertyValuesfromDD.
        /// </summary>
        private ObjectIdCollection Find_automatic_PropertyData()
        {
            // Ensures ActiveDataFile is set only from the first linked property met in this call.
            bool f = true;
            ObjectIdCollection ObjectIds = new ObjectIdCollection();
            _db.Editor.WriteMessage(Strings.csttGetValsfromDD());
            Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions dictpropertySetdefs =
                new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(_db.Database);

            ObjectId pSetDefId;
            Dictionary<string, string[]> table;

            // Used only to give the GetObject calls a top transaction. It is aborted at the end
            // because the drawing is only read.
            using (Transaction trans = _db.Database.TransactionManager.StartTransaction())
            {
                foreach (string strProsetName in propertySetNames)
                {
                    System.Data.DataRow[] res = dataTable.Select(Strings.csttPrpSetFilter() + strProsetName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost());

                    // Sets whose name contains csttShEntity() are not written here. The branch at
                    // the end only collects their ids.
                    if (!strProsetName.Contains(Strings.csttShEntity()))
                    {
                        if (res.Length > 0)
                        {
                            pSetDefId = dictpropertySetdefs.GetAt(strProsetName);                           // Get id PropertySetDefinition from his Name
                            trans.GetObject(pSetDefId, OpenMode.ForRead, false);

                            bool first = false;
                            table = find_table(strProsetName, out first);                                   // Get the list of PropertySetDefinition from the PropertySetDef

                            if (table.Count > 0)
                            {
                                foreach (System.Data.DataRow id in res)
                                {

                                    // Same hexadecimal parse as in UpdatePropertyValues, so "2A5"
                                    // becomes handle 677.
                                    long val = Convert.ToInt64(id[Strings.csttHandle()].ToString(), 16);
                                    Handle hand = new Handle(val);
                                    ObjectId dBObjectId = _db.Database.GetObjectId(false, hand, 0);
                                    DBObject PropDBObject1 = dBObjectId.GetObject(OpenMode.ForRead, false);
                                    ObjectId pSetid1 = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySet(PropDBObject1, pSetDefId);

                                    bool cont = true; bool add = true;
                                    // The class name is upper-cased before the test, so
                                    // csttMvBlockRef() must be upper case to match.
                                    if (PropDBObject1.GetType().ToString().ToUpper().Contains(Strings.csttMvBlockRef()) == true)
                                        ObjectIds.Add(dBObjectId);                                                              // Collect the block references

                                    PropertySet PropSetElem = pSetid1.GetObject(OpenMode.ForRead, false) as PropertySet;
                                    // Reads the definition through the set of this object, so each
                                    // row uses the definition that set actually points to.
                                    PropertySetDefinition propSetDefForEl = PropSetElem.PropertySetDefinition.GetObject(OpenMode.ForRead, false) as PropertySetDefinition;
                                    string strval = null;
                                    string[] prop = null;

                                    foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition pdef in propSetDefForEl.Definitions)
                                    {
                                        // Only properties with a three-part link are handled.
                                        // Properties left out of the table are passed over.
                                        if (table.ContainsKey(pdef.Name) == true)
                                        {
                                            prop = table[pdef.Name];
                                            if (f)
                                            {
                                                // For example, with data folder D and link file R,
                                                // ActiveDataFile becomes D + csttPathSep() + R +
                                                // csttExtMDB().
                                                ActiveDataFile = _datalocation + Strings.csttPathSep();
                                                ActiveDataFile = ActiveDataFile + prop[0] + Strings.csttExtMDB();
                                                f = false;
                                            }
                                            // Reloads the table and propertyMappings from the
                                            // master file for every linked property. A removal
                                            // made at the end of one pass therefore lasts only
                                            // until the next reload.
                                            table = find_table(strProsetName, out first);      // Get the list of PropertySetDefinition from the PropertySetDef


                                            strval = Strings.csttType();
                                            try
                                            {
                                                // Gives the .NET type name of the linked column,
                                                // such as System.Double. It is null when the file or
                                                // the column is missing.
                                                string columnType = GetColumnType(pdef.Name, prop);
                                                int mappingIndex = -1;
                                                // Takes the first mapping whose name matches,
                                                // ignoring case. The two flags below are read from
                                                // that entry.
                                                for (int i = 0; i < propertyMappings.Count; i++)
                                                {
                                                    if (pdef.Name.ToUpper() == propertyMappings[i][0].ToUpper())
                                                    {
                                                        mappingIndex = i;
                                                        break;
                                                    }
                                                }
                                                // A flag is true only when its text equals
                                                // csttTrue() or csttTrue1(). Any other text counts
                                                // as false.
                                                bool fullDecimals = (propertyMappings[mappingIndex][1] == Strings.csttTrue() || propertyMappings[mappingIndex][1] == Strings.csttTrue1());
                                                bool useFormat = (propertyMappings[mappingIndex][2] == Strings.csttTrue() || propertyMappings[mappingIndex][2] == Strings.csttTrue1());
                                                // Automatic values are computed by the definition
                                                // for this object. Stored values are read from the
                                                // set in the else branch.
                                                if (pdef.Automatic == true)
                                                {
                                                    ObjectIdCollection ObjectIds1 = new ObjectIdCollection();
                                                    // With both flags on, the computed text is kept
                                                    // whole and only its decimal point is localized.
                                                    if (fullDecimals && useFormat)
                                                    {
                                                        strval = propSetDefForEl.GetValue(pdef.Id, dBObjectId, ObjectIds1).ToString();
                                                        strval = UseLocalDecimalSeparator(columnType, strval);
                                                    }

                                                    else if (!fullDecimals && useFormat && columnType == Strings.csttFormatdecimlblog())
                                                    {
                                                        string strval_2 = propSetDefForEl.GetValue(pdef.Id, dBObjectId, ObjectIds1).ToString();
                                                        // Only text containing csttStrPoint() is split.
                                                        // Whole numbers pass through unchanged.
                                                        if (strval_2.Contains(Strings.csttStrPoint()) == true)
                                                        {
                                                            // The cast truncates toward zero, so 12.3 gives a
                                                            // whole part of 12 and a fraction near 0.3.
                                                            double iPrt = Convert.ToDouble(strval_2);
                                                            int nFirstPrt = (int)iPrt;
                                                            // FormatFraction rounds to the nearest quarter, so
                                                            // 0.3 becomes the text chosen for 0.25. The whole
                                                            // part and that text are joined by csttCellSp().
                                                            string fractionText = FormatFraction(iPrt - nFirstPrt);
                                                            strval = nFirstPrt.ToString() + Strings.csttCellSp() + fractionText;
                                                        }
                                                        else
                                                            strval = strval_2;

                                                    }
                                                    else
                                                    {
                                                        strval = propSetDefForEl.GetValue(pdef.Id, dBObjectId, ObjectIds1).ToString();
                                                        strval = UseLocalDecimalSeparator(columnType, strval);
                                                    }
                                                    
                                                }
                                                else
                                                {
                                                    // The separator is localized before the branches
                                                    // below, so every branch here starts from the
                                                    // localized text.
                                                    string strval_1 = PropSetElem.GetAt(pdef.Id).ToString();
                                                    strval_1 = UseLocalDecimalSeparator(columnType, strval_1);
                                                    // Both flags on: the localized stored value is
                                                    // written as it is.
                                                    if (fullDecimals && useFormat)
                                                    {
                                                        strval = strval_1;
                                                    }
                                                    else if (!fullDecimals && useFormat && columnType == Strings.csttFormatdecimlblog())
                                                    {
                                                        // Keeps only the text before the first
                                                        // csttStrPoint(), with no rounding. With that
                                                        // separator, 12 followed by 75 leaves just 12.
                                                        if (strval_1.Contains(Strings.csttStrPoint()) == true)
                                                        {
                                                            int nPosPrt = strval_1.IndexOf(Strings.csttStrPoint());
                                                            strval = strval_1.Substring(0, nPosPrt);
                                                        }
                                                        else
                                                            strval = strval_1;

                                                    }
                                                    else if (columnType.StartsWith(Strings.csttPrefixCstmPropSet()) || columnType.StartsWith(Strings.csttPrefixCstmPropSet1()))
                                                    {
                                                        strval = strval_1;
                                                    }
                                                    else
                                                    {
                                                        strval = strval_1;
                                                    }
                                                }

                                                
                                                // WriteValue returns false only when the linked file
                                                // is missing, and that goes to cont. Its out value
                                                // becomes false when the SQL fails, and that goes to
                                                // add.
                                                cont = WriteValue(hand.ToString(), pdef.Name, prop, strval, out add);
                                            }
                                            catch
                                            {
                                                // Any failure while computing or writing this
                                                // property is printed, and the loop continues with
                                                // the flags from the last successful write.
                                                _db.Editor.WriteMessage(Strings.csttex_pdef_1() + propSetDefForEl.Name + Strings.csttex_pdef_2() + pdef.Name + Strings.csttex_pdef_3());
                                            }

                                            // After a failed SQL write the property is dropped
                                            // from the table, but only until the next reload.
                                            if (add == false) table.Remove(pdef.Name);
                                            if (cont == false) break;
                                        }

                                    }

                                }
                            }

                        }

                    }
                    else if (res.Length > 0)
                    {
                        // Sets named with csttShEntity() only contribute object ids here. Nothing
                        // is written for them in this method.
                        pSetDefId = dictpropertySetdefs.GetAt(strProsetName);
                        trans.GetObject(pSetDefId, OpenMode.ForRead, false);

                        bool first = false;
                        table = find_table(strProsetName, out first);

                        if (table.Count > 0)
                        {
                            foreach (System.Data.DataRow id in res)
                            {
                                long val = Convert.ToInt64(id[Strings.csttHandle()].ToString(), 16);
                                Handle hand = new Handle(val);
                                ObjectId dBObjectId = _db.Database.GetObjectId(false, hand, 0);

                                // Uses the same upper-cased type-name test as the branch above.
                                if (dBObjectId.GetObject(OpenMode.ForRead, false).GetType().ToString().ToUpper().Contains(Strings.csttMvBlockRef()) == true)
                                    ObjectIds.Add(dBObjectId);
                            }
                        }
                    }

                }

                // Aborts because the drawing was only read. The using block then disposes the
                // transaction once more.
                trans.Abort(); trans.Dispose();

            }
            // The ids are collected per row, so an object with several matching sets can appear
            // more than once.
            return ObjectIds;

        }

        /// <summary>
        /// Only the three type names from csttNumType(), csttNumType1() and csttNumType2() are
        /// changed, and all other text passes through. With a registry separator of ",", "3.5"
        /// becomes "3,5". A stored value that is not exactly one character throws into the empty
        /// catch, and the text is returned unchanged.
        /// </summary>
        private string UseLocalDecimalSeparator(string strType, string strValue)            // Replace the point with the separator read from the user registry
        {
            try
            {
                // strType may be null when GetColumnType found no column. The equality tests then
                // fail and nothing is replaced.
                if (strType == Strings.csttNumType() || strType == Strings.csttNumType1() || strType == Strings.csttNumType2())
                {
                    // Reads from the current user's hive. A missing key leaves the value as it is.
                    RegistryKey regKey = Registry.CurrentUser.OpenSubKey(Strings.csttRegIntl());
                    if (regKey != null)
                    {
                        // Convert.ToChar on a string value succeeds only for a single character.
                        char separator = Convert.ToChar(regKey.GetValue(Strings.csttRegDecimalSep()));
                        regKey.Close();
                        // Replaces every '.' in the text, not just the first.
                        strValue = strValue.Replace('.', separator);
                    }
                }
            }
            catch
            {
            }
            return strValue;
        }

        /// <summary>
        /// For each collected reference, reads the property sets of the object named by its
        /// reflected id. Each linked property is then written to the database under the reference's
        /// own handle. Automatic values are formatted either by the drawing's own format or as raw
        /// text with a localized separator.
        /// </summary>
        private void getPropertyValuesfromDD(ObjectIdCollection ObjectIds)                 // Write the property values of the block references to the dataset
        {
            ObjectIdCollection objIdPropSet = new ObjectIdCollection();
            Dictionary<string, string[]> table;
            PropertySet PropertySetEl;
            PropertySetDefinition propSetdefn = null;

            Autodesk.AutoCAD.DatabaseServices.Database database = _db.Database;                             // Create a DataBase object
            ObjectId propSetDefId;                                                                          // Declare PropertySetDefinition id
            Autodesk.AutoCAD.DatabaseServices.TransactionManager tm = database.TransactionManager;          // Create a TransactionManager

            // Gives GetObject a top transaction. It is aborted after the loop because the drawing
            // is only read.
            Autodesk.AutoCAD.DatabaseServices.Transaction trans = database.TransactionManager.StartTransaction();

            try
            {
                Editor ed = _db.Editor;
                ed.WriteMessage(Strings.csttwalk() + ObjectIds.Count.ToString());
                _db.Editor.WriteMessage(Strings.csttnumOfPSet());
                foreach (ObjectId objId in ObjectIds)
                {
                    DBObject propDBEntity = objId.GetObject(OpenMode.ForRead, false);                                          // Get DBObject from the list of ObjectId
                    Autodesk.Aec.DatabaseServices.Entity entityBlRef = propDBEntity as Autodesk.Aec.DatabaseServices.Entity;        // Create an entity of DBObject
                    // No catch surrounds this lookup. An object without the property, or one that
                    // is not an Aec entity, ends the whole pass, and the exception reaches
                    // Synchronize's handler.
                    var blockId = entityBlRef.GetType().InvokeMember(Strings.csttPropId(),
                        BindingFlags.GetProperty, null, entityBlRef, null);

                    if (blockId is ObjectId)                                                                                        // PropertyData for block attribute
                    {
                        ObjectId ids = (ObjectId)blockId;
                        // Sets are taken from the referenced object, not from the reference
                        // itself.
                        objIdPropSet = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(trans.GetObject(ids, OpenMode.ForRead, false));

                        bool cont = true;
                        // Mirrors WriteValue's out value. It turns false after a failed SQL write
                        // and then drops the property from the table.
                        bool loop1 = true;                      // declare defaul loop condition

                        foreach (ObjectId pset in objIdPropSet)                                                             // PropertySets list of blockreference
                        {
                            PropertySetEl = pset.GetObject(OpenMode.ForRead, false) as PropertySet;
                            propSetDefId = PropertySetEl.PropertySetDefinition;                                             // PropertySetDefinition of PropertyElement
                            propSetdefn = trans.GetObject(propSetDefId, OpenMode.ForRead, false) as PropertySetDefinition;
                            PropertySetDefinition psDef = PropertySetEl.PropertySetDefinition.GetObject(OpenMode.ForRead, false) as PropertySetDefinition;
                            bool first = false;
                            // Looked up by the definition's name, which also rebuilds
                            // propertyMappings for the mapping search below.
                            table = find_table(propSetdefn.Name, out first);                                                 // get the list of values of properties
                            DBObject blockObject = trans.GetObject(objId, OpenMode.ForRead);
                            Autodesk.Aec.DatabaseServices.ObjectIdAndBlockReferencePathCollection paths = new Autodesk.Aec.DatabaseServices.ObjectIdAndBlockReferencePathCollection();
                            // A one-entry path collection for this reference. pathIndex selects
                            // that entry for GetPropertyValueUnitExt.
                            int pathIndex = paths.Add(new Autodesk.Aec.DatabaseServices.ObjectIdAndBlockReferencePath(objId));

                            if (table.Count > 0)                                                                            // Table has elements
                            {
                                string strValue = null;
                                string[] values;

                                foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition pdef in psDef.Definitions)
                                {
                                    tm.GetObject(PropertySetEl.ObjectId, OpenMode.ForRead, false, false);
                                    // Properties without a link entry are skipped, including ones
                                    // dropped after an earlier SQL failure in this set.
                                    if (table.ContainsKey(pdef.Name))
                                    {
                                        values = table[pdef.Name];

                                        try
                                        {
                                            // The full name joins the set name and the property
                                            // name with csttPropSep(). PropertyExists resolves it
                                            // to an id and fills propIndex by reference.
                                            string strPropName = psDef.Name + Strings.csttPropSep() + pdef.Name;
                                            if (pdef.Automatic)
                                            {
                                                string columnType = GetColumnType(pdef.Name, values);
                                                PropertyValueUnitPair valueUnit = null;
                                                int propIndex = 0;
                                                // propertyId and propIndex are used only by the two
                                                // GetPropertyValueUnitExt calls below.
                                                ObjectId propertyId = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.PropertyExists(blockObject.Database, strPropName, ref propIndex);

                                                // The scale property is formatted here only for the
                                                // one entity type whose name matches. Other types
                                                // take the general path below.
                                                string strTypeName = Strings.csttAecTypeName();
                                                if (pdef.Name == Strings.csttCstScale() && entityBlRef.GetType().ToString() == strTypeName)
                                                {
                                                    Autodesk.AutoCAD.Runtime.ErrorStatus status = Autodesk.AutoCAD.Runtime.ErrorStatus.OK;
                                                    valueUnit = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertyValueUnitExt(blockObject, paths[pathIndex].BlockReferencePath, propertyId, propIndex);
                                                    strValue = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.FormatValue(pdef.FormatId, valueUnit.UnitType, valueUnit.Value, status).ToString();
                                                }
                                                else
                                                {
                                                    Autodesk.AutoCAD.Runtime.ErrorStatus status = Autodesk.AutoCAD.Runtime.ErrorStatus.OK;
                                                    ObjectIdCollection ObjectIds1 = new ObjectIdCollection();
                                                    int mappingIndex = -1;
                                                    for (int i = 0; i < propertyMappings.Count; i++)
                                                    {
                                                        if (pdef.Name.ToUpper() == propertyMappings[i][0].ToUpper())
                                                        {
                                                            mappingIndex = i;
                                                            break;
                                                        }

                                                    }
                                                    bool fullDecimals = (propertyMappings[mappingIndex][1] == Strings.csttTrue() || propertyMappings[mappingIndex][1] == Strings.csttTrue1());
                                                    bool useFormat = (propertyMappings[mappingIndex][2] == Strings.csttTrue() || propertyMappings[mappingIndex][2] == Strings.csttTrue1());

                                                    // Without full decimals, with formatting on and the
                                                    // column type csttFormatdecimlblog(), the value is
                                                    // formatted by the definition's own FormatId. It is
                                                    // not rounded to quarters as in
                                                    // Find_automatic_PropertyData.
                                                    if (!fullDecimals && useFormat && columnType == Strings.csttFormatdecimlblog())
                                                    {
                                                        valueUnit = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertyValueUnitExt(blockObject, paths[pathIndex].BlockReferencePath, propertyId, propIndex);
                                                        strValue = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.FormatValue(pdef.FormatId, valueUnit.UnitType, valueUnit.Value, status).ToString();
                                                    }
                                                    else
                                                    {
                                                        // Otherwise the raw computed value is written, with
                                                        // its decimal point localized.
                                                        strValue = psDef.GetValue(pdef.Id, objId, ObjectIds1).ToString();
                                                        strValue = UseLocalDecimalSeparator(columnType, strValue);
                                                    }
                                                }
                                            }

                                            else
                                            {
                                                // Stored values are written unchanged here, without
                                                // localizing the separator.
                                                strValue = PropertySetEl.GetAt(pdef.Id).ToString();
                                            }

                                            
                                            // The handle is the reference's own, so the row
                                            // written matches the one the reference's own sets
                                            // use.
                                            cont = WriteValue(propDBEntity.Handle.ToString(), pdef.Name, values, strValue, out loop1);
                                        }
                                        catch
                                        {
                                            _db.Editor.WriteMessage(Strings.csttex_pdef_1() + psDef.Name + Strings.csttex_pdef_2() + pdef.Name + Strings.csttex_pdef_3());
                                        }                                      

                                        // A failed SQL write drops the property for the remaining
                                        // sets and references that share this table.
                                        if (loop1 == false) table.Remove(pdef.Name);
                                        if (cont == false) break;
                                    }

                                }
                                // A missing linked file stops the remaining sets of this
                                // reference. The next reference is still processed.
                                if (cont == false) break;
                            }
                        }                                                              
                    }                    
                }
                // The finally block then calls Dispose a second time.
                trans.Abort(); trans.Dispose();
            }
            finally
            {
                if (trans != null) trans.Dispose();
            }
        }

        /// <summary>
        /// Maps each property name to the three parts of its link, split on '!'. A link reading
        /// "F!T!C" is kept, while "F!T" is only reported. propertyMappings gets a row either way.
        /// The out flag is true only when the query throws. The read runs inside a ReadCommitted
        /// transaction that is always rolled back.
        /// </summary>
        private Dictionary<string, string[]> find_table(string propertySetName, out bool add)
        {
            // Cleared first, so afterwards it holds only this set's mappings. The mapping searches
            // run right after each call to find_table and rely on that.
            propertyMappings.Clear();
            Dictionary<string, string[]> table = new Dictionary<string, string[]>();
            add = false;
            string[] dataLink = new string[1] { null };
            string propertyName = null;
            string strMpsr = null;

            if (_connectionKind == ConnectionKind.OleDb)                                                // Use OleDB 
            {
                // Both setup commands run at most once per instance, and any error they raise is
                // ignored.
                if (firstRun)                                                                           // control Select on Once
                {
                    try
                    {
                        // If the provider matches neither test, the command text stays null, and
                        // executing it throws into the empty catch.
                        if (connection_1.Provider.Contains(Strings.csttJet4()))
                            strMpsr = Strings.csttEditLongText();
                        else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                            strMpsr = Strings.csttEditMemoText();
                        OleDbCommand oleda_cmd1 = new OleDbCommand(strMpsr, connection_1);
                        oleda_cmd1.ExecuteNonQuery();

                    }
                    catch { }

                    try
                    {
                        if (connection_1.Provider.Contains(Strings.csttJet4()))
                            strMpsr = Strings.csttEditLongText1();   
                        else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                            strMpsr = Strings.csttEditMemoText1();
                        OleDbCommand oleda_cmd1 = new OleDbCommand(strMpsr, connection_1);
                        oleda_cmd1.ExecuteNonQuery();

                    }
                    catch { }

                    // Cleared even when both commands failed, so they are never retried in this
                    // instance.
                    firstRun = false;
                }

                // The setup commands run before this BeginTransaction, as ADO.NET requires every
                // command on a connection with a pending local transaction to be bound to it. The
                // command below is bound to it.
                OleDbTransaction trans = connection_1.BeginTransaction(IsolationLevel.ReadCommitted);

                // Apostrophes are doubled so a set name like O'Neil stays inside the quoted SQL
                // literal.
                if (connection_1.Provider.Contains(Strings.csttJet4()))
                    strMpsr = Strings.csttSelText() + propertySetName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                    strMpsr = Strings.csttSelMemo() + propertySetName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();

                OleDbCommand oleda_cmd = new OleDbCommand(strMpsr, connection_1, trans);

                OleDbDataReader oleda_rec = null;
                try
                {
                    oleda_rec = oleda_cmd.ExecuteReader();

                    if (oleda_rec.HasRows)
                    {

                        while (oleda_rec.Read())
                        {
                            propertyName = oleda_rec[0].ToString();
                            // The second column holds the link text. Splitting on '!' gives the
                            // file, the part used in the SQL text, and the column name in that
                            // order.
                            dataLink = oleda_rec[1].ToString().Split('!');

                            // Columns 0, 2 and 3 are copied as text. A null cell becomes an empty
                            // string, which compares as false in the flag tests.
                            string[] mapping = new string[3];
                            mapping[0] = oleda_rec[0].ToString();
                            mapping[1] = oleda_rec[2].ToString();
                            mapping[2] = oleda_rec[3].ToString();
                            propertyMappings.Add(mapping);

                            // A repeated property name makes Dictionary.Add throw. The catch below
                            // then shows a message box and returns the entries read so far.
                            if (dataLink.Length == 3)
                                table.Add(propertyName, dataLink);
                            else
                                _db.Editor.WriteMessage(Strings.csttKeyattb() + propertyName + Strings.csttattbpropName());
                        }
                    }
                    oleda_rec.Close(); oleda_rec.Dispose();

                }
                catch (Exception ex)
                {
                    // Set only here. No caller reads the value.
                    add = true;
                    System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttex_2() + DataSourceName + Strings.csttex_3());

                }
                finally
                {
                    oleda_rec?.Close();
                    // Rolled back because the query only reads.
                    trans.Rollback(); trans.Dispose();
                    oleda_cmd.Cancel();
                    oleda_cmd.Dispose();
                }

            }

            // Same work as the OLE DB branch, without provider tests: fixed setup texts and
            // csttSelOdbc() for the query.
            if (_connectionKind == ConnectionKind.Odbc)
            {

                if (firstRun)                                                                           // control Select on Once
                {
                    try
                    {
                        // Only the first call in this instance gets here, as in the OLE DB branch.
                        strMpsr = Strings.csttEditLongText();

                        OdbcCommand oleda_cmd1 = new OdbcCommand (strMpsr, connection_odbc_1);
                        oleda_cmd1.ExecuteNonQuery();

                    }
                    catch { }

                    try
                    {
                        strMpsr = Strings.csttEditLongText1();

                        OdbcCommand oleda_cmd1 = new OdbcCommand (strMpsr, connection_odbc_1);
                        oleda_cmd1.ExecuteNonQuery();

                    }
                    catch { }

                    firstRun = false;
                }

                // Begun after the setup commands, so those commands need no transaction.
                OdbcTransaction trans = connection_odbc_1.BeginTransaction(IsolationLevel.ReadCommitted);

                // The apostrophe doubling matches the OLE DB branch.
                strMpsr = Strings.csttSelOdbc() + propertySetName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();

                OdbcCommand oleda_cmd = new OdbcCommand(strMpsr, connection_odbc_1, trans);

                OdbcDataReader oleda_rec = null;
                try
                {
                    oleda_rec = oleda_cmd.ExecuteReader();

                    if (oleda_rec.HasRows)
                    {

                        while (oleda_rec.Read())
                        {
                            propertyName = oleda_rec[0].ToString();
                            dataLink = oleda_rec[1].ToString().Split('!');

                            string[] mapping = new string[3];
                            mapping[0] = oleda_rec[0].ToString();
                            mapping[1] = oleda_rec[2].ToString();
                            mapping[2] = oleda_rec[3].ToString();
                            propertyMappings.Add(mapping);

                            if (dataLink.Length == 3)
                                table.Add(propertyName, dataLink);
                            else
                                _db.Editor.WriteMessage(Strings.csttKeyattb() + propertyName + Strings.csttattbpropName());
                        }
                    }
                    oleda_rec.Close(); oleda_rec.Dispose();

                }
                catch (Exception ex)
                {
                    add = true;
                    System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttex_2() + DataSourceName + Strings.csttex_3());

                }
                finally
                {
                    oleda_rec?.Close();
                    trans.Rollback(); trans.Dispose();
                    oleda_cmd.Cancel();
                    oleda_cmd.Dispose();
                }
            }
            // When _connectionKind is None, neither branch runs and an empty table comes back.
            // Callers then skip the set.
            return table;
        }

        /// <summary>
        /// Looks up the value for one handle in the linked file. The first row's first column is
        /// the value, and any extra rows are only counted and reported. Returns false only when the
        /// linked file is missing, which stops the caller's loops. On a query error it sets add to
        /// false and leaves strvalue null.
        /// </summary>
        private bool ReadValue(string handle, string[] values, out string strvalue, out bool add)           // read the value from the dataset
        {
            strvalue = null; bool cont = true; add = true;
            // With data folder D and link file F, the path is D + csttPathSep() + F +
            // csttExtMDB().
            string filename1 = _datalocation + Strings.csttPathSep();
            filename1 = filename1 + values[0] + Strings.csttExtMDB();
            
            // Checked on every call, so a file removed during the pass is caught on the next
            // property.
            if (System.IO.File.Exists(filename1))
            {

                if (_connectionKind == ConnectionKind.OleDb)
                {
                    // Setting ConnectionString requires a closed connection. The finally block
                    // below closes connection_2 on every path, so the next call can set it again.
                    connection_2.ConnectionString = Strings.OLEDBPvdr() + filename1;
                    connection_2.Open();
                    OleDbTransaction trans = connection_2.BeginTransaction(IsolationLevel.ReadCommitted);

                    string SqlCmd = null;
                    // The handle text goes into the SQL as it is, and only the drawing name has
                    // its apostrophes doubled.
                    if (connection_2.Provider.Contains(Strings.csttJet4()))
                        SqlCmd = Strings.csttSelectPropVal() + values[2] + Strings.csttFrmAtt() + values[1] + Strings.csttWhrHndNotLike() + handle + Strings.csttAndDwg() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                    else if (connection_2.Provider == Strings.csttAccess() || connection_2.Provider == Strings.csttAccess125())
                        SqlCmd = Strings.csttSelectPropValAcs() + values[2] + Strings.csttFrmAtt() + values[1] + Strings.csttWhrHndNotLike() + handle + Strings.csttAndDwg() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();

                    OleDbCommand cmd = new OleDbCommand(SqlCmd, connection_2, trans);

                    try
                    {
                        OleDbDataReader rec = cmd.ExecuteReader();

                        if (rec.HasRows)
                        {
                            // Only the first row supplies the value. A null cell gives an empty
                            // string, not null.
                            rec.Read();
                            strvalue = rec[0].ToString();

                            // Counts every matching row. With three matches the message reports 3
                            // and the first row's value is still used.
                            int cont1 = 1;
                            while (rec.Read())
                            { cont1 = cont1 + 1; }

                            if (cont1 > 1)
                                _db.Editor.WriteMessage(Strings.csttRDrec() + cont1.ToString() + Strings.csttNamEnter());
                        }
                        rec.Close();
                        rec.Dispose();

                    }
                    catch (Exception ex)
                    {
                        // A failed query makes the caller drop nothing but leaves the property
                        // unchanged. The dialog appears only once per instance.
                        add = false;
                        if (firstError)
                        {
                            firstError = false;
                            System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFrmDD() + values[1] + Strings.csttInTbl() + values[0] + Strings.csttIntoFrm() + values[2] + Strings.csttNoUpdate()
                                , appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _db.Editor.WriteMessage(Strings.csttErr_2() + values[2] + Strings.csttUpdateFL() + ex.Message + Strings.csttNamEnter());
                        }

                    }
                    finally
                    {
                        cmd.Cancel();
                        cmd.Dispose();

                        trans.Rollback();
                        trans.Dispose();

                        // Closing here lets WriteValue, checkingforkeyword and GetColumnType reuse
                        // connection_2 with another file.
                        connection_2.Close();
                    }
                }


                if (_connectionKind == ConnectionKind.Odbc)
                {
                    connection_odbc_2 = AcaDbCommands.GetOdbcConnection(filename1);

                    OdbcTransaction trans = connection_odbc_2.BeginTransaction(IsolationLevel.ReadCommitted);
                    String drawingName = _db.Name;
                    // In this ODBC branch, path separators in the drawing name are replaced with
                    // csttNamNxt2(). WriteValue, IsDocumentRegistered and RegisterDocument use
                    // csttNamNxt() for the same step.
                    drawingName = drawingName.Replace(Strings.csttPathSep(), Strings.csttNamNxt2());
                    OdbcCommand cmd = new OdbcCommand(Strings.csttSelectPropValOdbc() + values[2] + Strings.csttFrmAttOdbc() + values[1] + Strings.csttWhrHndOdbc() + handle + Strings.csttAndDwg() + drawingName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost()
                        , connection_odbc_2, trans);

                    try
                    {
                        OdbcDataReader rec = cmd.ExecuteReader();
                        if (rec.HasRows)
                        {
                            rec.Read();
                            strvalue = rec[0].ToString();

                            int cont1 = 1;
                            while (rec.Read())
                            { cont1 = cont1 + 1; }
                            if (cont1 > 1)
                                _db.Editor.WriteMessage(Strings.csttRDrec() + cont1.ToString() + Strings.csttNamEnter());
                        }
                        rec.Close();
                        rec.Dispose();
                    }
                    catch (Exception ex)
                    {
                        add = false;
                        if (firstError)
                        {
                            firstError = false;
                            System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFrmDD() + values[1] + Strings.csttInTbl() + values[0] + Strings.csttIntoFrm() + values[2] + Strings.csttNoUpdate()
                                , appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _db.Editor.WriteMessage(Strings.csttErr_2() + values[2] + Strings.csttUpdateFL() + ex.Message + Strings.csttNamEnter());
                        }

                    }
                    finally
                    {
                        cmd.Cancel();
                        cmd.Dispose();

                        trans.Rollback();
                        trans.Dispose();

                        connection_odbc_2.Close();
                    }

                }

            }
            else
            {
                // A missing file stops the caller. Only the first missing file per instance opens
                // a dialog.
                cont = false;
                if (firstMissingFile)
                {
                    System.Windows.Forms.MessageBox.Show(Strings.csttFindValFrmDD2() + values[1] + Strings.csttInTbl2() + values[0] + Strings.csttdonotexist1() + _datalocation,
                        appName);
                    firstMissingFile = false;
                }
            }

            // true whenever the file exists, even if the query failed or found no row.
            return cont;
        }

        /// <summary>
        /// Updates the value row for this handle and drawing, and inserts one when no row was
        /// updated. The return is false only when the linked file is missing. The out value is
        /// false when the SQL throws. An empty first link part does nothing and returns true.
        /// </summary>
        private bool WriteValue(string handle, string PropSetName, string[] values, string value, out bool found)
        {
            bool add = true; found = true;
            string filename1 = _datalocation + Strings.csttPathSep();
            filename1 = filename1 + values[0] + Strings.csttExtMDB();

            // An empty or null file part leaves both flags true, so callers treat the property as
            // written.
            if (defined(values[0]))
            {
                if (System.IO.File.Exists(filename1))
                {
                    // Must run before connection_2 is opened below. checkingforkeyword sets the
                    // connection string itself and closes the connection when done.
                    bool key = checkingforkeyword(values);
                    if (_connectionKind == ConnectionKind.OleDb)
                    {
                        // Safe to set only because every earlier use of connection_2 closes it in
                        // a finally block.
                        connection_2.ConnectionString = Strings.OLEDBPvdr() + filename1;
                        connection_2.Open();
                        string SqlCmd = null;
                        if (connection_2.Provider.Contains(Strings.csttJet4()))
                            SqlCmd = Strings.csttupdate() + values[1] + Strings.csttUpdSet() + values[2] + Strings.csttwhere();
                        else if (connection_2.Provider == Strings.csttAccess() || connection_2.Provider == Strings.csttAccess125())
                            SqlCmd = Strings.csttupdateMemo() + values[1] + Strings.csttUpdSet() + values[2] + Strings.csttwhere();
                        OleDbCommand cmrr = new OleDbCommand(SqlCmd, connection_2);
                        // When the keyword check is true, every csttRule1() in the value is
                        // replaced by csttStrPoint() before it is bound.
                        if (key) value = value.Replace(Strings.csttRule1(), Strings.csttStrPoint());
                        // OLE DB and ODBC bind these by position, not by name. The value, handle
                        // and drawing name must stay in the placeholder order of both the update
                        // and insert texts.
                        cmrr.Parameters.AddWithValue(Strings.csttWhrParVal(), value);
                        cmrr.Parameters.AddWithValue(Strings.csttWherPropSetNam(), handle);
                        cmrr.Parameters.AddWithValue(Strings.csttWhereDwgNam(), _db.Name);

                        try
                        {
                            int rec1 = cmrr.ExecuteNonQuery();

                            // No row updated means this handle and drawing have no row yet, so the
                            // insert path runs.
                            if (rec1 <= 0)
                            {
                                if (connection_2.Provider.Contains(Strings.csttJet4()))
                                    SqlCmd = Strings.csttinsert() + values[1] + Strings.csttvlE() + values[2] + Strings.csttvlVal();
                                else if(connection_2.Provider == Strings.csttAccess() || connection_2.Provider == Strings.csttAccess125())
                                    SqlCmd = Strings.csttinsertMemo() + values[1] + Strings.csttvlE() + values[2] + Strings.csttvlVal();
                                // Reuses the command and its three bound parameters, so the insert
                                // text must use the same three placeholders in the same order.
                                cmrr.CommandText = SqlCmd;
                                cmrr.ExecuteNonQuery();
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failed update or insert is shown in a dialog only for the first
                            // error per instance.
                            found = false;
                            if (firstError)
                            {
                                firstError = false;
                                System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFrmDD() + values[1] + Strings.csttInTbl() + values[0] + Strings.csttIntoFrm() + values[2] + Strings.csttFldVal() + value + Strings.csttInField(), appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                _db.Editor.WriteMessage(Strings.csttErr_4() + values[2] + Strings.csttUpdateFL() + ex.Message + Strings.csttNamEnter());
                            }
                            
                        }
                        finally
                        {
                            cmrr.Cancel();
                            cmrr.Dispose();
                            // Closed on every path, so the next method can set a new connection
                            // string.
                            connection_2.Close();
                        }

                    }

                    if (_connectionKind == ConnectionKind.Odbc)
                    {
                        // A fresh connection for each write. The previous one was closed at the
                        // end of its own call.
                        connection_odbc_2 = AcaDbCommands.GetOdbcConnection(filename1);

                        
                        string SqlCmd = Strings.csttupdateOdbc() + values[1] + Strings.csttUpdSetOdbc() + values[2] + Strings.csttwhereOdbc();
                        OdbcCommand cmrr = new OdbcCommand(SqlCmd, connection_odbc_2);

                        if (key) value = value.Replace(Strings.csttRule1(), Strings.csttStrPoint());
                        cmrr.Parameters.AddWithValue(Strings.csttWhrParVal(), value);
                        cmrr.Parameters.AddWithValue(Strings.csttWherPropSetNam(), handle);
                        String drawingName = _db.Name;
                        // The ODBC branch matches on the drawing name with csttPathSep() replaced
                        // by csttNamNxt(), while the OLE DB branch uses _db.Name as it is.
                        drawingName = drawingName.Replace(Strings.csttPathSep(), Strings.csttNamNxt());
                        cmrr.Parameters.AddWithValue(Strings.csttWhereDwgNam(), drawingName);

                        try
                        {
                            // After a successful update, the whole table is read back and
                            // duplicate rows are removed. When nothing was updated, a row is
                            // inserted instead.
                            if (cmrr.ExecuteNonQuery() > 0)
                            {
                                // The table part of the link is placed into csttsatusselectAll()
                                // through string.Format.
                                OdbcCommand selectAll = new OdbcCommand(string.Format(Strings.csttsatusselectAll(), values[1]), connection_odbc_2);
                                OdbcDataAdapter da1 = new OdbcDataAdapter(selectAll);
                                System.Data.DataTable dt1 = new System.Data.DataTable();
                                da1.Fill(dt1);

                                HashSet<string> rowKeys = new HashSet<string>();
                                int keyCount = 0;

                                // keyCount is the set size after the previous row. If adding this
                                // row's text leaves the size unchanged, the row is a duplicate. It
                                // is then deleted by the value in its first column. For example,
                                // rows (1,a,b), (2,a,b) build the same key, so row 2 is removed.
                                // Each column enters the key with its length (-1 for null), so
                                // (3,ab,c) and (4,a,bc) stay apart.
                                for (int i = 0; i < dt1.Rows.Count; i++)
                                {
                                    // Rebuilt for each row from every column except the first.
                                    // That first column supplies the id that the delete below
                                    // appends.
                                    String rowKey = string.Empty;
                                    for(int column = 0; column < dt1.Columns.Count; column++)
                                    {
                                        // Column 0 is left out of the key, so two rows that differ
                                        // only there count as duplicates.
                                        if(column != 0)
                                        {
                                            object cell = dt1.Rows[i][column];
                                            rowKey += (cell is DBNull ? -1 : cell.ToString().Length) + ":" + cell;
                                        }
                                    }

                                    rowKeys.Add(rowKey);
                                   
                                    if (rowKeys.Count == keyCount)
                                    {
                                        // The id text is appended after the formatted delete text.
                                        // Rows already loaded into dt1 are unaffected, so the scan
                                        // goes on over the original rows.
                                        OdbcCommand deleteDuplicate = new OdbcCommand(string.Format(Strings.csttsatusdelete(), values[1]) + dt1.Rows[i][0].ToString(), connection_odbc_2);
                                        deleteDuplicate.ExecuteNonQuery();
                                        deleteDuplicate.Cancel();
                                        deleteDuplicate.Dispose();
                                    }
                                    else
                                    {
                                        keyCount = rowKeys.Count;
                                    }
                                }

                                selectAll.Cancel();
                                selectAll.Dispose();
                            }
                            else
                            {
                                // Reuses the parameters bound above for the insert, as in the OLE
                                // DB branch.
                                SqlCmd = Strings.csttinsertOdbc() + values[1] + Strings.csttvlEOdbc() + values[2] + Strings.csttvlValOdbc();
                                cmrr.CommandText = SqlCmd;
                                cmrr.ExecuteNonQuery();
                            }

                        }
                        catch (Exception ex)
                        {
                            found = false;
                            if (firstError)
                            {
                                firstError = false;
                                System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFrmDD() + values[1] + Strings.csttInTbl() + values[0] + Strings.csttIntoFrm() + values[2] + Strings.csttFldVal() + value + Strings.csttInField(), appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                _db.Editor.WriteMessage(Strings.csttErr_4() + values[2] + Strings.csttUpdateFL() + ex.Message + Strings.csttNamEnter());
                            }

                        }
                        finally
                        {
                            cmrr.Cancel();
                            cmrr.Dispose();
                            connection_odbc_2.Close();
                        }
                    }
                }

                else
                {
                    // The return goes false, and the caller stops the current object's properties.
                    add = false;
                    if (firstMissingFile)
                    {
                        System.Windows.Forms.MessageBox.Show(Strings.csttFindVal() + values[1] + Strings.csttInTbl2() + values[0] + Strings.csttdonotexist1() + _datalocation,
                            appName);
                        firstMissingFile = false;
                    }
                }
            }

            // true whenever the file exists or the first link part is empty.
            return add;
        }

        /// <summary>
        /// Returns true for any non-empty text. "" and null give false, while " " gives true.
        /// </summary>
        private bool defined(string text)
        {
            bool result = false;

            if (string.IsNullOrEmpty(text))
            {
                result = false;

            }

            else
            {
                result = true;
            }
            
            return result;
        }

        /// <summary>
        /// Runs a query built from all three link parts on the linked file. Returns true only when
        /// the first column of the first row is an Int32 equal to 0. A missing file, no rows,
        /// another numeric type or any query error gives false.
        /// </summary>
        private bool checkingforkeyword(string[] values)
        {
            bool result = false;
            string filename1 = _datalocation + Strings.csttPathSep();
            filename1 = filename1 + values[0] + Strings.csttExtMDB();

            if (System.IO.File.Exists(filename1))
            {
                if (_connectionKind == ConnectionKind.OleDb)
                {
                    connection_2.ConnectionString = Strings.OLEDBPvdr() + filename1;
                    connection_2.Open();
                    OleDbTransaction trans = connection_2.BeginTransaction(IsolationLevel.ReadCommitted);

                    string SqlCmd = null;
                    // For a provider containing csttJet4(), no command text is set. The reader
                    // call then throws into the empty catch and the result stays false.
                    if (!connection_2.Provider.Contains(Strings.csttJet4()))
                        if(connection_2.Provider == Strings.csttAccess() || connection_2.Provider == Strings.csttAccess125())
                            SqlCmd = Strings.csttesrepl() + values[0].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttesrpl_Cl() + values[1].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttesrpl_Cl() + values[2].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();

                    OleDbCommand cmd = new OleDbCommand(SqlCmd, connection_2, trans);

                    try
                    {
                        OleDbDataReader rec = cmd.ExecuteReader();
                        if (rec.HasRows)
                        {
                            // The cast needs a boxed Int32. Any other type throws into the empty
                            // catch.
                            rec.Read(); if ((Int32)rec[0] == 0) { result = true; }
                        }
                        rec.Close();
                        rec.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        cmd.Cancel();
                        cmd.Dispose();

                        trans.Rollback();
                        trans.Dispose();

                        // Closed so that WriteValue can set its own connection string right after.
                        connection_2.Close();
                    }
                }


                if (_connectionKind == ConnectionKind.Odbc)
                {
                    connection_odbc_2 = AcaDbCommands.GetOdbcConnection(filename1);

                    OdbcTransaction trans = connection_odbc_2.BeginTransaction(IsolationLevel.ReadCommitted);

                    // All three link parts have their apostrophes doubled before they go into the
                    // query text.
                    OdbcCommand cmd = new OdbcCommand(Strings.csttespurs() + values[0].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttesrpl_Cl() + values[1].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttesrpl_Cl() + values[2].Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost()
                        , connection_odbc_2, trans);

                    try
                    {
                        OdbcDataReader rec = cmd.ExecuteReader();
                        if (rec.HasRows)
                        {
                            rec.Read(); if ((Int32)rec[0] == 0) { result = true; }
                        }
                        rec.Close();
                        rec.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        cmd.Cancel();
                        cmd.Dispose();

                        trans.Rollback();
                        trans.Dispose();

                        connection_odbc_2.Close();
                    }
                }                
            }
            
            // WriteValue uses this to decide whether to replace csttRule1() in the value.
            return result;
        }

        /// <summary>
        /// Loads the result of a select over the link's table part into a DataSet. It returns the
        /// .NET type name of the column whose name equals the third link part exactly, for example
        /// System.Double for a floating-point column. Returns null when the file or the column is
        /// missing. Errors are not caught here and reach the caller's catch.
        /// </summary>
        private string GetColumnType(string PropertyName, string[] values)                  // Get the data type of the value column
        {
            String fileName = _datalocation + Strings.csttPathSep();
            string result = null;
            fileName = fileName + values[0] + Strings.csttExtMDB();
            // A missing file returns null, and UseLocalDecimalSeparator then leaves the value
            // unchanged.
            if (System.IO.File.Exists(fileName))
            {
                System.Data.DataSet dataSet = new System.Data.DataSet();
                if (_connectionKind == ConnectionKind.OleDb)
                {
                    // Opens only when closed. An already open connection_2 is used with whatever
                    // file it points to.
                    if (connection_2.State == ConnectionState.Closed)
                    {
                        connection_2.ConnectionString = Strings.OLEDBPvdr() + fileName;
                        connection_2.Open();
                    }
                    string SqlCmd = null;
                    if (connection_2.Provider.Contains(Strings.csttJet4()))
                        SqlCmd = Strings.csttsatusselect() + values[1] + Strings.csttWhereMustI();
                    else if (connection_2.Provider == Strings.csttAccess() || connection_2.Provider == Strings.csttAccess125())
                        SqlCmd = Strings.csttsatusselect2() + values[1] + Strings.csttWhereMustI();
                    OleDbCommand cmd = new OleDbCommand(SqlCmd, connection_2);
                    try
                    {
                        // The reader call runs the query once, and Fill runs it again to load the
                        // rows.
                        cmd.ExecuteNonQuery();
                        OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                        adapter.Fill(dataSet, Strings.csttsatusreport());
                        // The comparison is case-sensitive, and when several columns match, the
                        // last one wins.
                        foreach (System.Data.DataColumn column in dataSet.Tables[Strings.csttsatusreport()].Columns)
                        {
                            if (column.ColumnName == values[2]) result = column.DataType.ToString();
                        }
                    }
                    finally
                    {
                        // Closes on success or failure, keeping connection_2 closed for the next
                        // setter of its connection string.
                        connection_2.Close();
                    }
                }


                else if (_connectionKind == ConnectionKind.Odbc)
                {
                    // A new connection is fetched only when the field is closed.
                    if (connection_odbc_2.State == ConnectionState.Closed)
                    {
                        connection_odbc_2 = AcaDbCommands.GetOdbcConnection(fileName);
                    }
                    OdbcCommand cmd = new OdbcCommand(Strings.csttsatusselectGm() + values[1] + Strings.csttsatusselectMm(),
                        connection_odbc_2);
                    try
                    {
                        cmd.ExecuteNonQuery();
                        OdbcDataAdapter adapter = new OdbcDataAdapter(cmd);
                        adapter.Fill(dataSet, Strings.csttsatusreport());
                        foreach (System.Data.DataColumn column in dataSet.Tables[Strings.csttsatusreport()].Columns)
                        {
                            if (column.ColumnName == values[2]) result = column.DataType.ToString();
                        }
                    }
                    finally
                    {
                        connection_odbc_2.Close();
                    }
                }

            }
            // null when nothing matched. Callers compare it with fixed type names, so null never
            // matches.
            return result;
        }

        /// <summary>
        /// Looks up the drawing name in the master file over the connection Synchronize opened.
        /// Returns true when any row comes back. Query errors show a message box and give false,
        /// and the transaction is always rolled back.
        /// </summary>
        private bool IsDocumentRegistered()
        {
            bool result = false;

            if (_connectionKind == ConnectionKind.OleDb)
            {
                OleDbTransaction trans = connection_1.BeginTransaction(IsolationLevel.ReadCommitted);

                String SqlCmd = null;
                // The OLE DB branch quotes _db.Name as it is, while the ODBC branch below replaces
                // csttPathSep() first. The two branches therefore match differently stored names.
                if(connection_1.Provider.Contains(Strings.csttJet4()))
                    SqlCmd = Strings.csttsatustable() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                    SqlCmd = Strings.csttsatusMemo() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                OleDbCommand cmd = new OleDbCommand(SqlCmd, connection_1, trans);

                try
                {
                    OleDbDataReader rec = cmd.ExecuteReader();

                    // Any row at all counts as registered, and the row's content is not read.
                    if (rec.HasRows)
                    {
                        result = true;
                    }
                    else
                    {
                        _db.Editor.WriteMessage(Strings.csttsatusHasRw());
                    }

                    rec.Close();
                    rec.Dispose();
                }

                catch (Exception ex)
                {
                    // Errors give false, so Synchronize stops with no further message of its own.
                    System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFromFile() + DataSourceName + Strings.csttColOf() + _db.Name, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The connection stays open because Synchronize still needs it and closes it
                    // later.
                    trans.Rollback(); trans.Dispose();
                    cmd.Cancel();
                    cmd.Dispose();
                }

            }


            if (_connectionKind == ConnectionKind.Odbc)
            {
                OdbcTransaction trans = connection_odbc_1.BeginTransaction(IsolationLevel.ReadCommitted);
                string drawingName = _db.Name;
                // Same replacement with csttNamNxt() as in WriteValue's ODBC branch.
                drawingName = drawingName.Replace(Strings.csttPathSep(), Strings.csttNamNxt());
                OdbcCommand cmd = new OdbcCommand(Strings.csttsatustable() + drawingName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost(), connection_odbc_1, trans);

                try
                {
                    OdbcDataReader rec = cmd.ExecuteReader();

                    if (rec.HasRows)
                    {
                        result = true;
                    }
                    else
                    {
                        _db.Editor.WriteMessage(Strings.csttsatusHasRw());
                    }

                    rec.Close();
                    rec.Dispose();
                }

                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFromFile() + DataSourceName + Strings.csttColOf() + _db.Name, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    trans.Rollback(); trans.Dispose();
                    cmd.Cancel();
                    cmd.Dispose();
                }
            }
                

            return result;
        }

        /// <summary>
        /// Opens the master file, OLE DB first and ODBC second, and checks whether the drawing name
        /// is already present. If not, it inserts it with a bound parameter and commits. Returns
        /// true only after an insert. The connection is closed before returning.
        /// </summary>
        public bool RegisterDocument()                                                      // Register the current drawing in the selected dataset
        {
            bool result = false;
            string dataSourceFile = GetDataFolder() + Strings.csttPathSep() + DataSourceName + Strings.csttExtMDB();
            _db.Editor.WriteMessage(Strings.csttData() + _datalocation + Strings.csttNamEnter());
            if (System.IO.File.Exists(dataSourceFile))
            {
                // Reset so that a failed OLE DB attempt does not keep a provider kind from an
                // earlier call.
                _connectionKind = ConnectionKind.None;
                try
                {
                    connection_1.ConnectionString = Strings.OLEDBPvdr() + dataSourceFile;
                    connection_1.Open();
                    _connectionKind = ConnectionKind.OleDb;
                }
                catch (Exception)
                {
                    // If GetOdbcConnection throws, the kind stays None. Neither branch below then
                    // runs, and the method returns false.
                    try
                    {
                        connection_odbc_1 = AcaDbCommands.GetOdbcConnection(dataSourceFile);
                        _connectionKind = ConnectionKind.Odbc;
                    }
                    catch (Exception)
                    {
                    }
                    // Catches a null result from GetOdbcConnection, which would otherwise leave
                    // the kind Odbc with no connection.
                    if (connection_odbc_1 == null)
                    {
                        System.Windows.Forms.MessageBox.Show(Strings.csttOdbcFailed(), appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                _db.Editor.WriteMessage(Strings.csttselectddsa() + DataSourceName + Strings.csttSrcDataset());

                // Uses the same lookup text as IsDocumentRegistered, so both agree on what counts
                // as registered.
                if (_connectionKind == ConnectionKind.OleDb)
                {
                    _db.Editor.WriteMessage(Strings.csttvaldd() + connection_1.DataSource + Strings.csttNamDB() + connection_1.Database + Strings.csttNamEnter());
                    OleDbTransaction trans = connection_1.BeginTransaction(IsolationLevel.ReadCommitted);

                    string SqlCmd = null;
                    if (connection_1.Provider.Contains(Strings.csttJet4()))
                        SqlCmd = Strings.csttsatustable() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                    else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                        SqlCmd = Strings.csttsatusMemo() + _db.Name.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();

                    OleDbCommand cmd = new OleDbCommand(SqlCmd, connection_1, trans);

                    try
                    {
                        OleDbDataReader rec = cmd.ExecuteReader();

                        // An existing entry is left alone. The read transaction is rolled back and
                        // false is returned.
                        if (rec.HasRows)                                                    // drawing already registered
                        {
                            rec.Close();
                            rec.Dispose();
                            result = false;
                            trans.Rollback();
                            _db.Editor.WriteMessage(Strings.csttDwgRegistered());
                        }
                        else
                        {
                            rec.Close();
                            rec.Dispose();
                            if (connection_1.Provider.Contains(Strings.csttJet4()))
                                SqlCmd = Strings.csttInsertDwg();
                            else if (connection_1.Provider == Strings.csttAccess() || connection_1.Provider == Strings.csttAccess125())
                                SqlCmd = Strings.csttInsertDwgMemo();
                            // The same command and transaction are reused for the insert. The
                            // reader is closed first because a command cannot run again while its
                            // reader is open.
                            cmd.CommandText = SqlCmd;
                            cmd.Parameters.AddWithValue(Strings.csttDwgParam(), _db.Name);
                            cmd.ExecuteNonQuery();
                            // The insert becomes permanent only here. An exception before it
                            // leaves the transaction to be disposed without a commit.
                            trans.Commit();
                            result = true;
                            _db.Editor.WriteMessage(Strings.csttDwgAdded());
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFromFile() + DataSourceName + Strings.csttColOf() + _db.Name, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        trans.Dispose();
                        cmd.Cancel();
                        cmd.Dispose();
                        // Unlike Synchronize, this method closes connection_1 itself in every
                        // case.
                        connection_1.Close();
                    }
                }

                if (_connectionKind == ConnectionKind.Odbc)
                {
                    _db.Editor.WriteMessage(Strings.csttvaldd() + connection_odbc_1.DataSource + Strings.csttNamDB() + connection_odbc_1.Database + Strings.csttNamEnter());
                    OdbcTransaction trans = connection_odbc_1.BeginTransaction(IsolationLevel.ReadCommitted);
                    string drawingName = _db.Name;
                    // The lookup matches the separator-replaced name, while the insert below binds
                    // _db.Name as it is.
                    drawingName = drawingName.Replace(Strings.csttPathSep(), Strings.csttNamNxt());
                    string SqlCmd = Strings.csttsatustable() + drawingName.Replace(Strings.csttApost(), Strings.csttApostDouble()) + Strings.csttApost();
                    OdbcCommand cmd = new OdbcCommand(SqlCmd, connection_odbc_1, trans);

                    try
                    {
                        OdbcDataReader rec = cmd.ExecuteReader();

                        if (rec.HasRows)                                                    // drawing already registered
                        {
                            rec.Close();
                            rec.Dispose();
                            result = false;
                            trans.Rollback();
                            _db.Editor.WriteMessage(Strings.csttDwgRegistered());
                        }
                        else
                        {
                            rec.Close();
                            rec.Dispose();
                            SqlCmd = Strings.csttInsertDwg();
                            cmd.CommandText = SqlCmd;
                            // The parameter value is the unchanged document name.
                            cmd.Parameters.AddWithValue(Strings.csttDwgParam(), _db.Name);
                            cmd.ExecuteNonQuery();
                            trans.Commit();
                            result = true;
                            _db.Editor.WriteMessage(Strings.csttDwgAdded());
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(Strings.csttex_1() + ex.Message + Strings.csttFromFile() + DataSourceName + Strings.csttColOf() + _db.Name, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        trans.Dispose();
                        cmd.Cancel();
                        cmd.Dispose();
                        connection_odbc_1.Close();
                    }
                }
            }
            else
            {
                _db.Editor.WriteMessage(Strings.csttselectname() + DataSourceName + Strings.csttMsgExist() + appName + Strings.csttMsgExist1());
            }

            return result;
        }

        /// <summary>
        /// Rounds a fraction to the nearest of 0, 0.25, 0.5 and 0.75, then maps that quarter to one
        /// of four format strings. It returns null when the quarter's text matches none of
        /// csttQuarter0() to csttQuarter3().
        /// </summary>
        public static string FormatFraction(double fraction)
        {
            string str = null;
            List<double> list = new List<double>();
            // Each list entry is the distance from the fraction to one quarter. For 0.3 the
            // distances are 0.3, 0.05, 0.2 and 0.45.
            double item = Math.Abs(fraction - 0d);
            list.Add(item);
            double item2 = Math.Abs(fraction - 0.25);
            list.Add(item2);
            double item3 = Math.Abs(fraction - 0.5);
            list.Add(item3);
            double item4 = Math.Abs(fraction - 0.75);
            list.Add(item4);
            // The dictionary is keyed by distance, so equal distances share one key and the later
            // quarter wins. For 0.125, both 0 and 0.25 are 0.125 away, and the key ends up holding
            // 0.25.
            Dictionary<double, double> dictionary = new Dictionary<double, double>();
            dictionary[list[0]] = 0d;
            dictionary[list[1]] = 0.25;
            dictionary[list[2]] = 0.5;
            dictionary[list[3]] = 0.75;
            // The loop leaves num as the smallest distance. The first key seeds it, and each later
            // key replaces it when it is not larger.
            double num = 0d;
            int key = 0;
            foreach (KeyValuePair<double, double> item5 in dictionary)
            {
                // num starts at 0, so the first key, which is never negative, always replaces it.
                if (key == 0)
                {
                    double key2 = item5.Key;
                    if (num < key2)
                    {
                        num = key2;
                    }
                    key++;
                    continue;
                }
                // With the 0.3 example, num goes 0.3, then 0.05, stays 0.05 against 0.2 and 0.45,
                // and ends as 0.05.
                double key3 = item5.Key;
                if (num >= key3)
                {
                    num = key3;
                }
                key++;
            }
            // Finds the entry whose key equals the minimum distance. For 0.3 that is 0.05, giving
            // the quarter 0.25.
            IEnumerable<KeyValuePair<double, double>> enumerable = dictionary.Where((KeyValuePair<double, double> pair) => pair.Key == num);
            double value = 0d;
            foreach (KeyValuePair<double, double> entry in enumerable)
            {
                value = entry.Value;
                break;
            }
            // The quarter is turned into text with the current culture before it is compared with
            // the four fixed texts.
            string strValue = value.ToString();
            if (strValue == Strings.csttQuarter0())
                str = Strings.AutoCAD_Decimal_0_0_00_DD_();
            else if (strValue == Strings.csttQuarter1())
                str = Strings.AutoCAD_Decimal_0_0_00_0_25_();
            else if (strValue == Strings.csttQuarter2())
                str = Strings.AutoCAD_Decimal_0_0_00_DD_1_2_();
            else if (strValue == Strings.csttQuarter3())
                str = Strings.AutoCAD_Decimal_0_0_00_DD_3_4_();
            // Returns null when no text matched. Find_automatic_PropertyData then appends nothing
            // after csttCellSp().
            return str;
        }
    }
}
