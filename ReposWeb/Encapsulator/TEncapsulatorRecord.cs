/*
 * Plain value record with two public integer fields and three public string fields.
 */
namespace Encapsulator
{
    public struct TEncapsulatorRecord
    {
        public int Fecr_ID;
        public int Fecr_Kind;
        public string Fecr_Name;
        public string Fecr_Desc;
        public string Fecr_Command;
    }
}
