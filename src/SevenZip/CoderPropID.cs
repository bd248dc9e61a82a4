/*
 * Numeric IDs for coder settings, grouped in steps of 0x10.
 */
namespace SevenZip
{
    public enum CoderPropID
    {
                DictionarySize = 0x400,
                /// <summary>
                /// Implicit members follow their predecessor: UsedMemorySize is 0x401 and Order is
                /// 0x402.
                /// </summary>
                UsedMemorySize,
                Order,
                PosStateBits = 0x440,
                /// <summary>
                /// LitContextBits is 0x441, LitPosBits 0x442 and, below, MatchFinder 0x451.
                /// </summary>
                LitContextBits,
                LitPosBits,
                NumFastBytes = 0x450,
                MatchFinder,
                NumPasses = 0x460,
                Algorithm = 0x470,
                MultiThread = 0x480,
                EndMarker = 0x490,
    }
}
