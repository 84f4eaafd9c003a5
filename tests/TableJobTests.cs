/*
 * Exercises the plug-in's import validation, property listing, table listing and direct table work
 * against the test database. ValidateImport wraps the plug-in call so that a failure becomes its
 * InvalidDataException message and a pass becomes null, which lets theories compare error text
 * directly. CreateTables builds tables from hand-written column lists, so validation can be fed
 * tables the export would never make. GoodGroupColumns and GoodPropertyColumns give the passing
 * shape, and each theory changes one part of it. The processor test runs create, fill, read and
 * delete in one sequence, so each expected result depends on the steps before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.AldeLor;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using Xunit;
using static AldeLor.Tests.PluginHost;

namespace AldeLor.Tests
{
    /// <summary>
    /// Jobs 5, 6, 8 and 9: validating an import, listing importable properties, listing tables
    /// and working on the tables directly; then the option and table rules they rest on.
    /// </summary>
    public class TableJobTests
    {
        /// <summary>
        /// Three group columns and seven property columns in this order: validation counts them and
        /// compares names by position, so these lists are the shape that passes every table check.
        /// </summary>
        private const string GoodGroupColumns = "GROUP_ID VARCHAR(64) NOT NULL PRIMARY KEY, NAME VARCHAR(99), DESCRIPTION VARCHAR(99)";
        /// <summary>
        /// ID must be an integer and VALUE text: the theories below swap in VARCHAR(9) and DOUBLE
        /// and expect an unsupported type.
        /// </summary>
        private const string GoodPropertyColumns = "ID INT AUTO_INCREMENT PRIMARY KEY, GROUP_ID VARCHAR(64), SEQUENCE_FILE_NAME VARCHAR(255), "
            + "SEQUENCE_NAME VARCHAR(255), CATEGORY VARCHAR(99), PROPERTY_LOOKUP VARCHAR(99), VALUE VARCHAR(99)";

        /// <summary>
        /// Runs ValidateImport as the host does and gives the error text, or null when it passes.
        /// </summary>
        private static string ValidateImport(string groupTable, string propertyTable, Operation operation = Operation.Import,
            string source = null, params (string, string)[] filter)
        {
            // The loader is always for /seq/Power.seq; only the operation, source, table names and
            // filter change between calls.
            SequenceFileLoader loader = new SequenceFileLoader(new SequenceFile("/seq/Power.seq"));
            PropertyLoaderContext context = Context(operation, loader.SequenceFile, source);
            try
            {
                // Only InvalidDataException is caught, so any other exception fails the test
                // instead of being read as a message.
                Plugin.ValidateImport(context, loader, new ImportOptions(), Options(context, groupTable, propertyTable, filter));
                return null;
            }
            catch (InvalidDataException e)
            {
                return e.Message;
            }
        }

        private static (string Groups, string Properties) CreateTables(string groupColumns, string propertyColumns)
        {
            (string groups, string properties) = (NewTableName("G"), NewTableName("P"));
            // Raw SQL through Query is used so that the columns are exactly the given text, with
            // nothing added by the plug-in.
            Query($"CREATE TABLE {groups} ({groupColumns})");
            Query($"CREATE TABLE {properties} ({propertyColumns})");
            return (groups, properties);
        }

        [Fact]
        public void ValidateImportPassesTablesTheExportMade()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            Export(Loader("/seq/Power.seq"), groups, properties);
            // Tables made by Export must pass validation, which ties the export's table layout to
            // the validator's rules.
            Assert.Null(ValidateImport(groups, properties));
        }

        [Fact]
        public void ListingImportablePropertiesChangesNoFile()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            Export(Loader("/seq/Power.seq", ("LIMITS", new[] { new[] { "Main", "Locals", "Low", "1" }, new[] { "Main", "Locals", "High", "2" } })), groups, properties);
            Export(Loader("/seq/Other.seq", ("OTHER", new[] { new[] { "Main", "Locals", "Low", "9" } })), groups, properties);

            SequenceFile target = new SequenceFile("/seq/Power.seq");
            PropertyLoaderContext context = Context(Operation.Import, target);
            ImportPropertyItems items = new ImportPropertyItems();
            PropertySourceGroups sourceGroups = new PropertySourceGroups();
            // The filter VALUE = 2 leaves only High, since Other.seq's row is for another file;
            // the plug-in fills items and source groups, and the null read below shows the
            // sequence file was left unset.
            Plugin.GetImportPropertyItems(context, items, sourceGroups, new ImportOptions(), Options(context, groups, properties, ("VALUE", "2")));

            PropertyItem item = Assert.Single(items);
            Assert.Equal(("LIMITS", "Main", "Locals", "High", "2"), (item.GroupID, item.Sequence, item.Category, item.PropertyLookup, item.Value));
            Assert.Equal("Name of LIMITS", Assert.Single(sourceGroups).Name);
            Assert.Null(target.GetPropertyValue("Main", "Locals", "High"));
        }

        [Fact]
        public void TablesOfTheDatabaseAreListed()
        {
            (string groups, string properties) = CreateTables(GoodGroupColumns, GoodPropertyColumns);
            // The listing holds the tables of the database the connection string reaches, so both
            // tables just created must appear.
            IList<string> tables = DatabasePluginHelper.GetTablesInDatabase(ConnectionString, HostEngine);
            Assert.Contains(groups, tables);
            Assert.Contains(properties, tables);
            // With a wrong password the listing comes back empty rather than throwing, since
            // Assert.Empty is reached.
            Assert.Empty(DatabasePluginHelper.GetTablesInDatabase(ConnectionString.Replace("Pwd=", "Pwd=wrong"), HostEngine));
        }

        [Fact]
        public void ProcessorCreatesReadsAndDeletes()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            using (DBDataProcessor processor = new DBDataProcessor(ConnectionString, HostEngine))
            {
                processor.CreateTable(groups);
                // The second argument names the group table, so the group table is created first;
                // the pair then passes ValidateImport like tables made by an export.
                processor.CreateTable(properties, groups);
            }
            Assert.Null(ValidateImport(groups, properties));
            // A.seq writes group B before group A, and Z.seq adds one more row to group A, so
            // group A holds rows from two files.
            Export(Loader("/seq/A.seq", ("B", new[] { new[] { "", "FileGlobals", "b1", "1" } }), ("A", new[] { new[] { "", "FileGlobals", "a1", "2" }, new[] { "", "FileGlobals", "a2", "3" } })), groups, properties);
            Export(Loader("/seq/Z.seq", ("A", new[] { new[] { "", "FileGlobals", "z1", "4" } })), groups, properties);

            using DBDataProcessor dbDataProcessor = new DBDataProcessor(ConnectionString, HostEngine);
            // The test sorts the group IDs itself, descending, so B comes before A whatever order
            // the table returns.
            Assert.Equal(new[] { "B", "A" }, dbDataProcessor.GetGroupDataTable(groups).Rows.Cast<DataRow>().Select(r => (string)r["GROUP_ID"]).OrderByDescending(id => id));
            Func<DataTable, string> lookups = table => string.Join(",", table.Rows.Cast<DataRow>().Select(r => r["PROPERTY_LOOKUP"]));
            // Unfiltered, the rows are expected as a1, a2, z1, b1, with group A's rows before B's
            // although B was written first.
            Assert.Equal("a1,a2,z1,b1", lookups(dbDataProcessor.GetPropertyDataTable(properties, null)));
            LinkedList<List<string>> filter = new LinkedList<List<string>>();
            filter.AddLast(new List<string> { "SEQUENCE_FILE_NAME", "Z" });
            // Filtering SEQUENCE_FILE_NAME on Z leaves only z1, since '/seq/Z.seq' is stored as
            // 'Z'.
            Assert.Equal("z1", lookups(dbDataProcessor.GetPropertyDataTable(properties, filter)));

            // The arguments are value and column pairs, GROUP_ID = A and SEQUENCE_FILE_NAME = A,
            // so a1 and a2 are deleted while z1 stays because its file is Z.
            dbDataProcessor.DeletePropertiesFromTable(properties, "A", "GROUP_ID", "A", "SEQUENCE_FILE_NAME");
            Assert.Equal("z1,b1", lookups(dbDataProcessor.GetPropertyDataTable(properties, null)));

            // The data manager reads a query it was given without a refresh of its adapter.
            using DataManager dataManager = new DataManager(new DatabaseConnection(ConnectionString, "DefaullConnection", HostEngine), "`", "`");
            // Quote prefix and suffix are passed by hand, the query is configured before GetData,
            // and ORDER BY ID gives b1 before z1 because b1 was inserted earlier.
            dataManager.ConfigureSQLQuery($"SELECT PROPERTY_LOOKUP FROM {properties} ORDER BY ID");
            Assert.Equal("b1,z1", lookups(dataManager.GetData()));
        }

        /// <summary>
        /// Each case breaks one rule, and the messages show the order of the checks: connection
        /// string, then group table name, then properties table name, then filter columns;
        /// 'sequence_name' in lower case is rejected too, so the column check ignores case.
        /// </summary>
        [Theory]
        [InlineData("", "G", "P", "", "The connection string is empty.")]
        [InlineData(null, "", "P", "", "The group table name is empty.")]
        [InlineData(null, "G", "", "", "The properties table name is empty.")]
        [InlineData(null, "G", "P", "sequence_name", "A filter may not use the SEQUENCE_FILE_NAME or SEQUENCE_NAME column.")]
        [InlineData(null, "G", "P", "SEQUENCE_FILE_NAME", "A filter may not use the SEQUENCE_FILE_NAME or SEQUENCE_NAME column.")]
        public void OptionRulesRejectEmptyNamesAndSequenceFilters(string source, string groups, string properties, string filterColumn, string expected)
        {
            (string, string)[] filter = filterColumn.Length > 0 ? new[] { (filterColumn, "x") } : Array.Empty<(string, string)>();
            Assert.Equal(expected, ValidateImport(groups, properties, Operation.Import, source, filter));
        }

        [Fact]
        public void OptionalColumnsToExportIsABitMask()
        {
            PropertyLoaderContext context = Context(Operation.Export, null);
            PropertyObject options = Plugin.GetPluginSpecificOptions(context);
            // 5 is binary 101: bit 0 sets AddSequenceInformation, bit 1 (clear) AddTypeInformation
            // and bit 2 AddSequenceFileInformation, giving (true, false, true).
            options.SetValNumber("OptionalColumnsToExport", 0, 5);
            DatabasePluginOptions pluginOptions = new DatabasePluginOptions(context, options);
            Assert.Equal((true, false, true), (pluginOptions.AddSequenceInformation, pluginOptions.AddTypeInformation, pluginOptions.AddSequenceFileInformation));
        }

        [Fact]
        public void FilterColumnsMustExistAndBeNamed()
        {
            (string groups, string properties) = CreateTables(GoodGroupColumns, GoodPropertyColumns);
            // The message names the property table, so filter columns are checked against its
            // columns, and an empty column name gets its own message.
            Assert.Equal($"The filter column 'COLOUR' does not exist in the table '{properties}'.", ValidateImport(groups, properties, filter: ("COLOUR", "red")));
            Assert.Equal("A filter option has an empty column name.", ValidateImport(groups, properties, filter: ("", "red")));
        }

        [Fact]
        public void MissingTableIsReported()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            // With both tables missing the group table is reported, so it is checked before the
            // property table for Import and for Refresh alike.
            Assert.Equal($"The table '{groups}' was not found.", ValidateImport(groups, properties));
            Assert.Equal($"The table '{groups}' was not found.", ValidateImport(groups, properties, Operation.Refresh));
            // Export creates its tables before it validates them, so only their columns are counted.
            Assert.Equal($"0 columns were found in the Groups table '{groups}'; it must have 3.", ValidateImport(groups, properties, Operation.Export));
        }

        /// <summary>
        /// Each case breaks one rule: a column count (3 for groups, 7 for properties), a name out
        /// of place with a zero-based position (DESCRIPTION in slot 1 right after GROUP_ID), or an
        /// unsupported type; {G} and {P} are replaced with the real table names.
        /// </summary>
        [Theory]
        [InlineData("GROUP_ID VARCHAR(64) PRIMARY KEY, NAME VARCHAR(99)", GoodPropertyColumns,
            "2 columns were found in the Groups table '{G}'; it must have 3.")]
        [InlineData(GoodGroupColumns, "ID INT PRIMARY KEY, GROUP_ID VARCHAR(64)",
            "2 columns were found in the Properties table '{P}'; it must have 7.")]
        [InlineData("GROUP_ID VARCHAR(64) PRIMARY KEY, DESCRIPTION VARCHAR(99), NAME VARCHAR(99)", GoodPropertyColumns,
            "The column 'DESCRIPTION' at position 1 was expected to be 'NAME'.")]
        [InlineData("GROUP_ID VARCHAR(64) PRIMARY KEY, NAME INT, DESCRIPTION VARCHAR(99)", GoodPropertyColumns,
            "The column 'NAME' of the Groups table '{G}' has a type the plug-in does not support.")]
        [InlineData(GoodGroupColumns, "ID VARCHAR(9) PRIMARY KEY, GROUP_ID VARCHAR(64), SEQUENCE_FILE_NAME VARCHAR(255), SEQUENCE_NAME VARCHAR(255), CATEGORY VARCHAR(99), PROPERTY_LOOKUP VARCHAR(99), VALUE VARCHAR(99)",
            "The column 'ID' of the Properties table '{P}' has a type the plug-in does not support.")]
        [InlineData(GoodGroupColumns, "ID INT PRIMARY KEY, GROUP_ID VARCHAR(64), SEQUENCE_FILE_NAME VARCHAR(255), SEQUENCE_NAME VARCHAR(255), CATEGORY VARCHAR(99), PROPERTY_LOOKUP VARCHAR(99), VALUE DOUBLE",
            "The column 'VALUE' of the Properties table '{P}' has a type the plug-in does not support.")]
        public void TableValidationNamesTheFault(string groupColumns, string propertyColumns, string expected)
        {
            (string groups, string properties) = CreateTables(groupColumns, propertyColumns);
            Assert.Equal(expected.Replace("{G}", groups).Replace("{P}", properties), ValidateImport(groups, properties));
        }
    }
}
