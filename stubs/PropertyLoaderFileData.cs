// Stand-in for the host's property-loader library: the file-data creator and interpreter that turn
// property groups into rows of cells and back, and the string helpers. The library is not to be
// had, so this plain replacement holds only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    public static class MiscUtil
    {
        public static bool StringEqualsIgnoreCase(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a property cell into its parts. A cell names no alias here, so the alias name is
        /// the property lookup itself; the other parts are empty.
        /// </summary>
        public static void GetPropertyInformation(Engine engine, int valueTypeMask, string cellText,
            out string aliasName, out string value, out string valueType, out string anyType)
        {
            aliasName = cellText ?? "";
            value = "";
            valueType = "";
            anyType = "";
        }
    }

    /// <summary>
    /// Lays out a property group as rows of cells: the group's opening tag, the header tags, one
    /// row per property with its current value in the sequence file, and the end marker.
    /// </summary>
    public class PropertyLoaderFileDataCreator
    {
        private readonly SequenceFileLoader mSequenceFileLoader;
        private readonly ExportPluginOptions mExportPluginOptions;

        public PropertyLoaderFileDataCreator(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            ExportPluginOptions exportPluginOptions)
        {
            mSequenceFileLoader = sequenceFileLoader;
            mExportPluginOptions = exportPluginOptions;
        }

        public LinkedList<List<CellData>> GetContentForPropertyLoaderGroup(PropertyLoaderGroup propertyLoaderGroup)
        {
            LinkedList<List<CellData>> content = new LinkedList<List<CellData>>();
            content.AddLast(Row("<PropertyGroup name='" + propertyLoaderGroup.Name + "' id='" + propertyLoaderGroup.ID
                + "' description='" + propertyLoaderGroup.Description + "'>"));

            List<string> header = new List<string>();
            if (mExportPluginOptions.AddSequenceInformation)
            {
                header.Add("<Sequence>");
            }
            if (mExportPluginOptions.AddCategoryInformation)
            {
                header.Add("<Category>");
            }
            header.Add("<PropertyLookup>");
            if (mExportPluginOptions.UseAliasNameColumn)
            {
                header.Add("<AliasName>");
            }
            header.Add("<Value>");
            content.AddLast(Row(header.ToArray()));

            foreach (PropertyItem property in propertyLoaderGroup.Properties)
            {
                List<string> cells = new List<string>();
                if (mExportPluginOptions.AddSequenceInformation)
                {
                    cells.Add(property.Sequence);
                }
                if (mExportPluginOptions.AddCategoryInformation)
                {
                    cells.Add(property.Category);
                }
                cells.Add(property.PropertyLookup);
                if (mExportPluginOptions.UseAliasNameColumn)
                {
                    cells.Add("");
                }
                cells.Add(mSequenceFileLoader.SequenceFile.GetPropertyValue(property.Sequence, property.Category, property.PropertyLookup) ?? "");
                content.AddLast(Row(cells.ToArray()));
            }

            content.AddLast(Row("<PropertyGroup>"));
            return content;
        }

        private static List<CellData> Row(params string[] cells)
        {
            return cells.Select(cell => new CellData(cell)).ToList();
        }
    }

    /// <summary>
    /// Takes rows of cells as a source sends them (group opening tag, header tags, property rows,
    /// end marker). With a loader it sets each value in the loader's sequence file and records the
    /// groups in the loader; with source contents it lists the properties and groups there.
    /// </summary>
    public class PropertyLoaderFileDataInterpreter
    {
        private const string GroupEndMarker = "<PropertyGroup>";

        private readonly SequenceFileLoader mSequenceFileLoader;
        private readonly SourceContents mSourceContents;
        /// <summary>
        /// The header tags of the current group; null until its header arrives.
        /// </summary>
        private List<string> mHeader;
        private PropertyLoaderGroup mCurrentGroup;

        public PropertyLoaderFileDataInterpreter(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader,
            SourceContents sourceContents, ImportPluginOptions importPluginOptions, bool readOnlyComments, bool ignoreAliases,
            bool ignoreGroups, PropertyLoaderSource propertyLoaderSource)
        {
            mSequenceFileLoader = sequenceFileLoader;
            mSourceContents = sourceContents;
        }

        public void InterpretLine(List<string> lineData, int lineNumber)
        {
            string firstCell = lineData.Count > 0 ? lineData[0] : "";
            if (lineData.Count == 1 && MiscUtil.StringEqualsIgnoreCase(firstCell, GroupEndMarker))
            {
                ProcessEndOfSource();
            }
            else if (lineData.Count == 1 && firstCell.StartsWith("<PropertyGroup ", StringComparison.OrdinalIgnoreCase))
            {
                OpenGroup(firstCell);
            }
            else if (mHeader == null)
            {
                if (!lineData.All(cell => cell.StartsWith("<", StringComparison.Ordinal) && cell.EndsWith(">", StringComparison.Ordinal)))
                {
                    throw new InvalidDataException("A property row comes before the column header.");
                }
                mHeader = new List<string>(lineData);
            }
            else
            {
                AddProperty(lineData);
            }
        }

        /// <summary>
        /// Closes the current group.
        /// </summary>
        public void ProcessEndOfSource()
        {
            mCurrentGroup = null;
            mHeader = null;
        }

        /// <summary>
        /// Reads the name, id and description attributes of a group's opening tag and records the
        /// group, reusing one already recorded under the same ID. A value ends at the quote that the
        /// next attribute or the closing '>' follows, so a quote inside a value stays in it.
        /// </summary>
        private void OpenGroup(string groupTag)
        {
            Dictionary<string, string> attributes = Regex.Matches(groupTag, @"(\w+)='(.*?)'(?=\s+\w+='|>$)")
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
            List<PropertyLoaderGroup> groups = mSequenceFileLoader != null ? mSequenceFileLoader.PropertyLoaderGroups : mSourceContents.PropertySourceGroups;
            string id = attributes.GetValueOrDefault("id", "");

            mCurrentGroup = groups.FirstOrDefault(group => MiscUtil.StringEqualsIgnoreCase(group.ID, id));
            if (mCurrentGroup == null)
            {
                mCurrentGroup = new PropertyLoaderGroup { ID = id };
                groups.Add(mCurrentGroup);
            }
            mCurrentGroup.Name = attributes.GetValueOrDefault("name", "");
            mCurrentGroup.Description = attributes.GetValueOrDefault("description", "");
            mHeader = null;
        }

        private void AddProperty(List<string> lineData)
        {
            PropertyItem property = new PropertyItem
            {
                GroupID = mCurrentGroup?.ID ?? "",
                Sequence = Cell(lineData, "<Sequence>"),
                Category = Cell(lineData, "<Category>"),
                PropertyLookup = Cell(lineData, "<PropertyLookup>"),
                Value = Cell(lineData, "<Value>")
            };

            if (mSequenceFileLoader != null)
            {
                mSequenceFileLoader.SequenceFile.SetPropertyValue(property.Sequence, property.Category, property.PropertyLookup, property.Value);
            }
            else
            {
                mSourceContents.ImportPropertyItems.Add(property);
            }
            mCurrentGroup?.Properties.Add(property);
        }

        /// <summary>
        /// The cell under the given header tag, or an empty string where the header lacks it.
        /// </summary>
        private string Cell(List<string> lineData, string tag)
        {
            int index = mHeader.FindIndex(headerTag => MiscUtil.StringEqualsIgnoreCase(headerTag, tag));
            return index >= 0 && index < lineData.Count ? lineData[index] : "";
        }
    }
}
