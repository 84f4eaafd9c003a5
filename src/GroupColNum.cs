/*
 * Holds five column indexes, each starting at -1 until assigned.
 */
namespace NationalInstruments.TestStand.PropertyLoader.AldeLor
{
    class GroupColNum
    {         
        internal int SequenceColNum = -1, CategoryColNum = -1, PropertyLookupColNum = -1, ValueColNum = -1 , AliasNameColNum =-1;
    }
}
