using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Win32;
using NationalInstruments.TestStand.Interop.API;
using System.Data;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using System.IO;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    #region ErrorStringHelper
    /// <summary>
    ///	This class contains methods to retrieve
    ///	error strings from the TestStand RStringName Repository
    /// </summary>
    internal static class ErrorStringHelper
    {
        /// <summary>
        ///	This method retrieves an error description from the
        ///	RStringRepository.
        /// </summary>
        /// <param name="engine">A reference to TestStand engine.</param>
        /// <param name="key">The key to retrieve the error description.</param>
        /// <param name="args">The error arguments.</param>
        /// <returns>string</returns>
        public static string GetErrorDescription(Engine engine, string key, params object[] args)
        {
            return RStringFormat(engine, DBConstants.SECTION_NAME, key, args);
        }

        /// <summary>
        /// This method retrieves a string from the RStringRepository and performs formatting on it.
        /// </summary>
        /// <param name="engine">A reference to TestStand engine.</param>
        /// <param name="category">The RStringRepository category name.</param>
        /// <param name="symbol">The RStringRepository symbol name.</param>
        /// <param name="found">Whether the string was found.</param>
        /// <param name="args">An array of arguments to use in formatting the string</param>
        /// <returns>The formatted string, or symbol on failure.</returns>
        public static string RStringFormat(Engine engine, string category, string symbol, out bool found, params object[] args)
        {
            // If the resource is not found, the symbol is returned unformatted.
            string rString = engine.GetResourceString(category, symbol, "", out var foundObject);
            found = (bool)foundObject;

            // if the string was retrieved, format it.
            if (found)
            {
                string formattedString = string.Empty;
                try
                {
                    formattedString = string.Format(rString, args);
                }
                catch
                {
                    formattedString = "Error formatting \"" + rString +
                                        "\" with args " + args?.ToString();
                }

                return formattedString;
            }
            else
            {
                return symbol;
            }
        }
        public static string RStringFormat(Engine engine, string category, string symbol, params object[] args)
        {
            return RStringFormat(engine, category, symbol, out _, args);
        }
    }
    #endregion

    #region DatabaseConnection
    internal class DatabaseConnection
    {
        private DatabaseConnectionProperties mConnectionProperties; // this object holds the information associated with a
                                                                    // connection such as the connection string.
        private DBMSTypes mDatabase; // this object holds the reference to the type of database.
        private string mServer; // this object holds the reference to the server name
        private System.Data.Common.DbConnection mDbConnection;//this object holds the reference to the database connection
        private Engine mEngine; // this object hold the reference to the TestStand engine.

        /// <summary>
        /// Get the connection properties of the database.
        /// </summary>
        public DatabaseConnectionProperties ConnectionProperties
        {
            get { return mConnectionProperties; }
        }
        /// <summary>
        /// Get the type of database.
        /// </summary>
        public DBMSTypes Database
        {
            get { return mDatabase; }
        }
        /// <summary>
        /// Get the db connection.
        /// </summary>
        public DbConnection dbConnection
        {
            get { return mDbConnection; }
        }
        /// <summary>
        /// Get the TestStand engine.
        /// </summary>
        public Engine Engine
        {
            get { return mEngine; }
        }
        /// <summary>
        /// This constructor instantiates a database connection object based on the information held
        /// by the given metadata manager.
        /// </summary>
        /// <param name="metaDataManager">The metadata manager to use.</param>
        /// <exception cref="ArgumentException">Thrown if connection to database could not be instantiated.</exception>
        internal DatabaseConnection(MetaDataManager metaDataManager)
        {
            mEngine = metaDataManager.Engine;
            mConnectionProperties = new DatabaseConnectionProperties(metaDataManager.ConnectionName,
                                                                     metaDataManager.DbConnection?.ConnectionString,
                                                                     metaDataManager.Provider);
            mDbConnection = metaDataManager.DbConnection;
            if (mDbConnection == null)
            {
                string exceptionMessage = ErrorStringHelper.GetErrorDescription(Engine, "CREATING_CON_RETURNED_NULL");
                throw new ArgumentException(exceptionMessage);
            }
            mDatabase = metaDataManager.DatabaseType;
        }

        /// <summary>
        /// Wraps any failure, including the null-connection case, in an ArgumentException with
        /// localized text. The metadata manager is not disposed, because its open connection is
        /// kept for the processor; DataManager.Dispose closes it.
        /// </summary>
        internal DatabaseConnection(string connectionString, string name, Engine engine)
        {
            mEngine = engine;
            try
            {
                MetaDataManager metaDataManager = new MetaDataManager(connectionString, name, engine);
                mConnectionProperties = new DatabaseConnectionProperties(name, connectionString,metaDataManager.Provider);
                mDbConnection = metaDataManager.DbConnection;
                if (mDbConnection == null)
                {
                    string exceptionMessage = ErrorStringHelper.GetErrorDescription(Engine, "CREATING_CON_RETURNED_NULL");
                    throw new ArgumentException(exceptionMessage);
                }
                mDatabase = metaDataManager.GetDatabaseProduct(out mServer);
            }
            catch (Exception e)
            {
                string exceptionMessage = ErrorStringHelper.GetErrorDescription(Engine, "ERROR_INIT_METADATA"),
                errorMessage = ErrorStringHelper.GetErrorDescription(Engine, "ERROR_MSG", e.Message);

                throw new ArgumentException(exceptionMessage + errorMessage);
            }
        }
    }
    /// <summary>
    /// This structure contains the properties of the database connection.
    /// </summary>
    internal struct DatabaseConnectionProperties
    {
        private string mConnectionString; // this object holds the reference to the connection string.
        private string mConnectionName; //this object holds the reference to the connection name.
        private string mProviderName; //this object holds the reference to the provider name.
        /// <summary>
        /// Get the provider name of the database.
        /// </summary>
        public string ProviderName
        {
            get { return mProviderName; }
        }
        internal DatabaseConnectionProperties(string name, string connectionString,string provider)
        {
            mConnectionName = name;
            mConnectionString = connectionString;
            mProviderName = provider;
        }
    }
    #endregion

    #region DatabaseExportProcessor
    internal class DatabaseExportProcessor : IDisposable
    {
        private PropertyLoaderContext mPropertyLoaderContext;  //This object holds the reference to the property loader context
        private DatabasePluginOptions mPluginOptions; // THis object holds the database export options
        private SequenceFileLoader mSequenceFileLoader; // This object holds the reference to the sequence file loader
        private PropertyLoaderFileDataCreator mPropertyLoaderFileDataCreator; // This object holds the reference to property loader file data creator
        private Dictionary<string, int> mGroupDictionary; // This object holds the reference to group dictionary
        private Dictionary<string, int> mPropertiesDictionary; // This object holds the reference to properties dictionary
        private DataTable mGroupsTable; // This object holds the reference to group table
        private DataTable mPropertiesTable; // This object holds the reference to properties table
        private string mSequenceFileName; // This object holds the reference to the sequence file name
        private string mCurrentGroupID; // This object holds the reference to the current group ID
        private DBDataProcessor mDBDataProcessor; // This object holds the reference to DBDataProcessor instance
        private DatabaseColName mDatabaseColName; // This object holds the reference to DatabaseColName instance
        private GroupColNum mGroupColNum;

        /// <summary>
        /// This constructor instantiates the instance of DatabaseExportProcessor with the given
        /// property loader context, sequence file loader and database plugin options
        /// </summary>
        /// <param name="propertyLoaderContext"></param>
        /// <param name="sequenceFileLoader"></param>
        /// <param name="databasePluginOptions"></param>
        internal DatabaseExportProcessor(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, DatabasePluginOptions databasePluginOptions)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mPluginOptions = databasePluginOptions;
            mSequenceFileLoader = sequenceFileLoader;
        }

        /// <summary>
        /// This API creates MetadataManager instance and obtains the
        /// database content and builds the output file content set
        /// </summary>
        /// <returns></returns>
        public void Export()
        {
            // Create property loader file data creator instance.
            mPropertyLoaderFileDataCreator = new PropertyLoaderFileDataCreator(mPropertyLoaderContext, mSequenceFileLoader, mPluginOptions.GetExportPluginOptions());

            using MetaDataManager metaDataManager = new MetaDataManager(mPropertyLoaderContext.SourceLocation, DBConstants.CONNECTION_NAME, mPropertyLoaderContext.Engine);
            DBDataProcessor dbDataProcessor = mDBDataProcessor = new DBDataProcessor(metaDataManager);

            try
            {
                bool isPropertiesTableNewlyCreated = false;

                // Checked before the tables are created, so that a failed save can be reported
                // with the foreign-key hint only when this run created the properties table.
                if (!metaDataManager.DoesTableExist(mPluginOptions.PropertiesTableName))
                {
                    isPropertiesTableNewlyCreated = true;
                }

                //Create table if they do not exist, this will not create table if they exist in database. Although if there are tables with same name but incompatible columns, an error would be thrown
                CreateTableIfItDoesNotExist(metaDataManager);

                //parse tables to make sure they are compatible with plugin API, this should not update table anyhow
                DatabaseTableValidation.ValidateTable(metaDataManager, mPluginOptions.GroupTableName, TableType.Group_Table, mPropertyLoaderContext);
                DatabaseTableValidation.ValidateTable(metaDataManager, mPluginOptions.PropertiesTableName, TableType.Property_Table, mPropertyLoaderContext);

                //create dictionary of groups in the database to avoid overlap
                CreateGroupDictionary();

                // The full properties table is loaded here. The merge dictionary and the in-memory
                // updates index its rows by position.
                mPropertiesTable = mDBDataProcessor.GetPropertyDataTable(mPluginOptions.PropertiesTableName, null);
                mDatabaseColName = new DatabaseColName();
                mDatabaseColName.CreateDatabaseColumnMapping(mPropertiesTable.Columns);

                if (!mPluginOptions.OverwriteExistingRecords)
                {
                    CreatePropertiesDictionary();
                }

                int groupCount = mSequenceFileLoader.PropertyLoaderGroups.Count;              
                string path = mSequenceFileLoader.SequenceFile.Path;

                if (!string.IsNullOrEmpty(path))
                {
                    // The file name without extension tags property rows. An unsaved file, which
                    // has no path, falls back to its display name.
                    mSequenceFileName = Path.GetFileNameWithoutExtension(path);
                }
                else
                {
                    mSequenceFileName = mSequenceFileLoader.SequenceFile.AsPropertyObjectFile().DisplayName;
                }

                for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    // Get PropertyLoaderGroup instance.
                    PropertyLoaderGroup group = mSequenceFileLoader.PropertyLoaderGroups[groupIndex];

                    // 1. Save group id value as an ivar for easy accessibility.
                   mCurrentGroupID = group.ID;

                    // 2. Update Group Table
                    UpdateGroupTable(group);

                    // 3. If the configuration asks for deleting existing records then delete all the records for the current group id in
                    // property table.
                    if (mPluginOptions.OverwriteExistingRecords)
                    {
                        if (mPluginOptions.AddSequenceFileInformation)
                        {
                            mDBDataProcessor.DeletePropertiesFromTable(mPluginOptions.PropertiesTableName, mCurrentGroupID, mDatabaseColName.GroupColName, mSequenceFileName, mDatabaseColName.SeqFileColName);
                        }
                        else
                        {
                            mDBDataProcessor.DeletePropertiesFromTable(mPluginOptions.PropertiesTableName, mCurrentGroupID, mDatabaseColName.GroupColName, null, mDatabaseColName.SeqFileColName);
                        }
                    }

                    //4. Get content for the current LinkedList<List<CellData>>> from PropertyLoaderFileDataCreator
                    LinkedList<List<CellData>> propertyLoaderGroupContent = mPropertyLoaderFileDataCreator.GetContentForPropertyLoaderGroup(group);

                    // 5. Process group content
                    ProcessGroupData(propertyLoaderGroupContent);
                }

                // The group table is saved before the properties table, since property rows
                // reference group IDs.
                try
                {
                    //update group table
                    mDBDataProcessor.UpdateData(mGroupsTable, mPluginOptions.GroupTableName, TableType.Group_Table);

                    //update properties table
                    mDBDataProcessor.UpdateData(mPropertiesTable, mPluginOptions.PropertiesTableName, TableType.Property_Table);
                }
                catch (Exception e)
                {
                    // For a properties table created in this run, the database error is wrapped
                    // with the foreign-key message. Otherwise it is rethrown unchanged.
                    if (isPropertiesTableNewlyCreated)
                    {
                        string exception = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "PROPERTIES_FOREIGN_KEY_CONSTRAINT", mPluginOptions.PropertiesTableName, mPluginOptions.GroupTableName);
                        exception = e.Message + Environment.NewLine + exception;
                        throw new InvalidDataException(exception);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // The processor is disposed even when validation or the save fails.
                if (dbDataProcessor != null)
                {
                    dbDataProcessor.Dispose();
                }
            }

        }

        /// <summary>
        /// This method tries to create tables in database
        /// if they do not exist already
        /// </summary>
        /// <param name="metaDataManager"></param>
        private void CreateTableIfItDoesNotExist(MetaDataManager metaDataManager)
        {
            // The group table is created first, because the properties table is created with a
            // reference to it.
            if (!metaDataManager.DoesTableExist(mPluginOptions.GroupTableName))
            {
                mDBDataProcessor.CreateTable(mPluginOptions.GroupTableName);
            }

            if (!metaDataManager.DoesTableExist(mPluginOptions.PropertiesTableName))
            {
                mDBDataProcessor.CreateTable(mPluginOptions.PropertiesTableName, mPluginOptions.GroupTableName);
            }
        }
        /// <summary>
        /// This method creates the column mapping for the passed in property loader group file content
        /// </summary>
        private void ProcessGroupData(LinkedList<List<CellData>> propertyLoaderGroupContent)
        {
            // Walks the group content as follows. Row 0 is skipped, row 1 is the header, and rows
            // 2 to Count-2 are properties. The final row is never processed. For example, 5 rows
            // give a header at index 1 and properties at 2 and 3. With fewer than 3 rows, no
            // property is processed.
            List<string> lineData = new List<string>();
            int indexCount = 0;
            IEnumerator<List<CellData>> enumerator = propertyLoaderGroupContent.GetEnumerator();
            while (enumerator.MoveNext())
            {
                
                if (indexCount == 0)
                {
                    // Skipping the blank line in from CSV
                    indexCount++;
                    continue;
                }
                else if (indexCount == 1)
                {
                    lineData = CreateListOfStringFromCellData(enumerator.Current);
                    CreateColumnMapping(lineData);
                    indexCount++;
                }
                else if (indexCount < propertyLoaderGroupContent.Count - 1)
                {
                    lineData = CreateListOfStringFromCellData(enumerator.Current);
                    ProcessProperties(lineData);
                    indexCount++;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// This method processes the header line in property loader group and sets up column
        /// mapping for different group attributes. E.g. category would be in column 1, ValueInVariant in 4
        /// anything added between category and ValueInVariant would not be taken into account
        /// </summary>
        /// <param name="lineData"></param>
        private void CreateColumnMapping(List<string> lineData)
        {
            // A fresh mapping is made for each group because each group has its own header line.
            // Columns that are absent stay at -1.
            mGroupColNum = new GroupColNum();
            string[] lineDataArray = lineData.ToArray();
            int lineDataLength = lineDataArray.Length;

            for (int columnIndex = 0; columnIndex < lineDataLength; columnIndex++)
            {
                string columnValue = lineDataArray[columnIndex];
                // Every header cell must be one of the five known tags. Empty, unknown or repeated
                // tags abort the export. Reported column numbers are 1-based.
                if (string.IsNullOrEmpty(columnValue))
                {
                    throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_GROUP_HEADER_COL", Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                }
                if (MiscUtil.StringEqualsIgnoreCase(columnValue, DatabasePluginConstants.CategoryColHeader))
                {
                    if (mGroupColNum.CategoryColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL", DatabasePluginConstants.CategoryColHeader, Convert.ToString(mGroupColNum.CategoryColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                    }
                    mGroupColNum.CategoryColNum = columnIndex;

                }
                else if (MiscUtil.StringEqualsIgnoreCase(columnValue, DatabasePluginConstants.PropertyLookupColHeader))
                {
                    if (mGroupColNum.PropertyLookupColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL", DatabasePluginConstants.PropertyLookupColHeader, Convert.ToString(mGroupColNum.PropertyLookupColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                    }
                    mGroupColNum.PropertyLookupColNum = columnIndex;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(columnValue, DatabasePluginConstants.AliasNameColHeader))
                {
                    if (mGroupColNum.AliasNameColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL", DatabasePluginConstants.AliasNameColHeader, Convert.ToString(mGroupColNum.AliasNameColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                    }
                    mGroupColNum.AliasNameColNum = columnIndex;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(columnValue, DatabasePluginConstants.ValueColHeader))
                {
                    if (mGroupColNum.ValueColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL", DatabasePluginConstants.ValueColHeader, Convert.ToString(mGroupColNum.ValueColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                    }
                    mGroupColNum.ValueColNum = columnIndex;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(columnValue, DatabasePluginConstants.SequenceColHeader))
                {
                    if (mGroupColNum.SequenceColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL", DatabasePluginConstants.SequenceColHeader, Convert.ToString(mGroupColNum.SequenceColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                    }
                    mGroupColNum.SequenceColNum = columnIndex;
                }
                else
                {
                    throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "INVALID_GROUP_HEADER_COL", columnValue, Convert.ToString(columnIndex + 1, CultureInfo.CurrentCulture)));
                }
            }
        }

        /// <summary>
        /// This method processes the property in property loader group and
        /// updates property table accordingly
        /// </summary>
        private void ProcessProperties(List<string> lineData)
        {
            // Rebuilds lineData in the properties table's column order: empty, group ID, sequence
            // file name, sequence, category, property lookup, then value. Index 0 stays empty
            // because a new properties row skips column 0 when it is written.
            string[] lineDataArray = lineData.ToArray();
            lineData.Clear();
            lineData.Add("");
            lineData.Add(mCurrentGroupID);
            if (mPluginOptions.AddSequenceFileInformation)
            {
                lineData.Add(mSequenceFileName);
            }
            else
            {
                lineData.Add("");
            }

            //no value is defined for sequence column, this value would be an empty string in database
            if (mGroupColNum.SequenceColNum == -1)
            {
                lineData.Add("");
            }
            else
            {
                lineData.Add(lineDataArray[mGroupColNum.SequenceColNum]);
            }

            //no value is defined for category column, this value would be an empty string in database
            if (mGroupColNum.CategoryColNum == -1)
            {
                lineData.Add("");
            }
            else
            {
                lineData.Add(lineDataArray[mGroupColNum.CategoryColNum]);
            }

            //if value is not defined then this column won't be passed down in the lineData list at all, so manually check the length
            //of lineDataArray to be sure, if the column is missing from the header or the line, pass down an empty string
            if (mGroupColNum.PropertyLookupColNum == -1 || mGroupColNum.PropertyLookupColNum > lineDataArray.Length - 1)
            {
                lineData.Add("");
            }
            else
            {
                lineData.Add(lineDataArray[mGroupColNum.PropertyLookupColNum]);
            }

            if (mGroupColNum.ValueColNum == -1 || mGroupColNum.ValueColNum > lineDataArray.Length - 1)
            {
                lineData.Add("");
            }
            else
            {
                lineData.Add(lineDataArray[mGroupColNum.ValueColNum]);
            }

            // With overwrite on, the group's rows were already deleted, so every row is added as
            // new (-1). With overwrite off, a row whose key matches an existing row updates that
            // row.
            int rowIndex = DatabasePluginConstants.ADD_NEW_ROW;
            if (!mPluginOptions.OverwriteExistingRecords)
            {
                string key = CreateKeyUsingDelimiter(lineData);
                if (mPropertiesDictionary.ContainsKey(key))
                {
                    mPropertiesDictionary.TryGetValue(key, out rowIndex);
                }
            }

            AddOrUpdateRowToTable(lineData, rowIndex);
        }

        /// <summary>
        /// This method creates a list of string from CellData objects.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private static List<string> CreateListOfStringFromCellData(List<CellData> line)
        {
            List<string> lineData = new List<string>();
            for (int cellIndex = 0, cellCount = line.Count; cellIndex < cellCount; cellIndex++)
            {
                lineData.Add(line[cellIndex].CellValue);
            }
            return lineData;
        }

        /// <summary>
        /// This methods creates group dictionary,
        /// 1. It loads the complete group table in datatable
        /// 2. It creates a list of group ids in the table, this would be later used to
        /// check if current loaded group already exists
        /// </summary>
        private void CreateGroupDictionary()
        {
            // Assumes column 0 holds the group ID. A duplicate ID in the table makes Add throw.
            mGroupsTable = mDBDataProcessor.GetGroupDataTable(mPluginOptions.GroupTableName);

            int groupTableRowsCount = mGroupsTable.Rows.Count;
            mGroupDictionary = new Dictionary<string, int>();

            for (int rowIndex = 0; rowIndex < groupTableRowsCount; rowIndex++)
            {
                string groupId = mGroupsTable.Rows[rowIndex][0].ToString();
                mGroupDictionary.Add(groupId, rowIndex);
            }
        }

        /// <summary>
        /// Maps the key of each existing properties row to its row index so that merge mode can
        /// find rows to update. The key is built from every column of the loaded row, in the
        /// table's column order. Two existing rows with the same key make Dictionary.Add throw.
        /// </summary>
        private void CreatePropertiesDictionary()
        {
            int rowCount = mPropertiesTable.Rows.Count;
            int columnCount = mPropertiesTable.Columns.Count;

            mPropertiesDictionary = new Dictionary<string, int>();
            List<string> lineData = new List<string>();

            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                lineData.Clear();
                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    lineData.Add(mPropertiesTable.Rows[rowIndex][columnIndex].ToString());
                }

                string key = CreateKeyUsingDelimiter(lineData);
                mPropertiesDictionary.Add(key, rowIndex);

            }
        }

        /// <summary>
        /// Builds the merge key for one property row from columns 1 to 4 and the alias name taken
        /// from column 5. Each part is written as text, then a marker, then its length, then the
        /// marker again. Because the length is included, two rows whose parts contain the marker
        /// cannot be confused. For example, group "G1" gives "G1$_TS_$2$_TS_$". The value itself is
        /// not part of the key, so a matching row is updated in place rather than added again.
        /// </summary>
        private string CreateKeyUsingDelimiter(List<string> lineData)
        {
            string[] lineDataArray = lineData.ToArray();
            string groupId = lineDataArray[DatabasePluginConstants.GROUP_ID] + DatabasePluginConstants.Delimiter + lineDataArray[DatabasePluginConstants.GROUP_ID].Length.ToString() + DatabasePluginConstants.Delimiter;
            string sequenceFileName = lineDataArray[DatabasePluginConstants.SEQUENCE_FILE_NAME] + DatabasePluginConstants.Delimiter + lineDataArray[DatabasePluginConstants.SEQUENCE_FILE_NAME].Length.ToString() + DatabasePluginConstants.Delimiter;
            string sequenceName = lineDataArray[DatabasePluginConstants.SEQUENCE_NAME] + DatabasePluginConstants.Delimiter + lineDataArray[DatabasePluginConstants.SEQUENCE_NAME].Length.ToString() + DatabasePluginConstants.Delimiter;
            string category = lineDataArray[DatabasePluginConstants.CATEGORY] + DatabasePluginConstants.Delimiter + lineDataArray[DatabasePluginConstants.CATEGORY].Length.ToString() + DatabasePluginConstants.Delimiter;

            string aliasName = "";
            string value = "";
            string valueType = "";
            string anyType = "";

            int valueTypeMask = 0;
            // Column 0 holds the value type mask. An empty cell, as in rows built by
            // ProcessProperties, is treated as mask 0.
            if (!string.IsNullOrEmpty(lineDataArray[0]))
            {
                valueTypeMask = Convert.ToInt32(lineDataArray[0], CultureInfo.InvariantCulture);
            }

            // Only the alias name is used here. The value, value type and any-type outputs are
            // ignored for the key.
            MiscUtil.GetPropertyInformation(mPropertyLoaderContext.Engine, valueTypeMask, lineDataArray[DatabasePluginConstants.PROPERTY_LOOKUP], out aliasName, out value, out valueType, out anyType);

            string aliasNamePropertyLoader = aliasName + DatabasePluginConstants.Delimiter + aliasName.Length.ToString() + DatabasePluginConstants.Delimiter;
            return groupId + sequenceFileName + sequenceName + category + aliasNamePropertyLoader;
        }


        /// <summary>
        /// This method is called to populate information about what group is currently
        /// getting looped in group table. If the group has no ID, mCurrentGroupID is
        /// set to the default group ID
        /// </summary>
        /// <param name="propertyLoaderGroup"></param>
        private void UpdateGroupTable(PropertyLoaderGroup propertyLoaderGroup)
        {
            List<string> lineData = new List<string>();
            int rowIndex = DatabasePluginConstants.ADD_NEW_ROW;

            // An empty group ID is replaced by a fixed default ID before the lookup. Later code
            // reads mCurrentGroupID, so property rows of the group are stored under that same
            // default ID.
            if (string.IsNullOrEmpty(propertyLoaderGroup.ID))
            {
                //this means value for column ID is an empty string in group loader group
                //make the local variable have default ID value because after this method
                //is called, mCurrentGroupID is used throught the code
                //to identify the group
                mCurrentGroupID = DatabasePluginConstants.DEFAULT_GROUP_ID;
            }

            // If the ID is already in the group table, its row is updated. Otherwise -1 requests a
            // new row.
            if (mGroupDictionary.ContainsKey(mCurrentGroupID))
            {
                mGroupDictionary.TryGetValue(mCurrentGroupID, out rowIndex);
            }
            else
            {
                rowIndex = DatabasePluginConstants.ADD_NEW_ROW;
            }

            lineData.Clear();
            if (string.IsNullOrEmpty(propertyLoaderGroup.ID))
            {
                lineData.Add(DatabasePluginConstants.DEFAULT_GROUP_ID);
                lineData.Add(DatabasePluginConstants.DEFAULT_GROUP_NAME);
                lineData.Add(DatabasePluginConstants.DEFAULT_GROUP_DESC);
            }
            else
            {
                lineData.Add(propertyLoaderGroup.ID);
                lineData.Add(propertyLoaderGroup.Name);
                lineData.Add(propertyLoaderGroup.Description);
            }

            AddOrUpdateRowToTable(lineData, rowIndex);
        }

        /// <summary>
        /// This method will check properties of lineData
        /// and then either update the row if the row already exists
        /// or create new row with passed in information and
        /// add it to the appropriate table
        /// </summary>
        ///<remarks>
        ///This method has two major assumptions:
        ///1. Even though we ask database to create tables with columns 
        ///   in a particular order, database would create tables in 
        ///   reverse order of column sequence we pass while creating table, this is done to tackle foreign key constriant that would
        ///   use group table information. Consider table BouncingBall with Columns
        ///    (<SeqFile>, <Category>, <PropertyLookup>, ValueType, <GroupId> and
        ///    GroupTable with columns (<GroupId>, <GroupName>, <GroupDescription>
        ///    since BouncingBall references GroupTable, BouncingBall has a foreign key with restraint
        ///    on GroupId column from GroupTable so if we created BouncingBall before GroupTable MS SQL would
        ///    complain GroupTable does not exists. To tackle this we ask it to create BouncingBall table first with columns in 
        ///    following order i.e GroupID at first col and then create GroupTable table with GroupName and GroupDescription. If we ask a table to be created as:
        ///    (<SeqFile>, <Category>, <PropertyLookup>, ValueType, <GroupId>, <GroupName>, <GroupDescription>GroupDescription
        ///    we get "Data enteried in this columns is not valid" error while updating DataTable to a database, somehow we
        ///    need to create the table in reverse order that has been done here.
        ///    
        ///2. Column in a datatable are always created in the sequence as they have been defined in database which obviously is reverse of
        ///   what we ask database to create table as, so value in lineData would be in reverse order as well, this guarantees that we do not
        ///   have to create column mapping like ProcessGroupData()         
        /// </remarks>
        private void AddOrUpdateRowToTable(List<string> lineData, int rowIndex)
        {
            string[] lineDataArray = lineData.ToArray();

            // The target table is picked by row width alone. A list as wide as the group table is
            // written there, and anything else goes to the properties table. This relies on
            // property rows never having the same column count as the group table.
            if (lineDataArray.Length == mGroupsTable.Columns.Count)
            {

                //updating an existing row
                if (rowIndex >= 0)
                {
                    // On update, column 0 is left unchanged: the group ID for groups, and for
                    // properties the column that lineData leaves empty.
                    for (int columnIndex = 1; columnIndex < lineDataArray.Length; columnIndex++)
                    {
                        mGroupsTable.Rows[rowIndex][columnIndex] = lineDataArray[columnIndex];
                    }
                }
                else
                {
                    //adding a new row
                    DataRow row = mGroupsTable.NewRow();
                    for (int columnIndex = 0; columnIndex < lineDataArray.Length; columnIndex++)
                    {
                        row[columnIndex] = lineDataArray[columnIndex];
                    }
                    mGroupsTable.Rows.Add(row);
                }
            }
            else
            {
                //updating an existing row
                if (rowIndex >= 0)
                {
                    for (int columnIndex = 1; columnIndex < lineDataArray.Length; columnIndex++)
                    {
                        mPropertiesTable.Rows[rowIndex][columnIndex] = lineDataArray[columnIndex];
                    }
                }
                else
                {
                    //adding a new row
                    DataRow row = mPropertiesTable.NewRow();
                    // New property rows skip column 0 and leave it at the column default, while
                    // new group rows write column 0, the ID.
                    for (int columnIndex = 1; columnIndex < lineDataArray.Length; columnIndex++)
                    {
                        row[columnIndex] = lineDataArray[columnIndex];
                    }
                    mPropertiesTable.Rows.Add(row);
                }
            }
        }
        #region IDisposable Members

        /// <summary>
        /// Release the data tables held by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the data tables are released here. The processor is disposed inside Export.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(mPropertiesTable != null)
                {
                    mPropertiesTable.Dispose();
                    mPropertiesTable = null;
                }

                if (mGroupsTable != null)
                {
                    mGroupsTable.Dispose();
                    mGroupsTable = null;
                }
            }
        }
        #endregion

    }
    #endregion
}
