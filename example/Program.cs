// Does the host's part: finds the plug-in through MEF, exports a small sequence file's property
// groups to the database, imports them into a fresh sequence file of the same name and prints
// what arrived. Usage: dotnet run --project example [connection string]
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

// The first command-line argument wins, then the environment variable, then the built-in default.
string connectionString = args.Length > 0 ? args[0]
    : Environment.GetEnvironmentVariable("PROPERTY_LOADER_CONNECTION_STRING")
      ?? "Driver={MariaDB Unicode};Server=127.0.0.1;Port=33306;Database=propertyloader;Uid=loader;Pwd=loader;";
// Constructing the engine reads the *.ini resource files beside the program and registers the ODBC
// provider factory; both contexts below carry it.
Engine engine = new Engine();

using DirectoryCatalog catalog = new DirectoryCatalog(AppContext.BaseDirectory, "AldeLor.dll");
using CompositionContainer container = new CompositionContainer(catalog);
// Single throws unless the exported collection holds exactly one plug-in.
IPropertyLoaderPlugin plugin = container.GetExportedValue<IPropertyLoaderPlugins>().Single();

PropertyLoaderPluginInfo info = new PropertyLoaderPluginInfo();
plugin.GetPluginInformation(info);
Console.WriteLine($"Plug-in {info.Id}: {info.Description}, {info.Type}, {info.FormatDescription}, icon {info.IconName}");

// The sequence file to export: two groups of properties.
string path = Path.Combine(AppContext.BaseDirectory, "Example.seq");
// A non-empty path makes the display name the file name, Example.seq.
SequenceFile source = new SequenceFile(path);
SequenceFileLoader sourceLoader = new SequenceFileLoader(source);
PropertyLoaderGroup limits = new PropertyLoaderGroup { ID = "LIMITS", Name = "Limits", Description = "Test limits" };
PropertyLoaderGroup settings = new PropertyLoaderGroup { ID = "SETTINGS", Name = "Settings", Description = "Instrument settings" };
sourceLoader.PropertyLoaderGroups.Add(limits);
sourceLoader.PropertyLoaderGroups.Add(settings);
// AddProperty records where each property lives in the group and keeps its value only in source;
// the PropertyItem gets no Value.
AddProperty(limits, "MainSequence", "Locals", "LowLimit", "4.5");
AddProperty(limits, "MainSequence", "Locals", "HighLimit", "5.5");
// An empty sequence name is kept as an empty string in the file's key.
AddProperty(settings, "", "FileGlobals", "Channel", "ai0");
AddProperty(settings, "MainSequence", "Locals", "Samples", "100");

PropertyLoaderContext exportContext = new PropertyLoaderContext { Engine = engine, SourceLocation = connectionString, Operation = Operation.Export, TargetSequenceFile = source };
PropertyObject exportOptions = plugin.GetPluginSpecificOptions(exportContext);
// Set after GetPluginSpecificOptions so these values replace the plug-in's defaults.
exportOptions.SetValNumber("OptionalColumnsToExport", 0, 5); // sequence and sequence file columns
exportOptions.SetValBoolean("OverwriteExistingRecord", 0, true);
plugin.Export(exportContext, sourceLoader, new ExportOptions(), exportOptions, out _);
// Sums the items of all groups: 2 limits plus 2 settings print as 4.
Console.WriteLine($"Exported {sourceLoader.PropertyLoaderGroups.Sum(g => g.Properties.Count)} properties of {Path.GetFileName(path)} to GROUP_DESC and PROPERTIES");

// A fresh sequence file of the same name receives them.
SequenceFile target = new SequenceFile(path);
// Same path but a new object with no values and a loader with no groups, so everything printed
// below arrived through the import.
SequenceFileLoader targetLoader = new SequenceFileLoader(target);
PropertyLoaderContext importContext = new PropertyLoaderContext { Engine = engine, SourceLocation = connectionString, Operation = Operation.Import, TargetSequenceFile = target };
// Import gets its own options, built from the import context.
plugin.Import(importContext, targetLoader, new ImportOptions(), plugin.GetPluginSpecificOptions(importContext), out _);
foreach (PropertyLoaderGroup group in targetLoader.PropertyLoaderGroups)
{
    Console.WriteLine($"Imported group {group.ID} '{group.Name}' ({group.Description}):");
    foreach (PropertyItem property in group.Properties)
    {
        // GetPropertyValue returns null for a property the file does not hold, which prints as
        // empty.
        Console.WriteLine($"  {property.Sequence}/{property.Category}.{property.PropertyLookup} = {target.GetPropertyValue(property.Sequence, property.Category, property.PropertyLookup)}");
    }
}

// A local function that writes into source, so it works only with the source sequence file.
void AddProperty(PropertyLoaderGroup group, string sequence, string category, string lookup, string value)
{
    group.Properties.Add(new PropertyItem { Sequence = sequence, Category = category, PropertyLookup = lookup });
    source.SetPropertyValue(sequence, category, lookup, value);
}
