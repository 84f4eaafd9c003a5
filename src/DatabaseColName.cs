/*
 * Finds which columns of a DataColumnCollection sit at the group id and sequence file name
 * positions and stores their names, so later code can address those columns by name.
 */
using System.Data;

namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    class DatabaseColName
    {
        internal string GroupColName = "", SeqFileColName = "";

        internal void CreateDatabaseColumnMapping(DataColumnCollection dataColumn)
        {
            // Positions the loop never reaches, such as when there are fewer columns than a
            // constant's index, leave that name at its initial value.
            for (int i = 0; i < dataColumn.Count; i++)
            {
                switch (i)
                {
                    case DatabasePluginConstants.GROUP_ID:
                        GroupColName = dataColumn[i].ToString();
                        break;

                    case DatabasePluginConstants.SEQUENCE_FILE_NAME:
                        SeqFileColName = dataColumn[i].ToString();
                        break;
                }
            }
        }
    }
}
