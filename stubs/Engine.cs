// Stand-in for the host's API (the engine, property objects and sequence files). The host is not
// to be had, so this plain replacement holds only the members the plug-in and its callers use.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;

namespace NationalInstruments.TestStand.Interop.API
{
    /// <summary>
    /// The kinds of value a new property object can hold.
    /// </summary>
    public enum PropertyValueTypes
    {
        PropValType_NamedType = 0
    }

    /// <summary>
    /// The folders the host can name.
    /// </summary>
    public enum TestStandPaths
    {
        TestStand = 0
    }

    /// <summary>
    /// Stand-in engine. It stands for the host process: it registers the ADO.NET providers the
    /// host's machine configuration would register, and answers resource strings from the INI
    /// files beside it.
    /// </summary>
    public class Engine
    {
        #region Members

        /// <summary>
        /// Resource strings keyed by category, then symbol.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> mResourceStrings =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructors

        static Engine()
        {
            DbProviderFactories.RegisterFactory("System.Data.Odbc", OdbcFactory.Instance);
            // Off Windows the OLE DB package has no factory, so an OLE DB connection string ends
            // in the plug-in's error path.
            if (OperatingSystem.IsWindows() && OleDbFactory.Instance != null)
            {
                DbProviderFactories.RegisterFactory("System.Data.OleDb", OleDbFactory.Instance);
            }
        }

        /// <summary>
        /// Reads every resource string file (*.ini) in the folder of the running program.
        /// </summary>
        public Engine()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.ini"))
            {
                ReadResourceStringFile(file);
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// The host's install folder, answered by GetTestStandPath.
        /// </summary>
        public string InstallFolder { get; set; } = AppContext.BaseDirectory;

        /// <summary>
        /// The host's environment file path, empty when the host runs without one.
        /// </summary>
        public string EnvironmentPath { get; set; } = "";

        #endregion

        #region Engine API

        /// <summary>
        /// Looks up a resource string. When the symbol is not found, the default string is
        /// returned and found is false.
        /// </summary>
        public string GetResourceString(string category, string symbol, string defaultString, out object found)
        {
            string value = null;
            found = mResourceStrings.TryGetValue(category, out Dictionary<string, string> strings)
                && strings.TryGetValue(symbol, out value);
            return (bool)found ? value : defaultString;
        }

        /// <summary>
        /// Creates an empty property object, or an empty array of them, that records its type
        /// name.
        /// </summary>
        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return new PropertyObject(typeNameParam, asArray);
        }

        public string GetTestStandPath(TestStandPaths pathType)
        {
            return InstallFolder;
        }

        public string GetEnvironmentPath()
        {
            return EnvironmentPath;
        }

        #endregion

        /// <summary>
        /// Reads one INI file: [CATEGORY] lines open a section and SYMBOL = text lines fill it; a
        /// text in double quotes loses them. Lines starting with ';' are comments.
        /// </summary>
        private void ReadResourceStringFile(string file)
        {
            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    string category = line.Substring(1, line.Length - 2).Trim();
                    if (!mResourceStrings.TryGetValue(category, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        mResourceStrings.Add(category, section);
                    }
                }
                else if (section != null && equals > 0 && !line.StartsWith(";", StringComparison.Ordinal))
                {
                    string text = line.Substring(equals + 1).Trim();
                    if (text.Length > 1 && text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal))
                    {
                        text = text.Substring(1, text.Length - 2);
                    }
                    section[line.Substring(0, equals).Trim()] = text;
                }
            }
        }
    }

    /// <summary>
    /// Stand-in property object: named values, sub-objects and array elements.
    /// </summary>
    public class PropertyObject
    {
        #region Members

        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<PropertyObject> mElements = new List<PropertyObject>();
        private readonly bool mIsArray;

        #endregion

        internal PropertyObject(string typeName, bool isArray)
        {
            TypeName = typeName;
            mIsArray = isArray;
        }

        /// <summary>
        /// The named type the object was created as.
        /// </summary>
        public string TypeName { get; }

        #region Getters

        public bool Exists(string lookupString, int options)
        {
            return mValues.ContainsKey(lookupString);
        }

        public string GetValString(string lookupString, int options)
        {
            return (string)GetValue(lookupString);
        }

        public double GetValNumber(string lookupString, int options)
        {
            return Convert.ToDouble(GetValue(lookupString));
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            return (bool)GetValue(lookupString);
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            return (PropertyObject)GetValue(lookupString);
        }

        public int GetNumElements()
        {
            return mElements.Count;
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return mElements[arrayOffset];
        }

        #endregion

        #region Setters

        public void SetValString(string lookupString, int options, string newValue)
        {
            mValues[lookupString] = newValue;
        }

        public void SetValNumber(string lookupString, int options, double newValue)
        {
            mValues[lookupString] = newValue;
        }

        public void SetValBoolean(string lookupString, int options, bool newValue)
        {
            mValues[lookupString] = newValue;
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject newValue)
        {
            mValues[lookupString] = newValue;
        }

        /// <summary>
        /// Resizes an array; new elements are empty objects of the array's type.
        /// </summary>
        public void SetNumElements(int numElements, int options)
        {
            if (!mIsArray)
            {
                throw new InvalidOperationException("The property object is not an array.");
            }
            while (mElements.Count > numElements)
            {
                mElements.RemoveAt(mElements.Count - 1);
            }
            while (mElements.Count < numElements)
            {
                mElements.Add(new PropertyObject(TypeName, false));
            }
        }

        #endregion

        /// <summary>
        /// As in the host, an unknown lookup is an error.
        /// </summary>
        private object GetValue(string lookupString)
        {
            if (!mValues.TryGetValue(lookupString, out object value))
            {
                throw new ArgumentException("Unknown variable or property name '" + lookupString + "'.");
            }
            return value;
        }
    }

    /// <summary>
    /// The file view of a sequence file.
    /// </summary>
    public class PropertyObjectFile
    {
        internal PropertyObjectFile(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    /// <summary>
    /// Stand-in sequence file: its path and the property values the host holds for it, keyed by
    /// sequence, category and property lookup.
    /// </summary>
    public class SequenceFile
    {
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string mDisplayName;

        /// <summary>
        /// A file with an empty path is one that was never saved; it shows under displayName.
        /// </summary>
        public SequenceFile(string path, string displayName = "Untitled1")
        {
            Path = path ?? "";
            mDisplayName = string.IsNullOrEmpty(Path) ? displayName : System.IO.Path.GetFileName(Path);
        }

        public string Path { get; }

        public PropertyObjectFile AsPropertyObjectFile()
        {
            return new PropertyObjectFile(mDisplayName);
        }

        public void SetPropertyValue(string sequence, string category, string propertyLookup, string value)
        {
            mValues[Key(sequence, category, propertyLookup)] = value;
        }

        /// <summary>
        /// Returns null for a property the file does not hold.
        /// </summary>
        public string GetPropertyValue(string sequence, string category, string propertyLookup)
        {
            mValues.TryGetValue(Key(sequence, category, propertyLookup), out string value);
            return value;
        }

        private static string Key(string sequence, string category, string propertyLookup)
        {
            return (sequence ?? "") + "\n" + (category ?? "") + "\n" + (propertyLookup ?? "");
        }
    }
}
