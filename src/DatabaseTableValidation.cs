using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// Checks that an existing table has exactly the expected column names, in the expected order,
    /// with the expected types. It throws InvalidDataException with a localised message on the
    /// first mismatch.
    /// </summary>
    static class DatabaseTableValidation
    {
        /// <summary>
        /// Method to Validate Table.
        /// </summary>
        /// <param name="metaDataManager">Specifies the metadata instance.</param>
        /// <param name="tableName">Specifies the table name.</param>
        /// <param name="tableType">Specifies the table type.</param>
        /// <param name="propertyLoaderContext">Specifies the PropperyLoaderContext <see cref="PropertyLoaderContext"/>.</param>
        internal static void ValidateTable(MetaDataManager metaDataManager, string tableName, TableType tableType, PropertyLoaderContext propertyLoaderContext)
        {
            metaDataManager.TableName = tableName;
            // A missing table is reported on every operation but Export, which creates its tables
            // before it validates them.
            if (!(metaDataManager.DoesTableExist(tableName)) && propertyLoaderContext.Operation != Operation.Export)
            {
                string errorMessage = ErrorStringHelper.GetErrorDescription(propertyLoaderContext.Engine, "TABLE_NOT_FOUND", tableName);
                throw new InvalidDataException(errorMessage);
            }
            using (DataTable columnTable = metaDataManager.GetColumns())
            {
                int columnCount = columnTable.Rows.Count;
                //There are only 3 group table columns and 7 property table columns.
                //If either the group table or the property table has any more or less columns than the expected columns they are erroneous
                if ((tableType == TableType.Group_Table && columnCount != 3)
                    || (tableType == TableType.Property_Table && columnCount != 7))
                {
                    string tableNameWithoutPrefix = tableType == TableType.Group_Table ? "Groups" : "Properties";
                    int tableColCount = tableType == TableType.Group_Table ? 3 : 7;
                    string errorMessage = ErrorStringHelper.GetErrorDescription(propertyLoaderContext.Engine, "TABLE_NUM_COL_INVALID", Convert.ToString(columnCount, CultureInfo.CurrentCulture), tableNameWithoutPrefix, tableName, Convert.ToString(tableColCount, CultureInfo.CurrentCulture));
                    throw new InvalidDataException(errorMessage);
                }
                using (DataTable dataTypeTable = metaDataManager.GetDataTypes())
                {
                    DBTableValidation(columnTable, dataTypeTable, tableType, metaDataManager, tableName, propertyLoaderContext.Engine);
                }
            }
        }

        /// <summary>
        /// Private Method to Verify the Database Table.
        /// </summary>
        /// <param name="columnTable">Specifies the Schema Information.</param>
        /// <param name="dataTypeTable">Specifies the DataType <see cref="DataTable"/>.</param>
        /// <param name="tableType">Specifies the type of table to be validated.</param>
        /// <param name="metaDataManager">Specifies the metadata manager <see cref="MetaDataManager"/></param>
        /// <param name="tableName">Specifies the database table name.</param>
        /// <param name="engine">Specifies the TestStand API Engine <see cref="Engine"/> object.</param>
        private static void DBTableValidation(DataTable columnTable, DataTable dataTypeTable, TableType tableType, MetaDataManager metaDataManager, string tableName, Engine engine)
        {
            int count = columnTable.Rows.Count;
            // ODBC schema data keeps the native type in SQLType, while the other providers use
            // NativeDataType.
            string nativeDataTypeColumnName = String.Equals(MetaDataManager.ODBCPROVIDER, metaDataManager.Provider, StringComparison.Ordinal) ? "SQLType" : "NativeDataType";
            int dataTypeColIndex = dataTypeTable.Columns.IndexOf("DataType");

            for (int i = 0; i < count; i++)
            {
                //The expected column order should be: GROUP_ID, NAME, DESCRIPTION for the group table and ID, GROUP_ID, SEQUENCE_FILE_NAME, SEQUENCE_NAME, CATEGORY, PROPERTY_LOOKUP, VALUE for the property table.
                int columnPosition = Convert.ToInt32(columnTable.Rows[i]["ORDINAL_POSITION"], CultureInfo.InvariantCulture) - 1;

                string columnName = columnTable.Rows[i]["COLUMN_NAME"].ToString();
                // An out-of-range position maps to an empty expected name, so any real column name
                // fails here.
                if (!MiscUtil.StringEqualsIgnoreCase(columnName, GetDefaultColumnName(tableType, columnPosition)))
                {
                    string errorMessage = ErrorStringHelper.GetErrorDescription(engine, "TABLE_UNEXPECTED_COL", columnName, Convert.ToString(columnPosition, CultureInfo.CurrentCulture), GetDefaultColumnName(tableType, columnPosition));
                    throw new InvalidDataException(errorMessage);
                }

                // MySQL reports DATA_TYPE as a type name string and is checked by name. Other
                // databases report a numeric code, which is looked up in the provider's type
                // table.
                if (!(metaDataManager.DatabaseType != DBMSTypes.DBMSTypes_MySQL && IsDBColumnTypeCorrect(metaDataManager, dataTypeTable, tableType, columnPosition, nativeDataTypeColumnName, Convert.ToInt32(columnTable.Rows[i]["DATA_TYPE"], CultureInfo.InvariantCulture), dataTypeColIndex))
                    && !(metaDataManager.DatabaseType == DBMSTypes.DBMSTypes_MySQL && IsMySQLColumnTypeCorrect(tableType, columnPosition, Convert.ToString(columnTable.Rows[i]["DATA_TYPE"], CultureInfo.InvariantCulture))))
                {
                    string msg = tableType == TableType.Group_Table ? "Groups" : "Properties";
                    string errorMessage = ErrorStringHelper.GetErrorDescription(engine, "TABLE_COL_UNEXPECTED_TYPE", columnName, msg, tableName);
                    throw new InvalidDataException(errorMessage);
                }

                string columnLengthColName = metaDataManager.GetColNameForLengthCol(columnTable);

                // Verify the group id column of the group table is of string type with variable length.
                if (columnPosition == 0 && tableType == TableType.Group_Table && Convert.ToInt32(columnTable.Rows[i][columnLengthColName], CultureInfo.InvariantCulture) <= 0)
                {
                    string errorMessage = ErrorStringHelper.GetErrorDescription(engine, "GROUP_ID_COL_VAR_SIZE", tableName);
                    throw new InvalidDataException(errorMessage);
                }
            }
        }

        /// <summary>
        /// Method to Get Default Column Name
        /// </summary>
        /// <param name="tableType">Specifies the table type.</param>
        /// <param name="columnPosition">Specifies the column position.</param>
        /// <returns>Returns the default column name.</returns>
        private static string GetDefaultColumnName(TableType tableType, long columnPosition)
        {
            string defaultColumName = "";

            if (tableType == TableType.Group_Table)
            {
                switch (columnPosition)
                {
                    case DatabasePluginConstants.GROUP_TABLE_ID:
                        defaultColumName = DatabasePluginConstants.GroupTable_ID;
                        break;
                    case DatabasePluginConstants.GROUP_TABLE_NAME:
                        defaultColumName = DatabasePluginConstants.GroupTable_Name;
                        break;
                    case DatabasePluginConstants.GROUP_TABLE_DESC:
                        defaultColumName = DatabasePluginConstants.GroupTable_DESC;
                        break;
                }
            }
            else if (tableType == TableType.Property_Table)
            {
                switch (columnPosition)
                {
                    case DatabasePluginConstants.ID:
                        defaultColumName = DatabasePluginConstants.PropertyTable_ID;
                        break;
                    case DatabasePluginConstants.GROUP_ID:
                        defaultColumName = DatabasePluginConstants.PropertyTable_GroupId;
                        break;
                    case DatabasePluginConstants.SEQUENCE_FILE_NAME:
                        defaultColumName = DatabasePluginConstants.PropertyTable_SeqFileName;
                        break;
                    case DatabasePluginConstants.SEQUENCE_NAME:
                        defaultColumName = DatabasePluginConstants.PropertyTable_SeqName;
                        break;
                    case DatabasePluginConstants.CATEGORY:
                        defaultColumName = DatabasePluginConstants.PropertyTable_Category;
                        break;
                    case DatabasePluginConstants.PROPERTY_LOOKUP:
                        defaultColumName = DatabasePluginConstants.PropertyTable_PropertyLookup;
                        break;
                    case DatabasePluginConstants.VALUE:
                        defaultColumName = DatabasePluginConstants.PropertyTable_Value;
                        break;
                }
            }
            return defaultColumName;
        }

        /// <summary>
        /// Method to Confirm the MySQL Column Type is Correct.
        /// </summary>
        /// <param name="tableType">Specifies the table type.</param>
        /// <param name="position">Specifies the column position.</param>
        /// <param name="dataType">Specifies the table data type</param>
        /// <returns>Returns true if the data type is correct.</returns>
        private static bool IsMySQLColumnTypeCorrect(TableType tableType, long position, string dataType)
        {
            bool isColumnTypeCorrect = false;
            if (tableType == TableType.Group_Table)
            {
                if (MiscUtil.StringEqualsIgnoreCase(dataType, "VARCHAR") || MiscUtil.StringEqualsIgnoreCase(dataType, "LONGTEXT"))
                {
                    isColumnTypeCorrect = true;
                }
            }
            else
            {
                if (position != 0)
                {
                    if (MiscUtil.StringEqualsIgnoreCase("Varchar", dataType) || MiscUtil.StringEqualsIgnoreCase("LongText", dataType))
                    {
                        isColumnTypeCorrect = true;
                    }
                }
                else
                {
                    if (MiscUtil.StringEqualsIgnoreCase("Int", dataType) && position == 0)
                    {
                        isColumnTypeCorrect = true;
                    }
                    else
                    {
                        isColumnTypeCorrect = false;
                    }
                }
            }
            return isColumnTypeCorrect;
        }

        /// <summary>
        /// Method to Confirm the Column Type and Position is Correct.
        /// </summary>
        /// <param name="metaDataManager">Specifies the MetaData <see cref="MetaDataManager"/>.</param>
        /// <param name="dataTypeTable">Specifies the dataTypeTable information <see cref="DataTable"/>.</param>
        /// <param name="tableType">Specifies the table type.</param>
        /// <param name="position">Specifies the column position.</param>
        /// <param name="nativeDataTypeColumnName">Specifies the native column name.</param>
        /// <param name="dataType">Specifies the table data type</param>
        /// <param name="dataTypeColIndex">Specifies the column index</param>
        /// <returns>Returns true if the data type and position are correct.</returns>
        private static bool IsDBColumnTypeCorrect(MetaDataManager metaDataManager, DataTable dataTypeTable, TableType tableType, long position, string nativeDataTypeColumnName, int dataType, int dataTypeColIndex)
        {
            bool isColumnTypeCorrect = false;

            // Builds a DataTable.Select expression that matches the native type code as text, for
            // example NativeDataType = '202'.
            string filterExpr = nativeDataTypeColumnName + " = '" + dataType.ToString() + "'";
            DataRow[] dataRow = dataTypeTable.Select(filterExpr);
            if (dataRow == null || dataRow.Length == 0)
            {
                // When the provider's type table has no row for this code, the check falls back to
                // the fixed per-provider code lists.
                isColumnTypeCorrect = IsDBColumnTypeCorrect(metaDataManager, tableType, position, dataType);
            }
            else
            {
                // The filterExpr may return multiple data types because multiple data types
                // in the driver may "Map" to the same native data type.
                int matchingDataTypesCount = dataRow.Length;
                // Stops at the first matching row that is acceptable.
                for (int k = 0; k < matchingDataTypesCount && !isColumnTypeCorrect; k++)
                {
                    DataRow dr = dataRow[k];
                    string dataSource = dr.ItemArray[dataTypeColIndex].ToString();

                    // The first column {ID} of the property table has to be numeric.
                    if (position == 0
                        && tableType == TableType.Property_Table
                        && metaDataManager.IsManagedNumericType(dataSource))
                    {
                        isColumnTypeCorrect = true;
                    }
                    // All other columns in both the tables(group and property) should be of type string.
                    else if (!(position == 0 && tableType == TableType.Property_Table)
                        && metaDataManager.IsManagedStringType(dataSource))
                    {
                        isColumnTypeCorrect = true;
                    }
                }
            }

            return isColumnTypeCorrect;
        }

        /// <summary>
        /// Method to Confirm the Column Type and Position is Correct.
        /// </summary>
        /// <param name="metaDataManager">Specifies the MetaData <see cref="MetaDataManager"/>.</param>
        /// <param name="tableType">Specifies the table type.</param>
        /// <param name="position">Specifies the column position.</param>
        /// <param name="dataType">Specifies the table data type</param>
        /// <returns>Returns true if the data type and position are correct.</returns>
        private static bool IsDBColumnTypeCorrect(MetaDataManager metaDataManager, TableType tableType, long position, int dataType)
        {
            bool isColumnTypeCorrect = false;

            if (MiscUtil.StringEqualsIgnoreCase(metaDataManager.Provider, MetaDataManager.OLEDBPROVIDER))
            {
                if (position == 0 && tableType == TableType.Property_Table)
                {
                    // BigInt(20) TargetTypeI64 (not a supported DataType)
                    // Binary(128) TargetTypeI(3) - integer
                    // Binary(16) TargetTypeUI8 (not a supported DataType)
                    // Bit(1) TargetTypeBOOL (not a supported DataType)  // Checking below also.
                    // Byte(17) TargetTypeI8 (not a supported DataType)
                    // Currency(6) TargetTypeCY (not a supported DataType)
                    // Date/Time(7) TargetTypeDATE(5) - float
                    // Decimal(14) TargetTypeDECIMAL (not a supported DataType)
                    // Double(5) TargetTypeR8(5) - float
                    // GUID(72) TargetTypeGUID (not a supported DataType)
                    // Integer(3) TargetTypeI4(3) - integer
                    // Integer(3) TargetTypeNUMBER(3) - integer
                    // LongVarBinary(205) TargetTypeUNKNOWN (not a supported DataType)
                    // LongVarChar(201) TargetTypeCHARPTR(8) - string
                    // LongVarWChar(203) TargetTypeBSTR(8) - string
                    // Integer(19) TargetTypeUI4(19) - integer
                    // Single(4) TargetTypeR4(4) - float
                    // Unsigned TinyInt(16) TargetTypeU1(16) - integer
                    // VarBinary(204) TargetTypeUNKNOWN (not a supported DataType)
                    // VarChar(200) TargetTypeCHARPTR(8) - string
                    // VarWChar(202) TargetTypeBSTR(8) - string
                    // Wide Char(130) TargetTypeBSTR (8) DT_BSTR(8) - string
                    // WChar(130) TargetTypeBSTR (8) DT_STR(129) - string
                    // BLOB(201) TargetTypeCHARPTR (8) DT_BLOB(201) - string
                    // LongText(201) TargetTypeCHARPTR  (8) DT_TEXT(201) - string
                    if (dataType == 3 || // TargetTypeI(3) DB_INTEGER - 20, 19, 3
                        dataType == 4 || // TargetTypeR4(4) DB_SINGLE - 4
                        dataType == 131 || // TargetTypeDECIMAL(14) DB_NUMERIC  - 131
                        dataType == 20 || // TargetTypeI64(20) DB_BIGINT - 20
                        dataType == 14 || // TargetTypeCY(6) DB_DECIMAL - 14
                        dataType == 5 || // TargetTypeR8(5) DB_DOUBLE - 5
                        dataType == 2 || // TargetTypeI2(2) DB_SMALLINT - 2
                        dataType == 16 || // TargetTypeI1(16) DB_TINYINT - 16
                        dataType == 21 || // TargetTypeUI8(21) DB_UBIGINT - 21
                        dataType == 19 || // TargetTypeUI4(19) TargetTypeNUMBER(3) DB_UINTEGER - 19, 3
                        dataType == 18 || // TargetTypeUI2(18) DB_USMALLINT - 18
                        dataType == 17 || // TargetTypeUI1(17) DB_UTINYINT - 17
                        dataType == 139)  // TargetTypeNUMERIC(131) DB_VARNUMERIC - 139
                    {
                        isColumnTypeCorrect = true;
                    }
                }
                else
                {
                    // These are the OleDb codes accepted for string columns.
                    if (dataType == 201 || // DB_BLOB=201,TargetTypeCHARPTR(8),DT_TEXT(201), // TargetTypeBLOB CHAR - cannot be used on SQLServer
                        dataType == 200 || // TargetTypeCHARPTR(8) DB_CHAR - 200
                        dataType == 130 || // DT_STR(129), DT_WSTR(130) - No specific target type, TargetTypeCHARPTR(8) for BLOB(by default) and TargetTypeBSTR(8) for character types
                        dataType == 202 || // DB_VARCHAR - TargetTypeCHARPTR(8)
                        dataType == 203 || // DB_LONGVARCHAR - TargetTypeCHARPTR(8)
                        dataType == 129 || // DB_WCHAR - DT_STR(129) - TargetTypeBSTR(8)
                        dataType == 8)
                    {
                        isColumnTypeCorrect = true;
                    }
                }
            }
            else if (MiscUtil.StringEqualsIgnoreCase(metaDataManager.Provider, MetaDataManager.ODBCPROVIDER))
            {
                if (position == 0 && tableType == TableType.Property_Table)
                {
                    // Only the ODBC driver preserves the data type as not all of the ODBC driver's support data-conversion.
                    // Test against these only

                    if (dataType == 10 || // TargetTypeFLOAT(10) - SQL_FLOAT - 6	
                        dataType == 1 ||  // TargetTypeCHARPTR(1) - SQL_CHAR - 1
                        dataType == 6 ||  // TargetTypeDOUBLE(6) - SQL_DOUBLE - 8
                        dataType == 8 ||  // TargetTypeFLOAT(2) - SQL_DATE - 7
                        dataType == 7 ||  // TargetTypeDOUBLE(2) - SQL_DATETIME - 9
                        dataType == 14 || // TargetTypeDECIMAL_TO_DOUBLE(2) - SQL_DECIMAL - 3
                        dataType == 17 || // TargetTypeINTEGER(3) - SQL_INTEGER - 4
                        dataType == 20)   // TargetTypeBIG_INTEGER_TO_DOUBLE(2) - SQL_BIGINT  
                    {
                        isColumnTypeCorrect = true;
                    }
                }
                else
                {
                    // These are the ODBC codes accepted for string columns. They are compared with
                    // dataType as it comes in, without translation.
                    if (dataType == 11 || // TargetTypeVARCHAR(2) - SQL_WCHAR - -8
                        dataType == 12 || // TargetTypeDATETIME(1) - SQL_VARCHAR - -9
                        dataType == 13 || // TargetTypeDATETIME(1) - SQL_TYPE_TIME - 92
                        dataType == 18 || // TargetTypeNOT_SUPPORTED - SQL_TINYINT - -6
                        dataType == 22 || // TargetTypeNOT_SUPPORTED - SQL_WLONGVARCHAR - -10
                        dataType == 4     // TargetTypeCHARPTR(1) - SQL_VARBINARY - -3
                        )
                    {
                        isColumnTypeCorrect = true;
                    }
                }
            }
            return isColumnTypeCorrect;
        }

        /// <summary>
        /// Validates the FilterColumns.
        /// </summary>
        /// <param name="metaDataManager">Specifies the MetaDataManager <see cref="MetaDataManager"/>.</param>
        /// <param name="tableName">Specifies the table name.</param>
        /// <param name="propertyLoaderContext">Specifies the PropperyLoaderContext <see cref="PropertyLoaderContext"/>.</param>
        /// <param name="filterOptions">Specifies the FilterOptions.</param>
        internal static void ValidateFilterColumns(MetaDataManager metaDataManager, string tableName, PropertyLoaderContext propertyLoaderContext, LinkedList<List<string>> filterOptions)
        {
            if (filterOptions != null)
            {
                int numberOfFilterOptions = filterOptions.Count;
                if (numberOfFilterOptions != 0)
                {
                    List<string> columnNames = new List<string>();
                    metaDataManager.TableName = tableName;
                    using (DataTable dataTable = metaDataManager.GetColumns())
                    {
                        int count = dataTable.Rows.Count;
                        for (int i = 0; i < count; i++)
                        {
                            columnNames.Add(dataTable.Rows[i]["COLUMN_NAME"].ToString());
                        }

                        foreach (List<string> list in filterOptions)
                        {
                            string filterColumnName = list[0];
                            bool isPresent = false;
                            for (int i = 0; i < count; i++)
                            {
                                if (MiscUtil.StringEqualsIgnoreCase(filterColumnName, columnNames[i]))
                                {
                                    isPresent = true;
                                    break;
                                }
                            }
                            if (!isPresent)
                            {
                                string errorMessage = "";
                                if (string.IsNullOrEmpty(filterColumnName))
                                {
                                    errorMessage = ErrorStringHelper.GetErrorDescription(propertyLoaderContext.Engine, "COLUMN_NAME_EMPTY_FILTER");
                                }
                                else
                                {
                                    errorMessage = ErrorStringHelper.GetErrorDescription(propertyLoaderContext.Engine, "COLUMN_NAME_NOT_EXISTS_FILTER", filterColumnName, tableName);
                                }
                                throw new InvalidDataException(errorMessage);
                            }
                        }
                    }
                }
            }
        }
    }
}
