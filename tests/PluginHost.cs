/*
 * Test helpers that stand in for the host: they build one connection string and one Engine for
 * every test, find the single plug-in through MEF when the class is first used, and hand the tests
 * contexts, plug-in options, loaders and direct ODBC queries. A test usually builds a Loader, runs
 * Export into tables named by NewTableName, then checks the rows with Query or builds a fresh
 * Context and Options for Import. Options starts from the plug-in's own defaults and overrides
 * only the table names and, when pairs are passed, the filter.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.AldeLor;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace AldeLor.Tests
{
    /// <summary>
    /// Does the host's part for the tests: finds the plug-in through MEF and calls it with a
    /// context, options and a sequence file loader, against the database that scripts/start-db.sh
    /// starts (or the one PROPERTY_LOADER_CONNECTION_STRING names).
    /// </summary>
    internal static class PluginHost
    {
        /// <summary>
        /// The environment variable wins, so the tests can run against another database without
        /// rebuilding.
        /// </summary>
        internal static readonly string ConnectionString = Environment.GetEnvironmentVariable("PROPERTY_LOADER_CONNECTION_STRING")
            ?? "Driver={MariaDB Unicode};Server=127.0.0.1;Port=33306;Database=propertyloader;Uid=loader;Pwd=loader;";

        /// <summary>
        /// Shared by every context; constructing it reads the *.ini resource files from the program
        /// folder and registers the ODBC provider factory.
        /// </summary>
        internal static readonly Engine HostEngine = new Engine();

        internal static IPropertyLoaderPlugins DiscoverPlugins()
        {
            // Scans the folder holding the plug-in assembly itself, so discovery does not depend
            // on the test runner's working directory.
            string folder = Path.GetDirectoryName(typeof(NIPropertyLoaderDatabasePlugins).Assembly.Location);
            using CompositionContainer container = new CompositionContainer(new DirectoryCatalog(folder, "AldeLor.dll"));
            return container.GetExportedValue<IPropertyLoaderPlugins>();
        }

        /// <summary>
        /// Single throws unless the exported collection holds exactly one plug-in.
        /// </summary>
        internal static readonly IPropertyLoaderPlugin Plugin = DiscoverPlugins().Single();

        /// <summary>
        /// A table name of its own for each test, so that tests running side by side don't meet.
        /// </summary>
        internal static string NewTableName(string prefix)
        {
            // The "N" format gives 32 hex digits without hyphens; ten of them keep a name such as
            // prefix "GROUPS" at 17 characters.
            return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        internal static PropertyLoaderContext Context(Operation operation, SequenceFile file, string source = null)
        {
            // A null source falls back to ConnectionString; passing another source lets a test try
            // a different connection string.
            return new PropertyLoaderContext { Engine = HostEngine, Operation = operation, TargetSequenceFile = file, SourceLocation = source ?? ConnectionString };
        }

        internal static PropertyObject Options(PropertyLoaderContext context, string groupTable, string propertyTable, params (string Column, string Value)[] filter)
        {
            // The plug-in's default options come first, so every setting not overridden below
            // keeps its default.
            PropertyObject options = Plugin.GetPluginSpecificOptions(context);
            options.SetValString("GroupTableName", 0, groupTable);
            options.SetValString("PropertyTableName", 0, propertyTable);
            // With no pairs the Filter value is left as GetPluginSpecificOptions returned it.
            if (filter.Length > 0)
            {
                // SetNumElements fills the array with empty objects of this type, so each element
                // can take its ColumnName and ExpectedValue; two pairs give two elements.
                PropertyObject array = HostEngine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, true, "NI_PropertyLoaderDatabaseFilter", 0);
                array.SetNumElements(filter.Length, 0);
                for (int i = 0; i < filter.Length; i++)
                {
                    array.GetPropertyObjectByOffset(i, 0).SetValString("ColumnName", 0, filter[i].Column);
                    array.GetPropertyObjectByOffset(i, 0).SetValString("ExpectedValue", 0, filter[i].Value);
                }
                options.SetPropertyObject("Filter", 0, array);
            }
            return options;
        }

        /// <summary>
        /// A loader for a sequence file with one group per (id, properties) pair; each property is
        /// (sequence, category, lookup, value).
        /// </summary>
        internal static SequenceFileLoader Loader(string path, params (string Id, string[][] Properties)[] groups)
        {
            SequenceFileLoader loader = new SequenceFileLoader(new SequenceFile(path));
            foreach ((string id, string[][] properties) in groups)
            {
                // An id such as "LIMITS" gives the name "Name of LIMITS" and the description
                // "About LIMITS".
                PropertyLoaderGroup group = new PropertyLoaderGroup { ID = id, Name = "Name of " + id, Description = "About " + id };
                foreach (string[] p in properties)
                {
                    // Each property array needs four entries; the value p[3] goes only into the
                    // sequence file, and the item itself carries no Value.
                    group.Properties.Add(new PropertyItem { Sequence = p[0], Category = p[1], PropertyLookup = p[2] });
                    loader.SequenceFile.SetPropertyValue(p[0], p[1], p[2], p[3]);
                }
                loader.PropertyLoaderGroups.Add(group);
            }
            return loader;
        }

        /// <summary>
        /// Exports the loader's groups with the given OptionalColumnsToExport bits.
        /// </summary>
        internal static void Export(SequenceFileLoader loader, string groupTable, string propertyTable, int optionalColumns = 5, bool overwrite = false)
        {
            PropertyLoaderContext context = Context(Operation.Export, loader.SequenceFile);
            PropertyObject options = Options(context, groupTable, propertyTable);
            // Set after Options so these values replace the plug-in's defaults; 5 matches the
            // example program.
            options.SetValNumber("OptionalColumnsToExport", 0, optionalColumns);
            options.SetValBoolean("OverwriteExistingRecord", 0, overwrite);
            // The export summary is discarded; tests check the tables instead.
            Plugin.Export(context, loader, new ExportOptions(), options, out _);
        }

        internal static DataTable Query(string sql)
        {
            using OdbcConnection connection = new OdbcConnection(ConnectionString);
            connection.Open();
            using OdbcCommand command = new OdbcCommand(sql, connection);
            DataTable table = new DataTable();
            // Load reads every row before the connection is disposed, so the returned table stays
            // usable afterwards.
            table.Load(command.ExecuteReader());
            return table;
        }
    }
}
