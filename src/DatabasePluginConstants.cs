/*
 * Collects the fixed names the database plugin uses. These cover table and column names for the
 * group and property tables and the column positions that index them. It also holds default table
 * and group values, display headers, command line switches and relative tool paths.
 */
namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    internal static class DatabasePluginConstants
    {
        // Database Table 
        internal const string GroupTable_ID = "GROUP_ID";

        internal const string GroupTable_Name = "NAME";

        internal const string GroupTable_DESC = "DESCRIPTION";

        /// <summary>
        /// Property table column names; their order matches the ID to VALUE positions below and the
        /// PropertyTableColumnNames array.
        /// </summary>
        internal const string PropertyTable_ID = "ID";

        /// <summary>
        /// Same name as the group table key, so the foreign key joins columns of equal name.
        /// </summary>
        internal const string PropertyTable_GroupId = "GROUP_ID";

        internal const string PropertyTable_SeqFileName = "SEQUENCE_FILE_NAME";

        internal const string PropertyTable_SeqName = "SEQUENCE_NAME";

        internal const string PropertyTable_Category = "CATEGORY";

        internal const string PropertyTable_PropertyLookup = "PROPERTY_LOOKUP";

        internal const string PropertyTable_Value = "VALUE";

        /// <summary>
        /// Zero-based positions of property table columns, used both to index
        /// PropertyTableColumnNames and to pick column types and nullability.
        /// </summary>
        internal const int ID = 0;

        internal const int GROUP_ID = 1;

        internal const int SEQUENCE_FILE_NAME = 2;

        internal const int SEQUENCE_NAME = 3;

        internal const int CATEGORY = 4;

        internal const int PROPERTY_LOOKUP = 5;

        internal const int VALUE = 6;

        /// <summary>
        /// Zero-based positions in the group table's column order; GROUP_ID sits at 0 here but at 1
        /// in the property table.
        /// </summary>
        internal const int GROUP_TABLE_ID = 0;

        internal const int GROUP_TABLE_NAME = 1;

        internal const int GROUP_TABLE_DESC = 2;

        internal const string GROUP_END_MARKER = "<PropertyGroup>";
        /// <summary>
        /// Default names for the group and property tables.
        /// </summary>
        internal const string DEFAULT_GROUP_TABLE = "GROUP_DESC";

        internal const string DEFAULT_PROPERTIES_TABLE = "PROPERTIES";

        internal const string Delimiter = "$_TS_$";

        /// <summary>
        /// Key and text of the group that holds properties belonging to no other group.
        /// </summary>
        internal const string DEFAULT_GROUP_ID = "AFA3E865-055E-4267-B1E6-13960E0112F45";

        internal const string DEFAULT_GROUP_NAME = "<DEFAULT GROUP>";

        internal const string DEFAULT_GROUP_DESC = "This group is used to store properties which don't exist in any group";

        internal const int ADD_NEW_ROW = -1;

        #region Property Lookup for .plb also used for make property view and load save.

        internal const string PropertyTableNameLookup = "PropertyTableName";

        #endregion
     
        #region Table display-specific data.

        // These are the text headers for the Property table for displaying the contents of the table.
        // These headers are only valid when the Property table is being displayed and are NOT to be used
        // for generating SQL queries.

        internal const string SequenceColHeader = "<Sequence>";
        
        internal const string GroupColHeader = "<GroupID>";

        internal const string SeqFileColHeader = "<SeqFile>";

        internal const string PropertyLookupColHeader = "<PropertyLookup>";

        internal const string AliasNameColHeader = "<AliasName>";

        internal const string CategoryColHeader = "<Category>";

        internal const string ValueColHeader = "<Value>";

        #endregion

        #region Database View argument options

        //These constants refer to command line switches for databaseview.
        internal const string ConnectionStringArgument = "-connectionstring";
        internal const string ConnectionNameArgument = "-connectionname"; 
        internal const string UseExistingArgument = "-useexisting";
        internal const string ViewTableArgument = "-viewtable"; 

        internal const string ConnectionName = "CONNECTION_NAME";
        internal const string DatabaseViewModuleName = "DatabaseView.exe";

        #endregion

        #region Visual Studio enviroment

        /// <summary>
        /// Relative folder paths that end in a backslash, so a file name such as DatabaseView.exe
        /// can be appended directly.
        /// </summary>
        internal const string PATH = ("Components" + "\\" + "Tools" + "\\" + "DatabaseView" + "\\");
        internal const string DEV_64BIT_PATH = "Components_x64" + "\\" + "Tools" + "\\" + "DatabaseView" + "\\";
        internal const string BEACON_FILE_NAME = "DEV BUILD BEACON (Do not delete or install).txt";
        internal const string BIN_PATH = ("Bin" + "\\");
        internal const string ENV_ARG_PREFIX = "/env";

        #endregion
    }
}
