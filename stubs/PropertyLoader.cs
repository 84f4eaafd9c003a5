// Stand-in for the host's property-loader library: the plug-in interfaces, the context, the
// options and the loader's groups. The library is not to be had, so this plain replacement holds
// only the members the plug-in and its callers use.
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    #region Enumerations

    public enum Operation
    {
        Import,
        Export,
        Refresh
    }

    public enum SourceType
    {
        Database
    }

    public enum PropertyLoaderSource
    {
        Database
    }

    public enum FlattenPropertyLoaderFile
    {
        BasedOnValueCount
    }

    #endregion

    #region Plug-in interfaces

    /// <summary>
    /// What the property loader calls on a plug-in.
    /// </summary>
    public interface IPropertyLoaderPlugin
    {
        void GetPluginInformation(PropertyLoaderPluginInfo pluginInformation);

        PropertyObject GetPluginSpecificOptions(PropertyLoaderContext propertyLoaderContext);

        void GetOverrideOption(PropertyLoaderContext propertyLoaderContext, OverrideOptions propertyLoaderOverrideOptions);

        void Import(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            ImportOptions importOptions, PropertyObject pluginSpecificOptions, out string importSummary);

        void Export(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportOptions exportOptions,
            PropertyObject pluginSpecificOptions, out string exportSummary);

        void ValidateImport(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            ImportOptions importOptions, PropertyObject pluginSpecificOptions);

        void GetImportPropertyItems(PropertyLoaderContext propertyLoaderContext,
            ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups,
            Options options, PropertyObject pluginSpecificOptions);

        void ViewPropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions);
    }

    /// <summary>
    /// The collection of plug-ins that a plug-in assembly exports.
    /// </summary>
    public interface IPropertyLoaderPlugins : IEnumerable<IPropertyLoaderPlugin>
    {
        int Count { get; }
    }

    #endregion

    #region Context and options

    /// <summary>
    /// What the property loader knows of the current operation.
    /// </summary>
    public class PropertyLoaderContext
    {
        public string SourceLocation { get; set; }

        public Engine Engine { get; set; }

        public Operation Operation { get; set; }

        public SequenceFile TargetSequenceFile { get; set; }
    }

    public class PropertyLoaderPluginInfo
    {
        public string Id { get; set; }

        public SourceType Type { get; set; }

        public string Description { get; set; }

        public string FormatDescription { get; set; }

        public string IconName { get; set; }
    }

    public class OverrideOptions
    {
        public bool SupportsViewSource { get; set; }

        public bool SupportsAliases { get; set; }

        public bool SupportsGroups { get; set; }
    }

    public class Options
    {
    }

    public class ImportOptions : Options
    {
    }

    public class ExportOptions : Options
    {
    }

    public class ExportPluginOptions
    {
        public bool AddCategoryInformation { get; set; }

        public bool AddSequenceInformation { get; set; }

        public bool AddTypeInformation { get; set; }

        public char DecimalPoint { get; set; }

        public FlattenPropertyLoaderFile FlattenPropertyLoaderFile { get; set; }

        public bool UseAliasNameColumn { get; set; }
    }

    public class ImportPluginOptions
    {
        public char DecimalPoint { get; set; }
    }

    #endregion

    #region Groups and properties

    /// <summary>
    /// One property: where it lives in the sequence file, and its value.
    /// </summary>
    public class PropertyItem
    {
        public string GroupID { get; set; }

        public string Sequence { get; set; }

        public string Category { get; set; }

        public string PropertyLookup { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A property group: its identity and the properties of the sequence file it holds.
    /// </summary>
    public class PropertyLoaderGroup
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public List<PropertyItem> Properties { get; } = new List<PropertyItem>();
    }

    /// <summary>
    /// A sequence file together with the property groups the loader keeps for it.
    /// </summary>
    public class SequenceFileLoader
    {
        public SequenceFileLoader(SequenceFile sequenceFile)
        {
            SequenceFile = sequenceFile;
        }

        public SequenceFile SequenceFile { get; }

        public List<PropertyLoaderGroup> PropertyLoaderGroups { get; } = new List<PropertyLoaderGroup>();
    }

    public class CellData
    {
        public CellData(string cellValue)
        {
            CellValue = cellValue;
        }

        public string CellValue { get; }
    }

    public class ImportPropertyItems : List<PropertyItem>
    {
    }

    public class PropertySourceGroups : List<PropertyLoaderGroup>
    {
    }

    /// <summary>
    /// Where a listing of importable properties is collected.
    /// </summary>
    public class SourceContents
    {
        public SourceContents(ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups)
        {
            ImportPropertyItems = importPropertyItems;
            PropertySourceGroups = propertySourceGroups;
        }

        public ImportPropertyItems ImportPropertyItems { get; }

        public PropertySourceGroups PropertySourceGroups { get; }
    }

    #endregion
}
