using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// Helper Class which allows plugin to make actual call to Database. It interacts with 
    /// Database and return or update the data into DataSet and DataTable
    /// </summary>
    class DataManager : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// DataManager object member holds the database connection object 
        /// </summary>
        private DbConnection mDBConnection;

        /// <summary>
        /// DataManager object member holds the adapter object 
        /// </summary>
        private DbDataAdapter mDataAdapter;

        /// <summary>
        /// DataManager object member holds object as Database commands are to be stored here
        /// </summary>
        private DbCommand mDbCommand;

        /// <summary>
        /// DataManager object member pointer to object which takes Select query and generates
        /// 	UPDATE 
        /// 	INSERT
        ///     DELETE
        /// </summary>
        private DbCommandBuilder mCommandBuilder;

        /// <summary>
        /// DataManager object member holds the SQL query to be executed 
        /// </summary>
        private string mSQLQuery;

        /// <summary>
        /// Store quote prefix. The reason for this variable is that we can create required Command Builder for the database driver used
        /// </summary>
        private string mQuotePrefix;

        /// <summary>
        /// Store quote suffix. The reason for this variable is that we can create required Command Builder for the database driver used
        /// </summary>
        private string mQuoteSuffix;

        /// <summary>
        /// Store database connection.
        /// </summary>
        private DatabaseConnection mDatabaseConnection;

        /// <summary>
        /// Store database connection properties.
        /// </summary>
        private DatabaseConnectionProperties mDatabaseConnectionProperties;
        #endregion

        #region Methods
        /// <summary>
        /// Constructor for the DataManager
        /// </summary>
        /// <param name="connection">Holds Database connection object</param>
        /// <param name="quotePrefix">Quote prefix for data adapter</param>
        /// <param name="quoteSuffix">Quote suffix for data adapter</param>
        internal DataManager(DatabaseConnection connection, string quotePrefix, string quoteSuffix)
        {
            mDatabaseConnection = connection;
            mDatabaseConnectionProperties = connection.ConnectionProperties;
            mQuoteSuffix = quoteSuffix;
            mQuotePrefix = quotePrefix;
            mDBConnection = connection.dbConnection;

            Initialize();
        }

        /// <summary>
        /// Creates the required objects for DataAdapter when all the required values are ready plugin can call actual Fill method.
        /// This has been kept separate from the constructor in case we want some refresh flow
        /// </summary>
        private void Initialize()
        {
            // The provider name selects the factory, so the adapter and the command builder always
            // match the connected provider.
            DbProviderFactory factory = DbProviderFactories.GetFactory(mDatabaseConnectionProperties.ProviderName);

            // Check if the connection is still open then fine if not then try to reconnect
            if (this.IsConnectionOpen() == false)
            {
                this.ReConnect();
            }

            // The single command object is reused as the select command. ConfigureSQLQuery must
            // set its text before GetData or ConfigureDataAdapter runs.
            mDbCommand = mDBConnection.CreateCommand();

            //Create the adapter object 
            mDataAdapter = factory.CreateDataAdapter();
            mDataAdapter.SelectCommand = mDbCommand;
        }

        /// <summary>
        /// Configure Data adapter with required properties 
        /// </summary>
        private void ConfigureDataAdapter()
        {
            // The command builder derives insert, update and delete statements from this select
            // command, so the query must be set first.
            mDataAdapter.SelectCommand = mDbCommand;
            DbProviderFactory factory = DbProviderFactories.GetFactory(mDatabaseConnectionProperties.ProviderName);

            try
            {
                // Create Command Builder to generate 
                //		UPDATE
                //		INSERT
                //		DELETE 
                mCommandBuilder = factory.CreateCommandBuilder();

                // Set the properties for Command Builder
                mCommandBuilder.DataAdapter = mDataAdapter;
                // The quote characters depend on the database driver and are used to wrap table
                // and column names in the generated statements.
                mCommandBuilder.QuotePrefix = mQuotePrefix;
                mCommandBuilder.QuoteSuffix = mQuoteSuffix;

                // get Insert, Update, Delete command
                mDataAdapter.InsertCommand = mCommandBuilder.GetInsertCommand();
                mDataAdapter.UpdateCommand = mCommandBuilder.GetUpdateCommand();
                mDataAdapter.DeleteCommand = mCommandBuilder.GetDeleteCommand();
            }
            catch (Exception ex)
            {
                // A partly built command builder is released so a later RefreshDataAdapter starts
                // clean.
                if (mCommandBuilder != null)
                {
                    mCommandBuilder.Dispose();
                    mCommandBuilder = null;
                }

                String msg = "Table not found or Table Schema is not supported by plugin\n";
                msg += Environment.NewLine + ex.Message;
                throw new DataException(msg);
            }
        }

        /// <summary>
        /// Refresh the Command builder object and Data adapter  
        /// </summary>
        internal void RefreshDataAdapter()
        {
            // The old builder is released before a new one is built for the current query.
            if (mCommandBuilder != null)
            {
                mCommandBuilder.Dispose();
                mCommandBuilder = null;
            }
            ConfigureDataAdapter();
        }

        internal DataTable GetData()
        {
            DataTable data = new DataTable();
            // The invariant culture keeps value parsing and comparison independent of the user's
            // regional settings.
            data.Locale = CultureInfo.InvariantCulture;

            try
            {
                mDataAdapter.Fill(data);
            }
            catch (DbException ex)
            {
                // get English error strings and combine with exception message
                string error = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine,
                    "ERROR_FETCHING_DATA", new Object[] { });

                string ErrorMsg = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine, "ERROR_MSG",
                    new Object[] { ex.Message });
                throw new System.ArgumentException(error + ErrorMsg);
            }
            catch (Exception ex)
            {
                // get English error strings and combine with exception message
                string error = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine,
                    "ERROR_FETCHING_DATA", new Object[] { });

                string ErrorMsg = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine, "ERROR_MSG",
                    new Object[] { ex.Message });
                throw new System.ArgumentException(error + ErrorMsg);
            }
            return data;
        }

        /// <summary>
        /// Update the data into DataTable
        /// </summary>
        /// <param name="data">holds Data table instance </param>
        internal bool UpdateData(DataTable data)
        {
            bool result = true;

            try
            {
                // GetChanges returns null when nothing changed, and then nothing is sent to the
                // database.
                DataTable modifiedData = data.GetChanges();

                // check if there is any modified data
                if (modifiedData != null)
                {
                    mDataAdapter.Update(modifiedData);

                    // call AcceptChanges to remove the modification info from data table
                    data.AcceptChanges();

                    // The result is true when there was nothing to update and false after changes
                    // were written.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                // get English error strings and combine with exception message
                string error = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine,
                    "ERROR_UPDATING_DATA", new Object[] { });

                string ErrorMsg = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine, "ERROR_MSG",
                    new Object[] { ex.Message });
                throw new System.ArgumentException(error + ErrorMsg);
            }

            return result;
        }

        internal void ExecuteDeleteCommand(string sql)
        {
            try
            {
                // This replaces the delete command the builder generated. A later
                // RefreshDataAdapter is needed to restore it.
                mDataAdapter.DeleteCommand = mDBConnection.CreateCommand();
                mDataAdapter.DeleteCommand.CommandText = sql;
                mDataAdapter.DeleteCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // get English error strings and combine with exception message
                string error = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine,
                    "ERROR_DELETING_DATA", new Object[] { });

                string ErrorMsg = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine, "ERROR_MSG",
                    new Object[] { ex.Message });
                throw new System.ArgumentException(error + ErrorMsg);
            }
        }


        /// <summary>
        /// Configure the sql query string in the Command Object
        /// </summary>
        internal void ConfigureSQLQuery(string sqlQuery)
        {
            mSQLQuery = sqlQuery;
            mDbCommand.CommandText = mSQLQuery;
            mDbCommand.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Execute the command to create required DB elements like tables
        /// </summary>
        internal void ExecuteSQLQuery()
        {
            try
            {
                // The reader is opened only to run the statement, and it is disposed at once. The
                // success path needs nothing else from it.
                DbDataReader dataReader = mDbCommand.ExecuteReader();
                dataReader.Dispose();
            }
            catch (Exception ex)
            {
                // get English error strings and combine with exception message
                string error = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine,
                    "ERROR_CREATING_TABLE", new Object[] { });

                string ErrorMsg = ErrorStringHelper.GetErrorDescription(this.mDatabaseConnection.Engine, "ERROR_MSG",
                    new Object[] { ex.Message });
                throw new System.ArgumentException(error + ErrorMsg);
            }
        }

        /// <summary>
        /// Validate the connection state
        /// </summary>
        private bool IsConnectionOpen()
        {
            // A null connection counts as closed. ReConnect then dereferences it and throws.
            return mDBConnection != null && mDBConnection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Method to connect to DB if the connection was lost due to any reason
        /// </summary>
        private void ReConnect()
        {
            mDBConnection.Open();
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Dispose of the internally held database objects.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization as we've already manually
            // dispoded of our resources.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Perform the logic for disposal of this instance
        /// All underlying classes are also called to Disposed
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Exceptions during disposal are swallowed so that one failing object does not stop
            // the rest from being released.
            if (disposing)
            {
                // safe resource disposal
                try
                {
                    if (mDbCommand != null)
                    {
                        mDbCommand.Dispose();
                        mDbCommand = null;
                    }

                    if (mDataAdapter != null)
                    {
                        mDataAdapter.Dispose();
                        mDataAdapter = null;
                    }

                    if (mDBConnection != null)
                    {
                        // The connection taken from the DatabaseConnection is closed and disposed
                        // here, so this DataManager must be disposed only after other users of
                        // that connection are finished with it.
                        mDBConnection.Close();
                        mDBConnection.Dispose();
                        mDBConnection = null;
                    }

                    if (mCommandBuilder != null)
                    {
                        mCommandBuilder.Dispose();
                        mCommandBuilder = null;
                    }
                }
                catch
                {
                    // Eat any exceptions here as they could not be recovered anyway.
                }
            }
        }

        #endregion
    }
}
