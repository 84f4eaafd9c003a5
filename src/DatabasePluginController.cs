using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// This class gathers all of the imported plugins together so that they can be passed on to the
    /// PropertyLoader.
    /// </summary>
    [Export(typeof(IPropertyLoaderPlugins))]
    public class NIPropertyLoaderDatabasePlugins : IPropertyLoaderPlugins
    {
        /// <summary>
        /// The collection always holds exactly one plugin, created in the constructor.
        /// </summary>
        private List<IPropertyLoaderPlugin> mPropertyLoaderDatabasePlugins = new List<IPropertyLoaderPlugin>();

        public NIPropertyLoaderDatabasePlugins()
        {
            IPropertyLoaderPlugin propertyLoaderDatabasePlugin = new NIPropertyLoaderDatabasePlugin();

            this.mPropertyLoaderDatabasePlugins.Add(propertyLoaderDatabasePlugin);
        }
        public int Count
        {
            get { return this.mPropertyLoaderDatabasePlugins.Count; }
        }

        public IEnumerator<IPropertyLoaderPlugin> GetEnumerator()
        {

            return this.mPropertyLoaderDatabasePlugins.GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.mPropertyLoaderDatabasePlugins.GetEnumerator();
        }
    }

    /// <summary>
    /// This class provides the methodology for importing, exporting and viewing of Database Source file
    /// </summary>
    partial class NIPropertyLoaderDatabasePlugin : IPropertyLoaderPlugin
    {
        #region Implementation of IPropertyLoader Plugin
        public NIPropertyLoaderDatabasePlugin()
        {
        }

        /// <summary>
        /// This method gets the plugin information that gets shown in the Property Loader
        /// plugin drop down combo box.
        /// </summary>
        /// <param name="pluginInformation">
        /// Encapsulated the plugin information that should be shown in the plugin drop down. Supplied by the
        /// Property Loader.
        /// </param>
        public void GetPluginInformation(PropertyLoaderPluginInfo pluginInformation)
        {
            if (pluginInformation == null)
                throw new ArgumentNullException("pluginInformation");

            // This ID identifies the plugin to the Property Loader, so it must stay the same from
            // one build to the next.
            pluginInformation.Id = "76806EE6-BD0D-41AE-A58B-B3809508C92B";
            pluginInformation.Type = SourceType.Database;

            pluginInformation.Description = "Contoso Database";
            pluginInformation.FormatDescription = "Contoso Database(*.udl)";
            pluginInformation.IconName = "PropertyLoader\\ViewDatabase.ico";

        }

        /// <summary>
        /// <para>
        /// Gets the plugin specific Property Loader options from the user during import or export.
        /// </para>
        /// <para>
        /// To add additional plugin specific options, add these options in this method.
        /// </para>
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Encapsulates all the information specific to the TestStand Engine. Supplied by the
        /// Property Loader.
        /// </param>
        /// <returns>
        /// Return the plugin specific options.
        /// Return a null, if no plugin specific options are provided.
        /// </returns>
        public PropertyObject GetPluginSpecificOptions(PropertyLoaderContext propertyLoaderContext)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            PropertyObject pluginSpecificOptions = null;

            // Refresh uses the same import options type as Import. Any other operation returns
            // null, meaning no plugin specific options.
            if ((propertyLoaderContext.Operation == Operation.Import) || (propertyLoaderContext.Operation == Operation.Refresh))
            {
                pluginSpecificOptions = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType,
                    false, "NI_PropertyLoaderDatabaseImportOptions", 0);

            }
            else if (propertyLoaderContext.Operation == Operation.Export)
            {
                pluginSpecificOptions = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType,
                    false, "NI_PropertyLoaderDatabaseExportOptions", 0);
            }

            return pluginSpecificOptions;
        }

        /// <summary>
        /// Gets the support to be provided to the user by Property Loader.
        /// These enum flags have to be Or'ed with a propertyLoaderOverrideOptions
        /// ie propertyLoaderOverrideOptions |= OverrideOption.SupportsViewSource
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="propertyLoaderOverrideOptions">
        /// Encapsulated the info about various options to be provided to user by Property Loader.
        /// Supplied by the Property Loader.
        /// It tells the Property Loader that this plugin supports the named overridable operations. If this
        /// plugin returns false for one of these options, then the Property Loader will do one of
        /// these things:
        /// 1) Open the source using an associated/registered application. This is used if a source
        /// file does not have its own Property Loader plugin (ex. Excel files).
        /// 2) Do nothing (i.e. Gray out the button). This is used when, for example, the Property
        /// Loader cannot show dependencies for a certain file type (Access) because most people would
        /// not have Microsoft Access installed on their machine and there is no supported way to parse
        /// the Access file using the Property Loader.
        /// </param>
        public void GetOverrideOption(PropertyLoaderContext propertyLoaderContext, OverrideOptions propertyLoaderOverrideOptions)
        {
            // Only the override options are checked for null, because the context is never read
            // here.
            if (propertyLoaderOverrideOptions == null)
                throw new ArgumentNullException("propertyLoaderOverrideOptions");

            // To implement the View button support..I mean to open the source file using an associated/registered application
            propertyLoaderOverrideOptions.SupportsViewSource = true;
            propertyLoaderOverrideOptions.SupportsAliases = true;
            propertyLoaderOverrideOptions.SupportsGroups = true;

        }

        /// <summary>
        /// The import function is called at the end of the import process. It populates the source location and
        /// other plugin specific option values. It is the responsibility of the plugin to process the
        /// Property Loader options, process the plugin specific options and then perform the import/refresh operation
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="sequenceFileLoader">
        /// Provides the catch functionality. Supplied by the Property Loader.
        /// </param>
        /// <param name="importOptions">
        /// Stores all information related to the base PropertyLoader import options. Supplied by the
        /// Property Loader.
        /// </param>
        /// <param name="pluginSpecificOptions">
        /// Stores all plugin-specific options (e.g. file to export or exists, table to export or existing 
        /// table, etc.). We use plugin-specific here because the possibility exists that some plugins may 
        /// not have any specific options to define.
        /// </param>
        /// <param name="importSummary">
        /// The summary for the import operation.
        /// </param>
        public void Import(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            ImportOptions importOptions, PropertyObject pluginSpecificOptions, out string importSummary)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            if (sequenceFileLoader == null)
                throw new ArgumentNullException("sequenceFileLoader");
            if (importOptions == null)
                throw new ArgumentNullException("importOptions");
            if (pluginSpecificOptions == null)
                throw new ArgumentNullException("pluginSpecificOptions");

            // The options are built from the user's plugin specific options. The processor is
            // given null source contents because the import writes into the sequence file itself.
            DatabasePluginOptions databasePluginOptions = new DatabasePluginOptions(propertyLoaderContext, pluginSpecificOptions);

            // The using block disposes the processor's data tables even when Import throws.
            using (DatabaseImportProcessor databaseImportProcessor = new DatabaseImportProcessor(propertyLoaderContext, sequenceFileLoader, null,
                databasePluginOptions, false))
            {

                databaseImportProcessor.Import();
            }
            // The summary is always empty.
            importSummary = "";
        }

        /// <summary>
        /// The export function is called at the end of the export process. It populates the source location and validates
        /// plugin specific option values. It is the responsibility of the plugin to process the
        /// Property Loader options, process the plugin specific options and then perform the export operation
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="sequenceFileLoader">
        /// Provides the catch functionality. Supplied by the Property Loader.
        /// </param>
        /// <param name="exportOptions">
        /// Stores all information related to the base PropertyLoader export options. Supplied by the
        /// Property Loader.
        /// </param>
        /// <param name="pluginSpecificOptions">
        /// Stores all the plugin specific options. We have these options as plugin specific because the
        /// possibility exists that some plugins may NOT have any specific options to define.
        /// </param>
        /// <param name="exportSummary">
        /// The summary for the export operation.
        /// </param>
        public void Export(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportOptions exportOptions,
            PropertyObject pluginSpecificOptions, out string exportSummary)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            if (sequenceFileLoader == null)
                throw new ArgumentNullException("sequenceFileLoader");
            if (exportOptions == null)
                throw new ArgumentNullException("exportOptions");
            if (pluginSpecificOptions == null)
                throw new ArgumentNullException("pluginSpecificOptions");

            DatabasePluginOptions databasePluginOptions = new DatabasePluginOptions(propertyLoaderContext, pluginSpecificOptions);

            using (DatabaseExportProcessor databaseExportProcessor = new DatabaseExportProcessor(propertyLoaderContext, sequenceFileLoader, databasePluginOptions))
            {

                databaseExportProcessor.Export();
            }
            exportSummary = "";

        }

        /// <summary>
        /// The validateImport method is called when the Property Loader import is done and the user has clicked
        /// on the Finish. The plugin should validate all the provided the Property Loader options, the
        /// plugin specific options. In this method the plugin MUST not start processing the import operation
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="sequenceFileLoader">
        /// Provides the catch functionality. Supplied by the Property Loader.
        /// </param>
        /// <param name="importOptions">
        /// Stores all information related to the base PropertyLoader import options. Supplied by the
        /// Property Loader.
        /// </param>
        /// <param name="pluginSpecificOptions">
        /// Stores all the plugin specific options. We have these options as plugin specific because the
        /// possibility exists that some plugins may NOT have any specific options to define.
        /// </param>
        public void ValidateImport(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            ImportOptions importOptions, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            if (sequenceFileLoader == null)
                throw new ArgumentNullException("sequenceFileLoader");
            if (importOptions == null)
                throw new ArgumentNullException("importOptions");
            if (pluginSpecificOptions == null)
                throw new ArgumentNullException("pluginSpecificOptions");

            // Validation goes through the same processor, so for Import or Export operations it
            // also loads both tables into memory before they are dropped.
            DatabasePluginOptions databasePluginOptions = new DatabasePluginOptions(propertyLoaderContext, pluginSpecificOptions);

            using (DatabaseImportProcessor databaseImportProcessor = new DatabaseImportProcessor(propertyLoaderContext, sequenceFileLoader,
                null, databasePluginOptions, false))
            {

                databaseImportProcessor.ValidateConfigurationSettings();
            }
            return;
        }


        /// <summary>
        /// This is an optional method for presenting a UI control to allow the user to select specific
        /// range of properties from a source file to import.
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="importPropertyItems">
        /// Stores all of the properties found from processing the plugin specific options.
        /// </param>
        /// <param name="propertySourceGroups">
        /// Stores all of the property groups found from processing the plugin specific options.
        /// </param>
        /// <param name="options">
        /// Stores all information related to the base PropertyLoader import options (replace, select).
        /// </param>
        /// <param name="pluginSpecificOptions">
        /// Stores all the plugin specific options. We have these options as plugin specific because the
        /// possibility exists that some plugins may NOT have any specific options to define.
        /// </param>
        public void GetImportPropertyItems(PropertyLoaderContext propertyLoaderContext,
            ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups,
            Options options, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            if (importPropertyItems == null)
                throw new ArgumentNullException("importPropertyItems");
            if (propertySourceGroups == null)
                throw new ArgumentNullException("propertySourceGroups");
            if (pluginSpecificOptions == null)
                throw new ArgumentNullException("pluginSpecificOptions");

            // Create a SourceContents class and populate it with the PropertyItems and PropertyItem
            // groups so that they can be processed by the data interpreter.
            SourceContents sourceContents = new SourceContents(importPropertyItems, propertySourceGroups);

            DatabasePluginOptions databasePluginOptions = new DatabasePluginOptions(propertyLoaderContext, pluginSpecificOptions);

            using (DatabaseImportProcessor databaseImportProcessor = new DatabaseImportProcessor(propertyLoaderContext, null,
                sourceContents, databasePluginOptions, false))
            {

                databaseImportProcessor.Import();
            }
        }

        /// <summary>
        /// This method will launch an appropriate application to view the sourceLocation.
        /// </summary>
        /// <param name="propertyLoaderContext">
        /// Stores all of the information about the TestStand platform (Engine, application type, the target 
        /// sequence filename, loaded directory, callback sequence names, etc.). Supplied by the Property 
        /// Loader.
        /// </param>
        /// <param name="pluginSpecificOptions">
        /// Stores all the plugin specific options. We have these options as plugin specific because the
        /// possibility exists that some plugins may NOT have any specific options to define.
        /// </param>
        public void ViewPropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
                throw new ArgumentNullException("propertyLoaderContext");
            if (pluginSpecificOptions == null)
                throw new ArgumentNullException("pluginSpecificOptions");

            string source = propertyLoaderContext.SourceLocation;
            // An empty source location means there is no connection string to give the viewer, so
            // the call stops before starting any process.
            if (string.IsNullOrEmpty(source))
            {
                string error = ErrorStringHelper.GetErrorDescription(propertyLoaderContext.Engine, "INVALID_CONNECTION_STRING", Array.Empty<Object>());
                throw new InvalidDataException(error);
            }

            // Get the table names to pass as arguments to the DatabaseView app
            string tableName = pluginSpecificOptions.GetValString(DatabasePluginConstants.PropertyTableNameLookup, 0);

            string connectionName = "Property Loader";
            // The values are wrapped in double quotes so that spaces stay inside one argument. A
            // double quote inside the values is not escaped.
            string arg1 = DatabasePluginConstants.ConnectionStringArgument + " \"" + source + "\"";
            string arg2 = DatabasePluginConstants.ConnectionNameArgument + " \"" + connectionName + "\"";
            string arg3 = "";

            // Without a table name the viewer opens with no table selected.
            if (!string.IsNullOrEmpty(tableName))
            {
                arg3 = DatabasePluginConstants.ViewTableArgument + " \"" + tableName + "\"";
            }

            string testStandPath = propertyLoaderContext.Engine.GetTestStandPath(TestStandPaths.TestStand);

            string appPath;
            // The 64-bit tools folder is used only for a developer build running in a 64-bit
            // process. Every other case uses Components\Tools.
            if (IsDevBuild(propertyLoaderContext.Engine) && Environment.Is64BitProcess)
            {
                appPath = Path.Combine(testStandPath, DatabasePluginConstants.DEV_64BIT_PATH, DatabasePluginConstants.DatabaseViewModuleName);
            }
            else
            {
                appPath = Path.Combine(testStandPath, DatabasePluginConstants.PATH, DatabasePluginConstants.DatabaseViewModuleName);
            }

            using (Process p = new Process())
            {

                p.StartInfo.FileName = appPath;
                // The arguments are joined with single spaces. arg3 comes last, so an empty table
                // name leaves only a trailing space.
                p.StartInfo.Arguments = arg1 + " " + arg2 + " " + DatabasePluginConstants.UseExistingArgument + " " + arg3;
                p.StartInfo.Arguments += MakeEnvironmentArg(propertyLoaderContext.Engine.GetEnvironmentPath());

                // The process is started and not waited for. Disposing it releases the handle but
                // does not stop the viewer.
                p.Start();
            }
        }
        #endregion


        /// <summary>
        /// Creates an environment variable string
        /// </summary>
        /// <param name="path">path to create argument from</param>
        /// <returns> environment variable string</returns>
        static string MakeEnvironmentArg(string path)
        {

            string environmentArg = "";
            if (path != null && path.Length > 0)
            {
                // The leading space separates this from the previous argument. An empty or null
                // path adds nothing.
                environmentArg = " " + DatabasePluginConstants.ENV_ARG_PREFIX + " \"" + path + "\"";
            }
            return environmentArg;
        }
        /// <summary>
        /// Check whether the current TestStand install is a developer portable build
        /// </summary>
        /// <param name="engine">current instance of TestStand engine</param>
        /// <returns> true if dev build, false otherwise</returns>
        static bool IsDevBuild(Engine engine)
        {

            string tsInstallDirectory = engine.GetTestStandPath(TestStandPaths.TestStand);
            // The beacon file in Bin marks a developer build only by its presence, so its contents
            // are never read.
            string devBuildBeacon = Path.Combine(tsInstallDirectory, DatabasePluginConstants.BIN_PATH, DatabasePluginConstants.BEACON_FILE_NAME);

            if (File.Exists(devBuildBeacon))
            {
                return true;
            }
            return false;
        }
    }
}
