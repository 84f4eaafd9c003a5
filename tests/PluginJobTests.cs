/*
 * Drives the property loader plug-in through the host helpers the way the host calls it: discovery
 * and its information, the options object for each operation, export into a group table and a
 * property table, and import back into a sequence file. Export and import share the database that
 * Query reads, so each test writes into its own pair of table names from NewTableName. Each test
 * then checks rows with plain SQL after every step. In the import test the rows it expects to see
 * or miss depend on which files were exported before it.
 */
using System.Data;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using Xunit;
using static AldeLor.Tests.PluginHost;

namespace AldeLor.Tests
{
    /// <summary>
    /// Jobs 1 to 4: the plug-in as the host finds and calls it.
    /// </summary>
    public class PluginJobTests
    {
        /// <summary>
        /// Discovery must yield exactly one plug-in, and its information and override options are
        /// read into objects the test creates and the plug-in fills.
        /// </summary>
        [Fact]
        public void HostFindsThePluginAndReadsItsInformation()
        {
            IPropertyLoaderPlugins plugins = DiscoverPlugins();
            Assert.Equal(1, plugins.Count);
            IPropertyLoaderPlugin plugin = Assert.Single(plugins);

            PropertyLoaderPluginInfo info = new PropertyLoaderPluginInfo();
            plugin.GetPluginInformation(info);
            Assert.Equal("76806EE6-BD0D-41AE-A58B-B3809508C92B", info.Id);
            Assert.Equal(SourceType.Database, info.Type);
            Assert.Equal("Contoso Database", info.Description);
            Assert.Equal("Contoso Database(*.udl)", info.FormatDescription);
            Assert.Equal("PropertyLoader\\ViewDatabase.ico", info.IconName);

            OverrideOptions overrideOptions = new OverrideOptions();
            // The override options are asked for with null as the first argument, so all three
            // flags must come out set without any context.
            plugin.GetOverrideOption(null, overrideOptions);
            Assert.True(overrideOptions.SupportsViewSource && overrideOptions.SupportsAliases && overrideOptions.SupportsGroups);
        }

        [Theory]
        [InlineData(Operation.Import, "NI_PropertyLoaderDatabaseImportOptions")]
        [InlineData(Operation.Refresh, "NI_PropertyLoaderDatabaseImportOptions")]
        [InlineData(Operation.Export, "NI_PropertyLoaderDatabaseExportOptions")]
        public void OptionsObjectFollowsTheOperation(Operation operation, string typeName)
        {
            // Import and Refresh share the import options type while Export gets its own, and the
            // NotSame check requires a new object from each call rather than one handed out again.
            PropertyObject first = Plugin.GetPluginSpecificOptions(Context(operation, null));
            Assert.Equal(typeName, first.TypeName);
            Assert.NotSame(first, Plugin.GetPluginSpecificOptions(Context(operation, null)));
        }

        [Fact]
        public void ExportCreatesTablesThenUpdatesOrReplacesRows()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            // Each inner array is sequence, category, lookup and value; the group with the empty
            // ID goes to the default group, and an empty sequence marks a file-level property such
            // as FileGlobals.
            SequenceFileLoader loader = Loader("/seq/Power.seq",
                ("LIMITS", new[] { new[] { "MainSequence", "Locals", "Low", "1" }, new[] { "MainSequence", "Locals", "High", "2" } }),
                ("", new[] { new[] { "", "FileGlobals", "Channel", "ai0" } }));
            Export(loader, groups, properties);

            DataTable groupRows = Query($"SELECT GROUP_ID, NAME, DESCRIPTION FROM {groups} ORDER BY GROUP_ID");
            // Ordered by GROUP_ID, the default group's fixed ID comes before LIMITS, so it is row
            // 0 with the name '<DEFAULT GROUP>' and LIMITS is row 1.
            Assert.Equal(new[] { "AFA3E865-055E-4267-B1E6-13960E0112F45", "LIMITS" }, groupRows.Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal("Name of LIMITS", groupRows.Rows[1]["NAME"]);
            Assert.Equal("<DEFAULT GROUP>", groupRows.Rows[0]["NAME"]);
            string select = $"SELECT ID, GROUP_ID, SEQUENCE_FILE_NAME, SEQUENCE_NAME, CATEGORY, PROPERTY_LOOKUP, VALUE FROM {properties} ORDER BY PROPERTY_LOOKUP";
            DataTable rows = Query(select);
            // Ordering by PROPERTY_LOOKUP makes row 0 Channel and row 1 High, and the file column
            // holds the name without folder or extension, so '/seq/Power.seq' is stored as
            // 'Power'.
            Assert.Equal(new[] { "Channel=ai0", "High=2", "Low=1" }, rows.Rows.Cast<DataRow>().Select(r => r["PROPERTY_LOOKUP"] + "=" + r["VALUE"]));
            Assert.All(rows.Rows.Cast<DataRow>(), r => Assert.Equal("Power", r["SEQUENCE_FILE_NAME"]));
            Assert.Equal("MainSequence", rows.Rows[1]["SEQUENCE_NAME"]);
            Assert.Equal("AFA3E865-055E-4267-B1E6-13960E0112F45", rows.Rows[0]["GROUP_ID"]);

            // Without OverwriteExistingRecord a changed value is updated in its own row.
            loader.SequenceFile.SetPropertyValue("MainSequence", "Locals", "High", "3");
            Export(loader, groups, properties);
            DataTable updated = Query(select);
            Assert.Equal(3, updated.Rows.Count);
            Assert.Equal("3", updated.Rows[1]["VALUE"]);
            // An unchanged ID and a count still at 3 show that High was updated in its own row,
            // with no second row inserted beside it.
            Assert.Equal(rows.Rows[1]["ID"], updated.Rows[1]["ID"]);

            // With it the group's rows are deleted and written anew.
            Export(loader, groups, properties, overwrite: true);
            DataTable replaced = Query(select);
            Assert.Equal(3, replaced.Rows.Count);
            // Row 1 is still High because of the lookup order, and its new ID shows the row was
            // inserted again while keeping the value 3 set above.
            Assert.NotEqual(updated.Rows[1]["ID"], replaced.Rows[1]["ID"]);
            Assert.Equal("3", replaced.Rows[1]["VALUE"]);
        }

        [Fact]
        public void ImportBringsTheFilesRowsGroupByGroup()
        {
            string groups = NewTableName("G"), properties = NewTableName("P");
            Export(Loader("/seq/Power.seq",
                ("LIMITS", new[] { new[] { "MainSequence", "Locals", "Low", "1" }, new[] { "MainSequence", "Locals", "High", "2" } }),
                ("SETTINGS", new[] { new[] { "", "FileGlobals", "Channel", "ai0" } }),
                ("", new[] { new[] { "MainSequence", "Locals", "Loose", "3" } })), groups, properties);
            // Without the sequence file column the row applies to every file.
            Export(Loader("/seq/Shared.seq", ("SHARED", new[] { new[] { "", "StationGlobals", "Operator", "anyone" } })), groups, properties, optionalColumns: 1);
            // Other.seq also writes group LIMITS but for another file, so its Low of 99 must not
            // reach Power, and the asserts below still read Low as 1.
            Export(Loader("/seq/Other.seq", ("LIMITS", new[] { new[] { "MainSequence", "Locals", "Low", "99" } })), groups, properties);

            // The target lies in another folder but has the same file name, so rows are matched on
            // 'Power' alone, not on the full path.
            SequenceFileLoader target = new SequenceFileLoader(new SequenceFile("/elsewhere/Power.seq"));
            PropertyLoaderContext context = Context(Operation.Import, target.SequenceFile);
            // The out value is discarded; results are read only from the loader's sequence file
            // and its groups.
            Plugin.Import(context, target, new ImportOptions(), Options(context, groups, properties), out _);

            SequenceFile file = target.SequenceFile;
            Assert.Equal("1", file.GetPropertyValue("MainSequence", "Locals", "Low"));
            Assert.Equal("2", file.GetPropertyValue("MainSequence", "Locals", "High"));
            Assert.Equal("ai0", file.GetPropertyValue("", "FileGlobals", "Channel"));
            Assert.Equal("anyone", file.GetPropertyValue("", "StationGlobals", "Operator"));
            Assert.Equal("3", file.GetPropertyValue("MainSequence", "Locals", "Loose"));
            // SHARED is listed because its row carries no file name and so matches Power, while
            // Other.seq contributes no row to this file.
            Assert.Equal(new[] { "AFA3E865-055E-4267-B1E6-13960E0112F45", "LIMITS", "SETTINGS", "SHARED" }, target.PropertyLoaderGroups.Select(g => g.ID));
            PropertyLoaderGroup defaultGroup = target.PropertyLoaderGroups[0], limits = target.PropertyLoaderGroups[1];
            Assert.Equal(("<DEFAULT GROUP>", "This group is used to store properties which don't exist in any group"), (defaultGroup.Name, defaultGroup.Description));
            Assert.Equal(("Name of LIMITS", "About LIMITS"), (limits.Name, limits.Description));
            // The properties keep the order Low, High in which they were exported, not the
            // alphabetical order of their lookups.
            Assert.Equal(new[] { "Low", "High" }, limits.Properties.Select(p => p.PropertyLookup));

            // A filter narrows the rows.
            SequenceFileLoader filtered = new SequenceFileLoader(new SequenceFile("/seq/Power.seq"));
            context = Context(Operation.Import, filtered.SequenceFile);
            // The filter PROPERTY_LOOKUP = High keeps one row, so Low stays unset (null) and
            // LIMITS is the only group created.
            Plugin.Import(context, filtered, new ImportOptions(), Options(context, groups, properties, ("PROPERTY_LOOKUP", "High")), out _);
            Assert.Equal("2", filtered.SequenceFile.GetPropertyValue("MainSequence", "Locals", "High"));
            Assert.Null(filtered.SequenceFile.GetPropertyValue("MainSequence", "Locals", "Low"));
            Assert.Equal("LIMITS", Assert.Single(filtered.PropertyLoaderGroups).ID);
        }
    }
}
