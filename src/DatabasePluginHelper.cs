/*
 * Lists the user tables reachable through a connection string. It opens a MetaDataManager, reads
 * one schema row per table, and keeps the names of rows whose type is TABLE. For Oracle it also
 * drops tables whose schema is in OracleSystemDatabases. Any failure is swallowed and an empty
 * list is returned instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    public static class DatabasePluginHelper
    {
        /// <summary>
        /// Schema names whose tables are hidden on Oracle; the LINQ Contains check against this
        /// array is exact and case-sensitive.
        /// </summary>
        internal static readonly string[] OracleSystemDatabases = { "", "APEX_040200", "APPQOSSYS", "AUDSYS", "CTXSYS", "DBSNMP", "DIP", "DVF", "DVSYS", "EXFSYS", "FLOWS_FILES", "GSMADMIN_INTERNAL",
                                                                    "GSMCATUSER", "GSMUSER", "LBACSYS", "MDDATA", "MDSYS", "OJVMSYS", "OLAPSYS", "ORACLE_OCM", "ORDDATA", "ORDPLUGINS", "ORDSYS",
                                                                    "OUTLN", "SI_INFORMTN_SCHEMA", "SPATIAL_CSW_ADMIN_USR", "SPATIAL_WFS_ADMIN_USR", "SYS", "SYSTEM", "SYSBACKUP", "SYSDG", "SYSKM", "SYSMAN", "WMSYS", "XDB" };
        /// <summary>
        /// Gets tables in the database.
        /// </summary>
        /// <param name="connectionString">Specifies the connection string of the database.</param>
        /// <param name="engine">Specifies the TestStand API Engine <see cref="Engine"/> object.</param>
        /// <returns>Returns the table name list.</returns>
        public static IList<string> GetTablesInDatabase(string connectionString, Engine engine)
        {
            // The same list is returned on success and on failure, so callers always get a
            // non-null list.
            List<string> tables = new List<string>();
            try
            {
                // A null or empty connection string returns the empty list without opening any
                // connection.
                if (!(string.IsNullOrEmpty(connectionString)))
                {
                    // The using block disposes the manager and its connection on normal exit and
                    // when an exception escapes into the catch.
                    using (MetaDataManager metaDataManager = new MetaDataManager(connectionString, DBConstants.CONNECTION_NAME, engine))
                    {
                        DataTable tablesTable = metaDataManager.GetTable();

                        int count = tablesTable.Rows.Count;
                        for (int i = 0; i < count; i++)
                        {
                            // Each schema row is expected to carry TABLE_NAME, TABLE_TYPE and, for
                            // Oracle, TABLE_SCHEMA; a missing column throws and empties the
                            // result.
                            string tableName = tablesTable.Rows[i]["TABLE_NAME"].ToString();
                            string tableType = tablesTable.Rows[i]["TABLE_TYPE"].ToString();

                            // The type match ignores case, so "table" and "TABLE" both pass, while
                            // rows of any other type, e.g. VIEW, are skipped.
                            if (MiscUtil.StringEqualsIgnoreCase(tableType, "TABLE"))
                            {
                                bool addTable = true;
                                // Remove Oracle's system tables
                                if (metaDataManager.DatabaseType == DBMSTypes.DBMSTypes_Oracle)
                                {
                                    string schemaName = tablesTable.Rows[i]["TABLE_SCHEMA"].ToString();
                                    // This filter applies only when the manager reports an Oracle
                                    // database; other databases keep every TABLE row.
                                    if (OracleSystemDatabases.Contains(schemaName))
                                    {
                                        addTable = false;
                                    }
                                }
                                if (addTable)
                                {
                                    tables.Add(tableName);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Eat the exeption
                tables.Clear();
            }

            // After any exception, names already added have been cleared, so callers never see a
            // partial list but also can't tell a failure from a database with no tables.
            return tables;
        }
    }
}
