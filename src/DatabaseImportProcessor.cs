using System;
using System.Globalization;
using System.IO;
using System.Data;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// This class is the driver code for import of property loader data from the database
    /// </summary>
    public class DatabaseImportProcessor : IDisposable
    {
        /// <summary>
        /// Platform-independent information about the properties to edit
        /// </summary>
        PropertyLoaderContext mPropertyLoaderContext;

        /// <summary>
        /// plugin specific options.
        /// </summary>
        DatabasePluginOptions mPluginOptions;

        /// <summary>
        /// sequence file loader providing catch functionality.
        /// </summary>
        SequenceFileLoader mSequenceFileLoader;

        /// <summary>
        /// Store the contents of a source file that contains information about properties to edit
        /// </summary>
        SourceContents mSourceContents;

        /// <summary>
        /// <para> A dictionary containing the Group information read from a Database. The</para>
        /// <para> Key is a string containing a GroupID from the Database field.</para>
        /// <para> The Value is a List of strings containing the Group information read from a Database</para>
        /// <para> of the same GroupID. The List contains the Group name, the Group Description</para>
        /// <para> string and Optional:LookupTableSequences for this group. In that order.</para>
        /// </summary>
        private Dictionary<string, List<string>> mGroupDictionary;

        /// <summary>
        /// Converts strings from a source file into structured PropertyLoader data.
        /// </summary>
        PropertyLoaderFileDataInterpreter mDataInterpreter;

        /// <summary>
        /// DataTable to store the Group Data returned from adapter
        /// </summary>
        DataTable mGroupsTable;

        /// <summary>
        /// DataTable to store the Properties Data returned from adapter
        /// </summary>
        DataTable mPropertiesTable;
        /// <summary>
        /// Class to store column names from Groups Table
        /// </summary>
        GroupColNum mGroupColNum;

        /// <summary>
        /// Store the Column names from the database as requested by user using plugin
        /// </summary>
        DatabaseColName mDatabaseColName;

        readonly bool mReadOnlyComments;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="propertyLoaderContext"></param>
        /// <param name="sequenceFileLoader"></param>
        /// <param name="sourceContents"></param>
        /// <param name="databasePluginOptions"></param>
        /// <param name="readOnlyComments"></param>
        internal DatabaseImportProcessor(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, SourceContents sourceContents, DatabasePluginOptions databasePluginOptions, bool readOnlyComments)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mPluginOptions = databasePluginOptions;
            mSequenceFileLoader = sequenceFileLoader;
            mSourceContents = sourceContents;
            mReadOnlyComments = readOnlyComments;
        }

        /// <summary>
        /// Performs the import operation
        /// </summary>
        public void Import()
        {
            // ValidateConfigurationSettings must run first, because it fills mPropertiesTable,
            // mGroupsTable and mGroupDictionary, which ProcessDBData reads.
            try
            {
                ValidateConfigurationSettings();
                ProcessDBData();
            }
            catch (System.Data.SqlClient.SqlException)
            {
                throw;
            }
            catch (Exception ex)
            {
                String error1 = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "CONNECTION_STRING",
                    new Object[] { mPluginOptions.ConnectionString });
                String error2 = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine,
                    "ERROR_DESCRIPTION", new Object[] { ex.Message });
                String msg = error1 + Environment.NewLine + error2;
                throw new InvalidDataException(msg);
            }
        }

        /// <summary>
        /// Reads and process data from Database Properties Table
        /// </summary>
        private void ProcessDBData()
        {
            // Creates a PropertyLoaderFileDataInterpreter for database plugin, and configures the appropriate operations.
            mDataInterpreter = new PropertyLoaderFileDataInterpreter(mPropertyLoaderContext, mSequenceFileLoader,
                mSourceContents, DatabasePluginOptions.GetImportPluginOptions(), mReadOnlyComments, false, false,
                PropertyLoaderSource.Database);
            

            // These start empty so that the first matching row with a non-empty group ID always
            // counts as a group change.
            string groupID = "";
            string groupIDKeepRecord = "";

            // The alias is the file name without folder or extension. For example, a target path
            // ending in Tests\Power.seq gives "Power", which is compared with column 2 of each
            // row.
            string sequenceFileAlias = System.IO.Path.GetFileNameWithoutExtension(mPropertyLoaderContext.TargetSequenceFile.Path);

            // If File don't have any Path that means it is a new file which is not yet saved.
            if (string.IsNullOrEmpty(sequenceFileAlias))
            {
                // A file that has never been saved has no path, so its display name is used for
                // matching instead.
                sequenceFileAlias = mPropertyLoaderContext.TargetSequenceFile.AsPropertyObjectFile().DisplayName;
            }

            // Each row is read by position: column 2 is the sequence file alias, column 1 the
            // group ID and columns 3 to 6 the four property fields. If the properties table
            // changes its column order, these indices must change with it.
            for (int i = 0; i < mPropertiesTable.Rows.Count; i++)
            {
                string rowSequenceFileAlias = mPropertiesTable.Rows[i][DatabasePluginConstants.SEQUENCE_FILE_NAME].ToString();
                // A row is used when its alias is empty, so it applies to every file, or when the
                // alias matches the target file name without regard to case. Every other row is
                // skipped without a message.
                if (string.IsNullOrEmpty(rowSequenceFileAlias) || MiscUtil.StringEqualsIgnoreCase(sequenceFileAlias, rowSequenceFileAlias))
                {
                    groupID = mPropertiesTable.Rows[i][DatabasePluginConstants.GROUP_ID].ToString();
                    // A new group header goes out when the group ID changes from the last kept
                    // row. An empty group ID also starts a new header on every row, and the
                    // dictionary lookup then throws unless the groups table has a row keyed by the
                    // empty string.
                    if (MiscUtil.StringEqualsIgnoreCase(groupID, groupIDKeepRecord) == false || string.IsNullOrEmpty(groupID))
                    {
                        // send the PropertyGroup End Marker tag if this is not the first group found.
                        if (string.IsNullOrEmpty(groupIDKeepRecord) == false)
                        {
                            this.SendPropertyGroupDataToInterpretLine(DatabasePluginConstants.GROUP_END_MARKER);
                        }
                        // save off the current groupID so in future check for switching of groups can be made.
                        groupIDKeepRecord = groupID;
                        this.SendPropertyGroupDataToInterpretLine(groupID);
                        // The column header line must follow every group header, because
                        // CreateLocalColumnMapping rebuilds mGroupColNum for each group.
                        this.SendColumnMappingToInterpretLine();
                    }

                    // The order of the four values must match the header order sent in
                    // SendColumnMappingToInterpretLine: Sequence, Category, PropertyLookup, Value.
                    List<String> PropertyInformationList = new List<String>();
                    for (int j = DatabasePluginConstants.SEQUENCE_NAME; j <= DatabasePluginConstants.VALUE; j++)
                    {
                        PropertyInformationList.Add(mPropertiesTable.Rows[i][j].ToString());
                    }
                    mDataInterpreter.InterpretLine(PropertyInformationList, -1);
                }
            }
            // Close the (Last)Property Group tag
            mDataInterpreter.ProcessEndOfSource();
        }

        /// <summary>
        /// Validates the data inserted by the user in the Configuration settings prior to proceeding with the
        /// import operation
        /// </summary>
        public void ValidateConfigurationSettings()
        {
            // The data manager and its connection exist only inside this block, so the table
            // loading in Initialize has to happen here and not later.
            using (MetaDataManager metaDataManager = new MetaDataManager(mPropertyLoaderContext.SourceLocation, DBConstants.CONNECTION_NAME, mPropertyLoaderContext.Engine))
            {
                DatabaseTableValidation.ValidateTable(metaDataManager, mPluginOptions.GroupTableName, TableType.Group_Table, mPropertyLoaderContext);
                DatabaseTableValidation.ValidateTable(metaDataManager, mPluginOptions.PropertiesTableName, TableType.Property_Table, mPropertyLoaderContext);
                DatabaseTableValidation.ValidateFilterColumns(metaDataManager, mPluginOptions.PropertiesTableName, mPropertyLoaderContext, mPluginOptions.FilterOptions);

                // Initialize GroupsTable and PropertiesTable if only Import or Export operation selected
                if (mPropertyLoaderContext.Operation == Operation.Import || mPropertyLoaderContext.Operation == Operation.Export)
                {
                    Initialize(metaDataManager);
                }
            }
        }

        /// <summary>
        /// Initializes Property and Group Data Tables 
        /// </summary>
        private void Initialize(MetaDataManager metaDataManager)
        {
            using (DBDataProcessor dbProcessor = new DBDataProcessor(metaDataManager))
            {
                // Get Groups Table Data to validate the Groups tag data before using it
                mGroupsTable = dbProcessor.GetGroupDataTable(mPluginOptions.GroupTableName);

                // Get Properties Table Data  
                mPropertiesTable = dbProcessor.GetPropertyDataTable(mPluginOptions.PropertiesTableName, mPluginOptions.FilterOptions);

                // The dictionary is built from mGroupsTable, so it must come after the groups
                // table is fetched.
                this.CreateGroupDictionary();

                mDatabaseColName = new DatabaseColName();
                mDatabaseColName.CreateDatabaseColumnMapping(mPropertiesTable.Columns);
            }
        }

        /// <summary>
        /// Create a local Hash Table of Column Mapping for properties
        /// </summary>
        internal void SendColumnMappingToInterpretLine()
        {
            List<string> ColumnMapping = new List<string>();
            ColumnMapping.Add(DatabasePluginConstants.SequenceColHeader);
            ColumnMapping.Add(DatabasePluginConstants.CategoryColHeader);
            // Only four tags are ever sent here, so the AliasName branch in
            // CreateLocalColumnMapping is never reached from this class.
            ColumnMapping.Add(DatabasePluginConstants.PropertyLookupColHeader);
            ColumnMapping.Add(DatabasePluginConstants.ValueColHeader);
            mDataInterpreter.InterpretLine(ColumnMapping, -1);
            // The same list goes to the interpreter and to the local mapping, so both see
            // identical column positions.
            CreateLocalColumnMapping(ColumnMapping);
        }

        /// <summary>
        /// Create Column Mapping and Performs Validation on tag values
        /// </summary>
        /// <param name="lineData"></param>
        private void CreateLocalColumnMapping(List<string> lineData)
        {
            string[] columnData = lineData.ToArray();
            int length = columnData.Length;
            // The mapping is reset for each group. Each field starting at -1 is what lets a
            // repeated tag be detected below.
            mGroupColNum = new GroupColNum();   // Changed for the each group

            //Associate Each Cell with its Column Name
            for (int i = 0; i < length; i++)
            {
                string colName = columnData[i];

                // Error messages report columns counted from 1, which is why every message uses i
                // + 1.
                if (string.IsNullOrEmpty(colName))
                {
                    throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_GROUP_HEADER_COL",
                        new Object[] { Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                }
                else if (MiscUtil.StringEqualsIgnoreCase(colName, DatabasePluginConstants.CategoryColHeader))
                {
                    if (mGroupColNum.CategoryColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL",
                            new Object[] { DatabasePluginConstants.CategoryColHeader, Convert.ToString(mGroupColNum.CategoryColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                    }
                    else
                        mGroupColNum.CategoryColNum = i;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(colName, DatabasePluginConstants.PropertyLookupColHeader))
                {
                    if (mGroupColNum.PropertyLookupColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL",
                            new Object[] { DatabasePluginConstants.PropertyLookupColHeader, Convert.ToString(mGroupColNum.PropertyLookupColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                    }
                    else
                        mGroupColNum.PropertyLookupColNum = i;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(colName, DatabasePluginConstants.AliasNameColHeader))
                {
                    if (mGroupColNum.AliasNameColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL",
                            new Object[] { DatabasePluginConstants.AliasNameColHeader, Convert.ToString(mGroupColNum.AliasNameColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                    }
                    else
                        mGroupColNum.AliasNameColNum = i;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(colName, DatabasePluginConstants.ValueColHeader))
                {
                    if (mGroupColNum.ValueColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL",
                            new Object[] { DatabasePluginConstants.ValueColHeader, Convert.ToString(mGroupColNum.ValueColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                    }
                    else
                        mGroupColNum.ValueColNum = i;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(colName, DatabasePluginConstants.SequenceColHeader))
                {
                    if (mGroupColNum.SequenceColNum != -1)
                    {
                        throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "REPEATED_GROUP_HEADER_COL",
                            new Object[] { DatabasePluginConstants.SequenceColHeader, Convert.ToString(mGroupColNum.SequenceColNum + 1, CultureInfo.CurrentCulture), Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                    }
                    else
                        mGroupColNum.SequenceColNum = i;
                }
                else
                {
                    throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "INVALID_GROUP_HEADER_COL",
                        new Object[] { colName, Convert.ToString(i + 1, CultureInfo.CurrentCulture) }));
                }
            }
        }

        /// <summary>
        /// Collect the Group Data from the group dictionary using the GroupID provided and pass the resulting
        /// PropertyGroup tag to the Interpret Line.
        /// If the end marker is provided, it is passed on as it is.
        /// </summary>
        /// <param name="GroupEndMarkerOrGroupID">
        /// Either the PropertyGroup end marker or the GroupID whose group data is to be passed on
        /// </param>
        internal void SendPropertyGroupDataToInterpretLine(String GroupEndMarkerOrGroupID)
        {
            List<string> GroupIDInformationList;
            List<string> GroupInformationList;
            string[] tempGroupInformation;

            string GroupInformationToInterpret = "";

            // If end tag is found pass the tag to interpret and return.
            if (MiscUtil.StringEqualsIgnoreCase(GroupEndMarkerOrGroupID, DatabasePluginConstants.GROUP_END_MARKER))
            {
                GroupInformationList = new List<string>();
                GroupInformationList.Add(GroupEndMarkerOrGroupID);
                this.mDataInterpreter.InterpretLine(GroupInformationList, -1);
                return;
            }

            if (mGroupDictionary.ContainsKey(GroupEndMarkerOrGroupID))
            {
                // If GroupID is not null filter and store name and description.
                if (this.mGroupDictionary.TryGetValue(GroupEndMarkerOrGroupID, out GroupIDInformationList))
                {
                    tempGroupInformation = GroupIDInformationList.ToArray();
                    // Element 0 is the group name and element 1 the description, taken from
                    // columns 1 and 2 of the groups table. A groups table with fewer than three
                    // columns makes this indexing throw. Name and description are inserted as they
                    // stand, so a single quote inside them becomes part of the tag text.
                    GroupInformationToInterpret =
                        "<PropertyGroup name='" + tempGroupInformation[0] + "' id='" + GroupEndMarkerOrGroupID
                        + "' description='" + tempGroupInformation[1] + "'>";
                }
                GroupInformationList = new List<string>();
                GroupInformationList.Add(GroupInformationToInterpret);
                this.mDataInterpreter.InterpretLine(GroupInformationList, -1);
                return;
            }
            else
            {
                // expect that the property is not present in any group table and throw error if so and abort.
                throw new InvalidDataException("The property is not present in any group.");
            }
        }


        /// <summary>
        /// Create a dictionary mapping GroupId with Group Data where 
        /// Key is a GroupId and Value is a list containing other column values for that key as entries
        /// </summary>
        internal void CreateGroupDictionary()
        {
            int totalNumRow = mGroupsTable.Rows.Count;
            int totalNumColumn = mGroupsTable.Columns.Count;

            this.mGroupDictionary = new Dictionary<string, List<string>>();

            // loop through the rows
            for (int i = 0; i < totalNumRow; i++)
            {
                // fill the list
                List<string> tempGroupInformationList = new List<string>();
                // Column 0 is the key. The remaining columns are stored in column order.
                string groupId = mGroupsTable.Rows[i][0].ToString();
                for (int j = 1; j < totalNumColumn; j++)
                {
                    // we have name and description for a group name in this table
                    tempGroupInformationList.Add(mGroupsTable.Rows[i][j].ToString());
                }
                // Dictionary.Add throws on a duplicate group ID, so the groups table must hold
                // unique IDs. The key comparison here is exact, while the group change test in
                // ProcessDBData ignores case.
                this.mGroupDictionary.Add(groupId, tempGroupInformationList);
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the two data tables are released here. The interpreter and the dictionary are left
        /// alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only dispose resources that are sure not have been disposed by process, so checked for null
                if (mPropertiesTable != null)
                {
                    mPropertiesTable.Dispose();
                    mPropertiesTable = null;
                }
                // Only dispose resources that are sure not have been disposed by process, so checked for null
                if (mGroupsTable != null)
                {
                    mGroupsTable.Dispose();
                    mGroupsTable = null;
                }
            }
        }
        #endregion
    }

}
