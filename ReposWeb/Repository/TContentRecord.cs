/*
 * Mutable value pair of an Int32 FID and a String FTypeName.
 */
using System;

namespace Repository
{
    public struct TContentRecord
    {
        public Int32 FID;
        public String FTypeName;
    }
}
