/*
 * Holds the upper-case product names that GetDatabaseProduct compares against the trimmed,
 * upper-cased DataSourceProductName, plus fixed connection and section name strings.
 */
namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    
    internal static class DBConstants
    {
        #region Supported Database products

        internal const string Access = "ACCESS";
        internal const string Oracle = "ORACLE";
        internal const string SQLServer = "MICROSOFT SQL SERVER";
        internal const string MySQL = "MYSQL";
        internal const string Sybase = "SQL ANYWHERE";
        /// <summary>
        /// Maps to the same DBMSTypes value as Access.
        /// </summary>
        internal const string MSJet = "MS JET";

        #endregion

        #region Connection name and configuration file Constants

        internal const string CONNECTION_NAME = "DefaullConnection";
        internal const string SECTION_NAME = "PL_PLUGIN";
        
        #endregion
    }
}
