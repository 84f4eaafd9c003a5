namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    /// <summary>
    /// This Type is defined to take into account the difference in the schema of the tables.
    /// </summary>
    internal enum TableType
    {

        /// <summary>
        /// The value decides which column set and key type DBQueryGenerator uses.
        /// </summary>
        Group_Table = 0,
        Property_Table = 1
    }
}
