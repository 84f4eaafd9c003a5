/*
 * Builds SQL text for the group and property tables in the dialect of the connected database
 * product, which the constructor reads once from the connection. EncapsulateName wraps identifiers
 * in product-specific quote characters, and column types are chosen per product and per column
 * position. The Filter and GroupTableName setters hold state that later builds read. The filter
 * becomes a WHERE clause appended by the clear and select builders. The group table name is
 * referenced by the property table's foreign key, so it must be set before building that CREATE
 * statement. Statements are returned as strings and nothing here runs them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{

    internal class DBQueryGenerator
    {
        /// <summary>
        /// Copied from the connection at construction; EncapsulateName and the type pickers switch
        /// on it, while QuotePrefix and QuoteSuffix read the connection again on each call.
        /// </summary>
        private DBMSTypes mDBMSType;
        private DatabaseConnection mDatabaseConnection;
        /// <summary>
        /// Each inner list supplies a column name as its first element and the value to match as
        /// its last; entries are joined with AND.
        /// </summary>
        private LinkedList<List<string>> mFilter;
        /// <summary>
        /// Read only when building the property table, where it names the table the foreign key
        /// points at.
        /// </summary>
        private string mGroupTableName;

        #region Constants

        internal const double MaxNameSizeForOracle = 30;
        internal const char EncapsulateAcessSQLServerStart = '[';
        internal const char EncapsulateAcessSQLServerEnd = ']';
        internal const char EncapsulateMySQL = '`';
        internal const char EncapsulateOracleSybase = '"';
        internal const char EncapsulateEscapeCharacter = '\\';
        internal const string SQLSelect = "SELECT";
        internal const string SQLFrom = " FROM ";
        internal const string SQLInsert = "INSERT";
        internal const string SQLInto = " INTO ";
        internal const string SQLValues = "VALUES (";
        internal const string SQLCounter = "COUNTER";
        internal const string SQLPrimaryKey = " PRIMARY KEY";
        internal const string SQLCreateProcedure = "CREATE PROCEDURE ";
        internal const string SQLDropProcedure = "DROP PROCEDURE ";
        internal const string SQLCreate = "CREATE";
        internal const string SQLClear = "CLEAR ";
        internal const string SQLDrop = "DROP ";
        internal const string SQLDeleteFrom = "DELETE FROM ";
        internal const string SQLWhere = "WHERE ";
        internal const string SQLOrderBy = "ORDER BY ";
        internal const string SQLUpdate = "UPDATE ";
        internal const string SQLSet = " SET ";
        internal const string Table = " TABLE ";

        /// <summary>
        /// Array order matches the GROUP_TABLE_* positions, so index 0 is the primary key column.
        /// </summary>
        internal readonly string[] GroupTableColumnNames = { DatabasePluginConstants.GroupTable_ID, DatabasePluginConstants.GroupTable_Name, DatabasePluginConstants.GroupTable_DESC };
        /// <summary>
        /// Array order matches the ID through VALUE positions (0 to 6); CreateColumnTypeDefinition
        /// and the foreign key lookup depend on that order.
        /// </summary>
        internal readonly string[] PropertyTableColumnNames = { DatabasePluginConstants.PropertyTable_ID, DatabasePluginConstants.PropertyTable_GroupId, DatabasePluginConstants.PropertyTable_SeqFileName, DatabasePluginConstants.PropertyTable_SeqName,
                                                             DatabasePluginConstants.PropertyTable_Category, DatabasePluginConstants.PropertyTable_PropertyLookup, DatabasePluginConstants.PropertyTable_Value };

        #endregion Constants

        internal DBQueryGenerator(DatabaseConnection connection)
        {
            mDatabaseConnection = connection;
            mDBMSType = mDatabaseConnection.Database;
        }

        public LinkedList<List<string>> Filter
        {
            set
            {
                mFilter = value;
            }
        }

        public string GroupTableName
        {
            set
            {
                mGroupTableName = value;
            }
        }

        /// <summary>
        /// Deletes only rows matching the current filter; with no filter set, the DELETE has no
        /// WHERE clause and empties the whole table.
        /// </summary>
        internal string BuildClearTableSQLStatement(string tableName)
        {
            string sql = SQLDeleteFrom + " " + EncapsulateName(tableName) + Environment.NewLine;
            sql = AddWhereClauseToSQL(sql);
            return sql;

        }

        /// <summary>
        /// Wraps a name for the current product, e.g. NAME becomes [NAME] on Access and SQL Server,
        /// `NAME` on MySQL and "NAME" on Oracle and Sybase.
        /// </summary>
        private string EncapsulateName(string columnName)
        {
            string str = "";
            switch (mDBMSType)
            {
                case DBMSTypes.DBMSTypes_Access:
                case DBMSTypes.DBMSTypes_SQLServer:
                    str = EncapsulateAcessSQLServerStart + columnName + EncapsulateAcessSQLServerEnd;
                    break;
                case DBMSTypes.DBMSTypes_MySQL:
                    str = EncapsulateMySQL + columnName + EncapsulateMySQL;
                    break;
                case DBMSTypes.DBMSTypes_Oracle:
                case DBMSTypes.DBMSTypes_Sybase:
                    str = EncapsulateOracleSybase + columnName + EncapsulateOracleSybase;
                    break;
                default:
                    break;
            }
            return str;
        }

        /// <summary>
        /// Emits one line per column as quoted name, tab, type and comma. For a property table it
        /// adds an FK_&lt;tableName&gt; constraint tying its GROUP_ID column to GROUP_ID in the
        /// table set through GroupTableName. For example, a group table on SQL Server gets GROUP_ID
        /// as VARCHAR(64) NOT NULL PRIMARY KEY, then NAME and DESCRIPTION as VARCHAR(8000).
        /// </summary>
        internal string BuildCreateTableSQLStatement(string tableName, TableType tableType)
        {
            string sql = SQLCreate + " " + Table + " " + EncapsulateName(tableName) + Environment.NewLine + " (" + Environment.NewLine;
            string[] columnNames;
            if (tableType == TableType.Group_Table)
                columnNames = GroupTableColumnNames;
            else
                columnNames = PropertyTableColumnNames;
            for (int col = 0; col < columnNames.Length; col++)
            {
                sql += EncapsulateName(columnNames[col]) + "\t";
                sql += CreateColumnTypeDefinition(tableType, col) + ",";
                sql += Environment.NewLine;
            }
            if (tableType == TableType.Property_Table)
            {
                string constraintName = EncapsulateName("FK_" + tableName);
                sql += "CONSTRAINT " + constraintName;
                // GROUP_ID is position 1 in the property table's column order but 0 in the group
                // table's, hence the two different index constants.
                sql += " FOREIGN KEY (" + EncapsulateName(PropertyTableColumnNames[DatabasePluginConstants.GROUP_ID]) + ")";
                sql += " REFERENCES " + EncapsulateName(mGroupTableName) + " (" + EncapsulateName(GroupTableColumnNames[DatabasePluginConstants.GROUP_TABLE_ID]) + "),";
                sql += Environment.NewLine;
            }
            // Drops the final comma plus the newline, so that the last definition has no trailing
            // separator. This relies on every definition line ending with "," followed by
            // Environment.NewLine.
            sql = sql.Remove(sql.Length - 1 - Environment.NewLine.Length);
            sql += Environment.NewLine + ")";
            return sql;
        }

        /// <summary>
        /// The group table key is a 64-character string that the database does not generate, while
        /// the property table key is an integer the database fills in using each product's own
        /// auto-increment syntax.
        /// </summary>
        private string GetPrimaryKeyColumnDatatype(TableType tableType)
        {
            string strDataType = "";

            if (tableType == TableType.Group_Table)
            {
                switch (mDBMSType)
                {
                    case DBMSTypes.DBMSTypes_Access:
                    case DBMSTypes.DBMSTypes_SQLServer:
                    case DBMSTypes.DBMSTypes_MySQL:
                    case DBMSTypes.DBMSTypes_Sybase:
                    case DBMSTypes.DBMSTypes_Oracle:
                        strDataType = " VARCHAR(64) NOT NULL" + SQLPrimaryKey;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (mDBMSType)
                {
                    case DBMSTypes.DBMSTypes_Access:
                        strDataType = " AUTOINCREMENT NOT NULL" + SQLPrimaryKey;
                        break;
                    case DBMSTypes.DBMSTypes_MySQL:
                        strDataType = " INT AUTO_INCREMENT NOT NULL" + SQLPrimaryKey;
                        break;
                    case DBMSTypes.DBMSTypes_SQLServer:
                        strDataType = " INT NOT NULL IDENTITY(1,1)" + SQLPrimaryKey;
                        break;
                    case DBMSTypes.DBMSTypes_Sybase:
                        strDataType = " INTEGER NOT NULL" + SQLPrimaryKey + " DEFAULT AUTOINCREMENT";
                        break;
                    case DBMSTypes.DBMSTypes_Oracle:
                        strDataType = " INTEGER GENERATED AS IDENTITY" + SQLPrimaryKey;
                        break;
                    default:
                        break;
                }
            }
            return strDataType;
        }

        /// <summary>
        /// Takes a property table position; GROUP_ID, CATEGORY and PROPERTY_LOOKUP (1, 4 and 5) are
        /// required, and the rest may be NULL.
        /// </summary>
        private static bool IsNullable(int columnIndex)
        {
            return (!(columnIndex == DatabasePluginConstants.GROUP_ID || columnIndex == DatabasePluginConstants.PROPERTY_LOOKUP || columnIndex == DatabasePluginConstants.CATEGORY));
        }

        /// <summary>
        /// Group table columns get the product's wide text type with no NOT NULL. Property table
        /// columns get VARCHAR(64) for GROUP_ID, matching the group key it references, and
        /// VARCHAR(255) for the sequence file and sequence names. Other columns get the wide text
        /// type, and NOT NULL is added where IsNullable says so.
        /// </summary>
        private string GetStringDataType(TableType tableType,
                                                  int columnIndex
                                          )
        {
            string strDataType = "";
            if (tableType == TableType.Group_Table)
            {
                switch (mDBMSType)
                {
                    case DBMSTypes.DBMSTypes_Access:
                        strDataType = " LONGTEXT";
                        break;
                    case DBMSTypes.DBMSTypes_MySQL:
                        strDataType = " VARCHAR(8000)";
                        break;
                    case DBMSTypes.DBMSTypes_SQLServer:
                        strDataType = " VARCHAR(8000)";
                        break;
                    case DBMSTypes.DBMSTypes_Sybase:
                        strDataType = " VARCHAR(32767)";
                        break;
                    case DBMSTypes.DBMSTypes_Oracle:
                        strDataType = " VARCHAR2(4000)";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                if (columnIndex == DatabasePluginConstants.GROUP_ID)
                {
                    strDataType = "VARCHAR(64)";
                }
                else if (columnIndex == DatabasePluginConstants.SEQUENCE_FILE_NAME || columnIndex == DatabasePluginConstants.SEQUENCE_NAME)
                {
                    strDataType = " VARCHAR(255)";
                }
                else
                {
                    switch (mDBMSType)
                    {
                        case DBMSTypes.DBMSTypes_Access:
                            strDataType = " LONGTEXT";
                            break;
                        case DBMSTypes.DBMSTypes_MySQL:
                            strDataType = " VARCHAR(8000)";
                            break;
                        case DBMSTypes.DBMSTypes_SQLServer:
                            strDataType = "VARCHAR(8000)";
                            break;
                        case DBMSTypes.DBMSTypes_Sybase:
                            strDataType = " VARCHAR(32767)";
                            break;
                        case DBMSTypes.DBMSTypes_Oracle:
                            strDataType = " VARCHAR2(4000)";
                            break;
                        default:
                            break;
                    }
                }
                // Example: CATEGORY (position 4) on MySQL becomes VARCHAR(8000) NOT NULL, while
                // VALUE (position 6) stays nullable.
                if (!IsNullable(columnIndex))
                {
                    strDataType += " NOT NULL";
                }
            }
            return strDataType;
        }

        private string CreateColumnTypeDefinition(TableType tableType, int columIndex)
        {
            string strDataType = "";
            // Position 0 is the key column in both tables, ID for properties and GROUP_ID for
            // groups.
            if (0 == columIndex)
            {
                strDataType = GetPrimaryKeyColumnDatatype(tableType);
            }
            else
            {
                strDataType = GetStringDataType(tableType, columIndex);
            }
            return strDataType;
        }

        /// <summary>
        /// Selects every column of the table, limited by the current filter if one is set; each
        /// part ends with a newline so the WHERE text can follow directly.
        /// </summary>
        internal string BuildSelectTableSQLStatement(string tableName)
        {
            string sql = SQLSelect + "\t" + Environment.NewLine +
                "*" + Environment.NewLine +
                SQLFrom + Environment.NewLine +
                EncapsulateName(tableName) + Environment.NewLine;
            sql = AddWhereClauseToSQL(sql);
            return sql;

        }

        /// <summary>
        /// Returns the input unchanged when the filter is null or empty. Example: a filter of
        /// (NAME, it's) and (CATEGORY, x) yields WHERE NAME='it''s' AND CATEGORY='x'. Column names
        /// are inserted as given.
        /// </summary>
        internal string AddWhereClauseToSQL(string sql)
        {
            string filter = "";

            if (mFilter != null && mFilter.Count > 0)
            {
                filter += SQLWhere;
                foreach (List<string> element in mFilter)
                {
                    // Oracle stores an empty string as NULL, so comparing with '' would match
                    // nothing; null or empty values are tested with IS NULL instead.
                    if ((mDBMSType == DBMSTypes.DBMSTypes_Oracle) && (string.IsNullOrEmpty(element.Last())))
                        filter += element.First() + " is NULL";
                    else
                        filter += element.First() + "='" + EscapeLiteral(element.Last()) + "'";
                    filter += " AND ";
                }
                // Strips the trailing " AND " (five characters) left after the last entry.
                filter = filter.Remove(filter.Length - 5);
            }
            return sql + filter;

        }

        /// <summary>
        /// Doubles single quotes so the value stays one SQL literal. MySQL treats backslash as an
        /// escape by default, so backslashes are doubled there first: the value a\'b becomes a\\''b
        /// on MySQL and a\''b elsewhere. A null value is returned as is.
        /// </summary>
        private string EscapeLiteral(string value)
        {
            if (value == null)
                return value;
            if (mDBMSType == DBMSTypes.DBMSTypes_MySQL)
                value = value.Replace("\\", "\\\\");
            return value.Replace("'", "''");
        }

        /// <summary>
        /// The number is a 1-based position in the select list, not a column name; the clause is
        /// appended with no leading space, so the input must end in whitespace.
        /// </summary>
        internal static string AddOrderByClauseToSelectStatement(string sql, int columnIndex)
        {
            sql = sql + SQLOrderBy + columnIndex.ToString();
            return sql;
        }

        /// <summary>
        /// Same as the single-column form with two positions, e.g. 2 and 3 give ORDER BY 2,3,
        /// formatted with the invariant culture.
        /// </summary>
        internal static string AddOrderByClauseToSelectStatement(string sql, int columnIndex1, int columnIndex2)
        {
            sql = sql + SQLOrderBy + Convert.ToString(columnIndex1, CultureInfo.InvariantCulture) + "," + Convert.ToString(columnIndex2, CultureInfo.InvariantCulture);
            return sql;
        }

        /// <summary>
        /// Opening identifier quote for the current product, matching EncapsulateName except that
        /// an unrecognised product falls back to a double quote.
        /// </summary>
        internal string QuotePrefix
        {
            get
            {
                string str;
                switch (mDatabaseConnection.Database)
                {
                    case DBMSTypes.DBMSTypes_Access:
                    case DBMSTypes.DBMSTypes_SQLServer:
                        str = EncapsulateAcessSQLServerStart.ToString();
                        break;
                    case DBMSTypes.DBMSTypes_Oracle:
                    case DBMSTypes.DBMSTypes_Sybase:
                        str = EncapsulateOracleSybase.ToString();
                        break;
                    case DBMSTypes.DBMSTypes_MySQL:
                        str = EncapsulateMySQL.ToString();
                        break;
                    default:
                        str = "\"";
                        break;
                }
                return str;
            }
        }

        /// <summary>
        /// Closing counterpart of QuotePrefix; only Access and SQL Server use a different character
        /// from the opening one.
        /// </summary>
        internal string QuoteSuffix
        {
            get
            {
                string str;
                switch (mDatabaseConnection.Database)
                {
                    case DBMSTypes.DBMSTypes_Access:
                    case DBMSTypes.DBMSTypes_SQLServer:
                        str = EncapsulateAcessSQLServerEnd.ToString();
                        break;
                    case DBMSTypes.DBMSTypes_Oracle:
                    case DBMSTypes.DBMSTypes_Sybase:
                        str = EncapsulateOracleSybase.ToString();
                        break;
                    case DBMSTypes.DBMSTypes_MySQL:
                        str = EncapsulateMySQL.ToString();
                        break;
                    default:
                        str = "\"";
                        break;
                }
                return str;
            }
        }
    }  // end class DBQueryGenerator
}  // end namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
