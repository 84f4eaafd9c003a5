/*
 * Builds the database plugin's settings from a property loader context and an optional TestStand
 * PropertyObject. The constructor applies defaults, takes the connection string from the context's
 * source location, lets any plugin-specific options present override the defaults, and then
 * validates. Validation throws InvalidDataException with engine-supplied text when the connection
 * string or a table name is empty, or when a filter targets the sequence file name or sequence
 * name column. Optional export columns are kept as a bit mask that the Add properties test, and
 * the class also produces export and import option objects that fix the decimal point to '.'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    public class DatabasePluginOptions
    {
        #region Private Properties

        /// <summary>
        /// Kept so ValidateOptions can reach the context's Engine to look up error text.
        /// </summary>
        private PropertyLoaderContext mPropertyLoaderContext;

        /// <summary>
        /// Bit mask of DatabaseOptionalColumnValues flags; e.g. 5 is 0x01|0x04, which makes
        /// AddSequenceInformation and AddSequenceFileInformation true and AddTypeInformation false.
        /// </summary>
        private long mOptionalInformations;

        /// <summary>
        /// Each entry is a two-item list, column name then expected value; it stays null when the
        /// options carry no Filter.
        /// </summary>
        private LinkedList<List<string>> mFilterOptions;
        #endregion

        #region Public Properties
        /// <summary>
        /// Set only from the defaults and the context's source location; the private setter keeps
        /// it that way.
        /// </summary>
        internal string ConnectionString { get; private set; }

        internal string GroupTableName { get; set; }

        internal string PropertiesTableName { get; set; }

        internal bool AddSequenceInformation
        {
            get
            {
                // Tests a single bit, so other bits set in the mask don't affect the result.
                return (mOptionalInformations & DatabaseOptionalColumnValues.Sequence) != 0x00;
            }
        }

        internal bool AddTypeInformation
        {
            get
            {
                return (mOptionalInformations & DatabaseOptionalColumnValues.Type) != 0x00;
            }
        }

        internal bool AddSequenceFileInformation
        {
            get
            {
                return (mOptionalInformations & DatabaseOptionalColumnValues.SequenceFile) != 0x00;
            }
        }

        /// <summary>
        /// Stays false unless an "OverwriteExistingRecord" option is present.
        /// </summary>
        internal bool OverwriteExistingRecords { get; set; }

        /// <summary>
        /// Returns the stored list itself, or null when no Filter option was read.
        /// </summary>
        internal LinkedList<List<string>> FilterOptions
        {
            get
            {
                return mFilterOptions;
            }
        }

        #endregion
        #region Constructor

        /// <summary>
        /// The order matters: defaults come first so that option reading only overrides values
        /// actually present, and validation runs last so it checks the final values.
        /// </summary>
        public DatabasePluginOptions(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions)
        {
            // Set defaults
            SetDefaultValues();

            mPropertyLoaderContext = propertyLoaderContext;

            // Read the Property Loader Context
            ReadPropertyLoaderContextData();

            // Read the PluginSpecificOptions PropertyObject
            if (pluginSpecificOptions != null)
            {
                // With no options object, the default table names and flags remain and no filter
                // is set.
                ReadPluginSpecificOption(pluginSpecificOptions);
            }

            // validate
            ValidateOptions();
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Category information is always on and the alias name column always off; sequence and
        /// type follow the mask.
        /// </summary>
        internal ExportPluginOptions GetExportPluginOptions()
        {
            ExportPluginOptions exportPluginOptions = new ExportPluginOptions();
            // Category
            exportPluginOptions.AddCategoryInformation = true;
            // Sequence
            exportPluginOptions.AddSequenceInformation = this.AddSequenceInformation;

            // Type
            exportPluginOptions.AddTypeInformation = this.AddTypeInformation;

            // Decimal Point
            exportPluginOptions.DecimalPoint = '.';

            // Flatten Property Loader File
            exportPluginOptions.FlattenPropertyLoaderFile = FlattenPropertyLoaderFile.BasedOnValueCount;

            // Use Alias Name Column
            exportPluginOptions.UseAliasNameColumn = false;
  
            return exportPluginOptions;
        }

        /// <summary>
        /// Static because it uses no instance state; only the decimal point is set.
        /// </summary>
        internal static ImportPluginOptions GetImportPluginOptions()
        {
            ImportPluginOptions importPluginOptions = new ImportPluginOptions();
            importPluginOptions.DecimalPoint = '.';
            return importPluginOptions;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Set the default values of the Database Plugin Options.
        /// </summary>
        private void SetDefaultValues()
        {
            ConnectionString = "";
            OverwriteExistingRecords = false;
            GroupTableName = DatabasePluginConstants.DEFAULT_GROUP_TABLE;
            PropertiesTableName = DatabasePluginConstants.DEFAULT_PROPERTIES_TABLE;
            // By default no optional columns are exported.
            mOptionalInformations = DatabaseOptionalColumnValues.None;
        }

        /// <summary>
        /// Read the PropertyLoaderContext to  pull important data from the loader.
        /// </summary>
        private void ReadPropertyLoaderContextData()
        {
            // The source location contains the ConnectionString aside from being the source location.
            ConnectionString = mPropertyLoaderContext.SourceLocation;

        }


        /// <summary>
        /// Reads the PluginSpecificOption PropertyObject passed in through the PropertLoaderContext.
        /// </summary>
        /// <param name="options">PluginSpecificOption PropertyObject</param>
        private void ReadPluginSpecificOption(PropertyObject options)
        {
            // Only read the options we know about, every one is optional.
            // This allows the options to come in any order, which will make them backwards and forwards
            // compatible.
            if (options.Exists("OptionalColumnsToExport", 0))
            {
                // GetValNumber yields a double and the cast truncates it, e.g. 6.0 becomes 6,
                // meaning Type plus SequenceFile.
                mOptionalInformations = (long)options.GetValNumber("OptionalColumnsToExport", 0);
            }
            if (options.Exists("OverwriteExistingRecord", 0))
            {
                OverwriteExistingRecords = options.GetValBoolean("OverwriteExistingRecord", 0);
            }
            if (options.Exists("GroupTableName", 0))
            {
                GroupTableName = options.GetValString("GroupTableName", 0);
            }

            // The property table option name comes from a shared constant, unlike the literal
            // names above.
            if (options.Exists(DatabasePluginConstants.PropertyTableNameLookup, 0))
            {
                PropertiesTableName = options.GetValString(DatabasePluginConstants.PropertyTableNameLookup, 0);
            }

            // Sneak In a read for the FilterOptions
            if (options.Exists("Filter", 0))
            {
                // A Filter with zero elements produces an empty, non-null list, which
                // ValidateOptions loops over without error.
                mFilterOptions = new LinkedList<List<string>>();

                int noOfElements = options.GetPropertyObject("Filter", 0).GetNumElements();

                string columnName;
                string columnValue;

                List<string> list;
                for (int i = 0; i < noOfElements; i++)
                {
                     list = new List<string>();
                    // Each element is read by offset and must hold ColumnName and ExpectedValue
                    // string properties; the Filter object is looked up again for each read.
                    columnName = options.GetPropertyObject("Filter", 0).GetPropertyObjectByOffset(i, 0).GetValString("ColumnName", 0);
                    columnValue = options.GetPropertyObject("Filter", 0).GetPropertyObjectByOffset(i, 0).GetValString("ExpectedValue", 0);
                    list.Add(columnName);
                    list.Add(columnValue);
                    mFilterOptions.AddLast(list);
                }
            }
        }


        /// <summary>
        /// Validates the options passed in.
        /// </summary>
        private void ValidateOptions()
        {
            // ConnectionString is Required
            if (string.IsNullOrEmpty(ConnectionString))
            {
                // Checks run in order (connection string, group table, properties table, filters),
                // and the first failure throws.
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_CONNECTION_STRING"));
            }

            // Groups Table Name is Required
            if (string.IsNullOrEmpty(GroupTableName))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_GROUPTABLE_NAME"));
            }

            // Properties Table Name is Required
            if (string.IsNullOrEmpty(PropertiesTableName))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_PROPERTIESTABLE_NAME"));
            }


            // Filters are checked only when a Filter option was read.
            if (mFilterOptions != null)
            {
                // Validating the Filter options
                foreach (List<string> list in mFilterOptions)
                {
                    // First() is the column name; because the match ignores case, a filter on
                    // either sequence column in any casing is rejected.
                    string columnName = list.First();
                    if ((MiscUtil.StringEqualsIgnoreCase(columnName, DatabasePluginConstants.PropertyTable_SeqFileName))
                        || (MiscUtil.StringEqualsIgnoreCase(columnName, DatabasePluginConstants.PropertyTable_SeqName)))
                    {
                      throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "INVALID_FILTER_OPTION"));
                    }
                }
            }
        }

        #endregion

        #region Subclasses

        /// <summary>
        /// Abstract so it is never instantiated; the constants are single bits meant to be combined
        /// with bitwise OR.
        /// </summary>
        private abstract class DatabaseOptionalColumnValues
        {
            internal const int None = 0x00;
            internal const int Sequence = 0x01;
            internal const int Type = 0x02;
            internal const int SequenceFile = 0x04;
        }

        #endregion


    }
}
