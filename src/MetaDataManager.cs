/*
 * Opens a database connection from a connection string and answers schema questions about it. The
 * constructor first rewrites MSDASQL-style strings into ODBC keywords, then picks the ODBC or OLE
 * DB provider, opens the connection and detects the product. That product value steers later
 * column lookups. TableName is shared state: DoesTableExist sets it, and GetRestriction and the
 * MySQL column query read it, so it must be set before those calls. The open connection belongs to
 * this object and is closed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    class MetaDataManager : IDisposable
    {
        #region constants

        /// <summary>
        /// Invariant provider names passed to DbProviderFactories; provider detection returns only
        /// the ODBC or OLE DB name.
        /// </summary>
        internal const string SQLPROVIDER = "System.Data.SqlClient";
        internal const string OLEDBPROVIDER = "System.Data.OleDb";
        internal const string ODBCPROVIDER = "System.Data.Odbc";
        private const string OLEDB_ENUMERATOR_COLUMN_NAME = "SOURCES_NAME";
        /// <summary>
        /// %1 takes the table name and %2 the database name, both passed through EscapeMySqlLiteral
        /// before substitution.
        /// </summary>
        private const string MYSQL_COLUMNSCHEMA_QUERY = "select TABLE_SCHEMA,TABLE_NAME,COLUMN_NAME,COLUMN_TYPE,DATA_TYPE, NUMERIC_PRECISION, NUMERIC_SCALE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, ORDINAL_POSITION from information_schema.COLUMNS where TABLE_NAME='%1' and TABLE_SCHEMA='%2';";
        #endregion

        private const string ODBC_DATA_SOURCES = @"ODBC Data Sources";
        private const string ODBC_INI = @"odbc.ini";

        private DbConnection mDbConnection;
        private string mProvider;
        private string mConnectionName;
        private Engine mEngine;
        private string mTableName;
        private DBMSTypes mDBMSTypes;

        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static HashSet<Type> mManagedNumericTypes;
        private static HashSet<Type> mManagedStringTypes;

        internal DbConnection DbConnection
        {
            get
            {
                return mDbConnection;
            }
        }

        internal string Provider
        {
            get
            {
                return mProvider;
            }
        }

        internal string TableName
        {
            set
            {
                mTableName = value;
            }
            get
            {
                return mTableName;
            }
        }
        internal DBMSTypes DatabaseType
        {
            get
            {
                return mDBMSTypes;
            }
        }

        internal Engine Engine
        {
            get
            {
                return mEngine;
            }
        }

        internal string ConnectionName
        {
            get
            {
                return mConnectionName;
            }
        }


        /// <summary>
        /// Applies only when MSDASQL appears anywhere in the string, ignoring case; other strings
        /// pass through unchanged. The value of Extended Properties is lifted to the top level.
        /// Data Source, UserID or User Id, and Password are then renamed to the ODBC keywords DSN,
        /// Uid and Pwd. For example Provider=MSDASQL;Extended Properties="Data Source=x;User Id=u"
        /// ends up with DSN=x and Uid=u beside the Provider entry.
        /// </summary>
        private void UpdateConnectionStringForMSDASQL(ref string connectionString)
        {
            OdbcConnectionStringBuilder stringBuilder = new OdbcConnectionStringBuilder();
            DbConnectionStringBuilder csBuilder = new DbConnectionStringBuilder();
            object dsn;
            object uID; 
            object pwd;
            object extProps;

            try
            {
                // Parsing throws ArgumentException for a malformed string, which the catch below
                // turns into a localized message.
                csBuilder.ConnectionString = connectionString;
                if (Regex.IsMatch(connectionString, "MSDASQL", RegexOptions.IgnoreCase))
                {
                    if (csBuilder.TryGetValue("Extended Properties", out extProps))
                    {
                        csBuilder.Remove("Extended Properties");
                        // Appending the inner pairs after a separator lets the ODBC builder parse
                        // them as ordinary keywords.
                        stringBuilder.ConnectionString = csBuilder.ConnectionString + ";" + extProps.ToString();
                    }
                    else
                    {
                        stringBuilder.ConnectionString = connectionString;
                    }
                    if (stringBuilder.TryGetValue("Data Source", out dsn))
                    {
                        stringBuilder.Remove("Data Source");
                        stringBuilder.Add("DSN", dsn);
                    }

                    if (stringBuilder.TryGetValue("UserID", out uID))
                    {
                        stringBuilder.Remove("UserID");
                        stringBuilder.Add("Uid", uID);
                    }
                    if (stringBuilder.TryGetValue("User Id", out uID))
                    {
                        stringBuilder.Remove("User Id");
                        stringBuilder.Add("Uid", uID);
                    }

                    if (stringBuilder.TryGetValue("Password", out pwd))
                    {
                        stringBuilder.Remove("Password");
                        stringBuilder.Add("Pwd", pwd);
                    }

                    connectionString = stringBuilder.ConnectionString;
                }
            }
            catch (System.ArgumentException)
            {
                string errorMsg = ErrorStringHelper.GetErrorDescription(mEngine, "INVALID_CONNECTION_STRING");
                throw new System.ArgumentException(errorMsg);
            }
        }  // end function UpdateConnectionStringForMSDASQL

        /// <summary>
        /// Opens the connection in the constructor. A failure here leaves the caller no object to
        /// dispose, so the connection is disposed before the error is passed on. The order
        /// matters: the string is rewritten before the provider is chosen, and the product is
        /// detected on the open connection.
        /// </summary>
        internal MetaDataManager(string connectionString, string connectionName, Engine engine)
        {
            mEngine = engine;

            UpdateConnectionStringForMSDASQL(ref connectionString);

            mProvider = DetermineProviderFromConnectionString(connectionString);
            mConnectionName = connectionName;
            mDbConnection = GetDbConnection(connectionString, mProvider);
            try
            {
                // Only the product type is kept; the version text from the out parameter is
                // discarded.
                mDBMSTypes = GetDatabaseProduct(out _);
            }
            catch
            {
                mDbConnection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Throws if the provider name is not registered with DbProviderFactories or the connection
        /// fails to open; the opened connection is the caller's to dispose.
        /// </summary>
        internal static DbConnection GetDbConnection(string connectionString, string provider)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            DbConnection dbConnection = factory.CreateConnection();
            dbConnection.ConnectionString = connectionString;
            dbConnection.Open();
            return dbConnection;
        }  // end GetDbConnection

        /// <summary>
        /// Chooses ODBC when a Driver or DSN keyword is present, either as a parsed key or as text
        /// like DSN = x anywhere in the string, including inside quoted values; everything else
        /// goes to OLE DB. For example Driver={X};Server=s yields ODBC, while Provider=P;Data
        /// Source=f.mdb yields OLE DB.
        /// </summary>
        internal static string DetermineProviderFromConnectionString(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object dontCare;
            if (builder.TryGetValue("Driver", out dontCare) ||
                Regex.IsMatch(connectionString, @"Driver(\s)*=", RegexOptions.IgnoreCase) ||
                builder.TryGetValue("DSN", out dontCare) ||
                Regex.IsMatch(connectionString, @"DSN(\s)*=", RegexOptions.IgnoreCase))
            {
                return ODBCPROVIDER;
            }
            else
            {
                return OLEDBPROVIDER;
            }
        }  // end function DetermineProviderFromConnectionstring

        //Handling AccessViolationException is required for MySQL.
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        internal DBMSTypes GetDatabaseProduct(out string serverInformation)
        {
            // The product name is matched after trimming and upper-casing, e.g. Microsoft SQL
            // Server becomes MICROSOFT SQL SERVER and maps to SQLServer, and MS Jet maps to
            // Access. A name left empty, or one not in DBConstants, gives Unknown.
            string DBProduct = "";
            //Initiliaze serverInformation
            serverInformation = "";
            try
            {
                using (DataTable dataInfoTable = mDbConnection.GetSchema("DataSourceInformation"))
                {
                    int DSPNPosition = dataInfoTable.Columns.IndexOf("DataSourceProductName");
                    int DSPVPosition = dataInfoTable.Columns.IndexOf("DataSourceProductVersion");

                    // Only the first row of DataSourceInformation is read; serverInformation gets
                    // the product name and version separated by a space.
                    DBProduct = (string)dataInfoTable.Rows[0].ItemArray[DSPNPosition];
                    serverInformation = DBProduct + " " + (string)dataInfoTable.Rows[0].ItemArray[DSPVPosition];

                }
            }
            //Datasource Information schema collection is not supported for MySQL.
            catch (AccessViolationException)
            {
                // Without the schema, the product is inferred from the text MySQL appearing in the
                // connection string; otherwise the name stays empty and the result is Unknown.
                var isMySql = Regex.IsMatch(mDbConnection.ConnectionString, @"MySQL", RegexOptions.IgnoreCase);
                if (isMySql)
                {
                    DBProduct = "MySQL";
                }
            }
            catch (Exception ExceptionCore)
            {
                // Any other failure becomes an ArgumentException carrying a localized description
                // plus the original message.
                string errorMsg = ErrorStringHelper.GetErrorDescription(mEngine, "ERROR_FETCHING_DATABASE_PRODUCT");
                string exceptionMessage = ErrorStringHelper.GetErrorDescription(mEngine, "ERROR_MSG", new object[] { ExceptionCore.Message });
                throw new System.ArgumentException(errorMsg + exceptionMessage);
            }

            DBProduct = DBProduct.Trim();
            switch (DBProduct.ToUpperInvariant())
            {
                case DBConstants.Access:
                case DBConstants.MSJet:
                    return DBMSTypes.DBMSTypes_Access;
                case DBConstants.Oracle:
                    return DBMSTypes.DBMSTypes_Oracle;
                case DBConstants.SQLServer:
                    return DBMSTypes.DBMSTypes_SQLServer;
                case DBConstants.MySQL:
                    return DBMSTypes.DBMSTypes_MySQL;
                case DBConstants.Sybase:
                    return DBMSTypes.DBMSTypes_Sybase;
                default:
                    return DBMSTypes.DBMSTypes_Unknown;
            }
        }

        /// <summary>
        /// Builds schema restrictions by position: database name, schema left open, table name.
        /// Empty values become null, which GetSchema treats as no restriction, so an empty
        /// TableName lists every table. An empty TableName is also reset to null.
        /// </summary>
        internal string[] GetRestriction()
        {
            string[] restriction = new string[3];
            string databaseName = "";
            if (!string.IsNullOrEmpty(mDbConnection.Database))
                databaseName = mDbConnection.Database;
            else
                databaseName = null;

            if (string.IsNullOrEmpty(TableName))
                TableName = null;

            restriction[0] = databaseName;
            restriction[1] = null;
            restriction[2] = TableName;

            return restriction;
        } // end function GetRestriction

        /// <summary>
        /// The attribute lets the general catch also receive corrupted-state exceptions such as
        /// access violations, so failures surface as an ArgumentException with a localized message.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        internal DataTable GetDBMetaDataCollection(string collectionType, bool useRestriction)
        {
            DataTable table = null;
            try
            {
                if (useRestriction)
                {
                    table = mDbConnection.GetSchema(collectionType, GetRestriction());
                }
                else
                {
                    table = mDbConnection.GetSchema(collectionType);
                }
            }
            catch (Exception ExceptionCore)
            {
                string errorMsg = ErrorStringHelper.GetErrorDescription(mEngine, "ERROR_FETCHING_METADATA");
                string exceptionMessage = ErrorStringHelper.GetErrorDescription(mEngine, "ERROR_MSG", new object[] { ExceptionCore.Message });
                throw new System.ArgumentException(errorMsg + exceptionMessage);
            }
            return table;

        }  // end function GetDBMetaDataCollection


        internal DataTable GetDataTypes()
        {
            // DataTypes describes the whole connection, so no restriction is passed.
            return GetDBMetaDataCollection("DataTypes", false);
        }

        internal DataTable GetTable()
        {
            // Restricted by GetRestriction, so set TableName first to look up one table.
            return GetDBMetaDataCollection("Tables", true);
        }

        /// <summary>
        /// Queries information_schema directly instead of the Columns collection; the using
        /// declaration disposes the command when the method returns.
        /// </summary>
        internal DataTable GetColumnsForMySQL()
        {
            using DbCommand command = mDbConnection.CreateCommand();
            command.CommandText = MYSQL_COLUMNSCHEMA_QUERY.Replace("%1", EscapeMySqlLiteral(TableName)).Replace("%2", EscapeMySqlLiteral(mDbConnection.Database));
            DataTable dataTable = new DataTable();
            dataTable.Load(command.ExecuteReader());
            return dataTable;
        }

        /// <summary>
        /// Doubles backslashes before single quotes, since MySQL reads backslash as an escape by
        /// default; null passes through.
        /// </summary>
        private static string EscapeMySqlLiteral(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// MySQL goes through the information_schema query; every other product uses the restricted
        /// Columns collection.
        /// </summary>
        internal DataTable GetColumns()
        {
            switch (mDBMSTypes)
            {
                case DBMSTypes.DBMSTypes_MySQL:
                    return GetColumnsForMySQL();
            }

            return GetDBMetaDataCollection("Columns", true);
        }

        /// <summary>
        /// Changes TableName, which later GetColumns calls will use. The table counts as existing
        /// when the restricted Tables collection returns at least one row.
        /// </summary>
        internal bool DoesTableExist(string tableName)
        {
            bool retVal = true;
            TableName = tableName;
            using (DataTable tableInfo = GetTable())
            {
                if (tableInfo.Rows.Count == 0)
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Names the column holding character length in a column schema table. MySQL and any
        /// non-ODBC provider use CHARACTER_MAXIMUM_LENGTH. ODBC uses LENGTH when a PRECISION column
        /// exists, else COLUMN_SIZE.
        /// </summary>
        internal string GetColNameForLengthCol(DataTable columnTable)
        {
            string lengthColName = string.Empty;
            if (mDBMSTypes == DBMSTypes.DBMSTypes_MySQL || !string.Equals(Provider, ODBCPROVIDER, StringComparison.InvariantCultureIgnoreCase))
            {
                lengthColName = "CHARACTER_MAXIMUM_LENGTH";
            }
            else if (columnTable.Columns.IndexOf("PRECISION") >= 0)
            {
                lengthColName = "LENGTH";
            }
            else
            {
                lengthColName = "COLUMN_SIZE";
            }
            return lengthColName;
        }
        /// <summary>
        /// Compares against full type names ignoring case, so System.Int32 or system.int32 match
        /// but the alias int does not; the set covers the integral types, decimal, double and
        /// float.
        /// </summary>
        internal bool IsManagedNumericType(string typeName)
        {
            bool retval = false;
            foreach (Type t in mManagedNumericTypes)
            {
                if (string.Equals(t.FullName, typeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Same test against System.String and System.Text.StringBuilder.
        /// </summary>
        internal bool IsManagedStringType(string typeName)
        {
            bool retval = false;
            foreach (Type t in mManagedStringTypes)
            {
                if (string.Equals(t.FullName, typeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    retval = true;
                }
            }
            return retval;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Exceptions while closing are swallowed so disposal does not throw; nulling the field
        /// makes a second call do nothing.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (mDbConnection != null)
                    {
                        mDbConnection.Dispose();
                        mDbConnection = null;
                    }
                }
                catch
                {
                }
            }
        }  // end function Dispose

        /// <summary>
        /// Runs once before the type is first used, so both lookup sets exist before any
        /// IsManagedNumericType or IsManagedStringType call.
        /// </summary>
        static MetaDataManager()
        {
            HashSet<Type> numericTypes = new HashSet<Type>();
            numericTypes.Add(typeof(byte));
            numericTypes.Add(typeof(sbyte));
            numericTypes.Add(typeof(UInt16));
            numericTypes.Add(typeof(UInt32));
            numericTypes.Add(typeof(UInt64));
            numericTypes.Add(typeof(Int16));
            numericTypes.Add(typeof(Int32));
            numericTypes.Add(typeof(Int64));
            numericTypes.Add(typeof(decimal));
            numericTypes.Add(typeof(double));
            numericTypes.Add(typeof(float));

            mManagedNumericTypes = numericTypes;

            HashSet<Type> stringTypes = new HashSet<Type>();
            stringTypes.Add(typeof(String));
            stringTypes.Add(typeof(StringBuilder));

            mManagedStringTypes = stringTypes;
        }

    }  // end class MetaDataManager
}  //end namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
