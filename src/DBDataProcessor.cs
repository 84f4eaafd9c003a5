using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.Data;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// Wraps one database connection together with the query generator and data manager built on
    /// it. Each public call rewrites the generator's Filter, so one instance should not run calls
    /// concurrently.
    /// </summary>
    public class DBDataProcessor : IDisposable
    {
        #region Members

        DBQueryGenerator mDbQueryGenerator;
        DataManager mDataManager;
        DatabaseConnection mDatabaseConnection;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of <see cref="DBDataProcessor"/>
        /// </summary>
        /// <param name="connectionString">Specifies the connection string of the database.</param>
        /// <param name="engine">Specifies the TestStand API Engine <see cref="Engine"/> object.</param>
        public DBDataProcessor(string connectionString, Engine engine)
        {
            mDatabaseConnection = new DatabaseConnection(connectionString,DBConstants.CONNECTION_NAME,engine);
            mDbQueryGenerator = new DBQueryGenerator(mDatabaseConnection);
            // The data manager takes the identifier quote prefix and suffix from the generator, so
            // the generator has to be built first.
            mDataManager = new DataManager(mDatabaseConnection, mDbQueryGenerator.QuotePrefix, mDbQueryGenerator.QuoteSuffix);
        }

        /// <summary>
        /// Reuses the connection details already held by a MetaDataManager instead of parsing a
        /// connection string again.
        /// </summary>
        internal DBDataProcessor(MetaDataManager metaDataManager)
        {
            mDatabaseConnection = new DatabaseConnection(metaDataManager);
            mDbQueryGenerator = new DBQueryGenerator(mDatabaseConnection);
            mDataManager = new DataManager(mDatabaseConnection, mDbQueryGenerator.QuotePrefix, mDbQueryGenerator.QuoteSuffix);
        }
        #endregion

        #region Public Method

        /// <summary>
        /// Gets the datatable for the desired table.
        /// </summary>
        /// <param name="tableName">Specifies the table name.</param>
        /// <param name="filter">Specifies the filter conditiions.</param>
        /// <returns>Returns the datatable.</returns>
        public DataTable GetPropertyDataTable(string tableName, LinkedList<List<string>> filter)
        {
            // Filter is shared state on the generator. It has to be set before building the
            // statement, otherwise a filter left over from an earlier call would apply.
            mDbQueryGenerator.Filter = filter;
            string sqlString = mDbQueryGenerator.BuildSelectTableSQLStatement(tableName);

            // Add the order by clause to the select statement.
            sqlString = DBQueryGenerator.AddOrderByClauseToSelectStatement(sqlString, 2, 1);
            // Configure the query
            mDataManager.ConfigureSQLQuery(sqlString);
            // The adapter is refreshed after ConfigureSQLQuery so that GetData runs the new
            // statement and not the previous one.
            mDataManager.RefreshDataAdapter();           
            return mDataManager.GetData();
        }


        /// <summary>
        /// Fetches the sequence groups from the specified file
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable GetGroupDataTable(string tableName)
        {
            // The filter is cleared so the whole group table is read, whatever filter the previous
            // call left behind.
            mDbQueryGenerator.Filter = null;
            string sqlString = mDbQueryGenerator.BuildSelectTableSQLStatement(tableName);
            // Configure the query
            mDataManager.ConfigureSQLQuery(sqlString);
            mDataManager.RefreshDataAdapter();
            return mDataManager.GetData();
        }

        /// <summary>
        /// Deletes the properties attributed to a table
        /// </summary>
        /// <param name="tableName">The table name</param>
        /// <param name="GroupID">The group id</param>
        /// <param name="GroupIDColName">The group id column name</param>
        /// <param name="seqFileName">The sequence file name</param>
        /// <param name="seqFileColName">The sequence file column name</param>
        public void DeletePropertiesFromTable(string tableName, string GroupID, string GroupIDColName, string seqFileName, string seqFileColName)
        {
            // The filter is a list of [column, value] pairs. Here it holds two pairs: the group id
            // first, then the sequence file name.
            LinkedList<List<string>> list = new LinkedList<List<string>>();

            List<string> filterElement = new List<string>();
            filterElement.Add(GroupIDColName);
            filterElement.Add(GroupID);
            list.AddFirst(filterElement);


            filterElement=new List<string>();
            filterElement.Add(seqFileColName);
            if (seqFileName != null)
            {
                filterElement.Add(seqFileName);
            }
            else
            {
                // A null sequence file name is matched as an empty string, so this still builds a
                // two-element pair rather than a one-element one.
                filterElement.Add("");
            }
            list.AddLast(filterElement);
            // This replaces any earlier filter. The delete then affects only rows matching both
            // pairs.
            mDbQueryGenerator.Filter = list;

            string sqlString = mDbQueryGenerator.BuildClearTableSQLStatement(tableName);
            mDataManager.ExecuteDeleteCommand(sqlString);
        }


        /// <summary>
        /// Creates the group table in the database.
        /// </summary>
        /// <param name="tableName">Specifies the table name.</param>
        /// 
        public void CreateTable(string tableName)
        {
            // The one-argument overload creates a group table. The two-argument overload creates a
            // property table.
            string sqlString = mDbQueryGenerator.BuildCreateTableSQLStatement(tableName, TableType.Group_Table);
            // Configure the query
            mDataManager.ConfigureSQLQuery(sqlString);
            mDataManager.ExecuteSQLQuery();
        }

        /// <summary>
        /// Creates the  table in the database.
        /// </summary>
        /// <param name="propertyTableName">Specifies the property table name.</param>
        /// <param name="groupTableName">Specifies the group table name.</param>
        public void CreateTable(string propertyTableName, string groupTableName)
        {
            // GroupTableName has to be set before the statement is built, because the property
            // table's create statement is generated against the group table.
            mDbQueryGenerator.GroupTableName = groupTableName;
            string sqlString = mDbQueryGenerator.BuildCreateTableSQLStatement(propertyTableName, TableType.Property_Table);
            // Configure the query
            mDataManager.ConfigureSQLQuery(sqlString);
            mDataManager.ExecuteSQLQuery();

        }

        #endregion

        #region Internal Method

        /// <summary>
        /// Perform the updation of the data.
        /// </summary>
        /// <param name="dataTable">Specifies the new datatable to be updated.</param>
        /// <param name="tableName">Specifies the group table name.</param>
        ///<param name="tableType">Specifies the table type.</param>
        /// <returns>Returns true if data update is successful.</returns>
        internal bool UpdateData(DataTable dataTable, string tableName, TableType tableType)
        {
            // Both branches clear the filter and reselect the whole table before the update. The
            // property branch also orders by column 2.
            if (tableType == TableType.Group_Table)
            {
                mDbQueryGenerator.Filter = null;
                string sqlString = mDbQueryGenerator.BuildSelectTableSQLStatement(tableName);
                mDataManager.ConfigureSQLQuery(sqlString);
                mDataManager.RefreshDataAdapter();
            }
            else
            {
                mDbQueryGenerator.Filter = null;
                string sqlString = mDbQueryGenerator.BuildSelectTableSQLStatement(tableName);
                // Add the order by clause to the select statement.
                sqlString = DBQueryGenerator.AddOrderByClauseToSelectStatement(sqlString, 2);
                mDataManager.ConfigureSQLQuery(sqlString);
                mDataManager.RefreshDataAdapter();
            }
            // The adapter's select statement was just set from tableName, so the update is applied
            // against that table.
            return mDataManager.UpdateData(dataTable);
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Only managed members are released. The connection is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mDataManager != null)
                {
                    mDataManager.Dispose();
                    mDataManager = null;
                }
                mDbQueryGenerator = null;
            }
        }

        /// <summary>
        /// To implement the IDisposable interface Closes the DataAdapter, Dataset, and sql connection.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Stops a finaliser from running after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
