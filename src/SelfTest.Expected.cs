/*
 * Nests a private, field-only record in SelfTest; unset ints and floats default to zero and
 * strings to null.
 */
namespace PegasusMod
{
    internal static partial class SelfTest
    {
        private class Expected
        {
            public int ShipId;
            public int ShipCoat;
            public int OutId;
            public int OutCoat;
            public string ShipName;
            public string OutName;
            public float X, Y, Z;
        }
    }
}
