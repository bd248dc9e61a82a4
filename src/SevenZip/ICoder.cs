/*
 * A stream-to-stream coding contract, with a callback that receives input and output sizes.
 */
using System;

namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(Int64 inSize, Int64 outSize);
    };

    public interface ICoder
    {
        void Code(System.IO.Stream inStream, System.IO.Stream outStream,
            Int64 inSize, Int64 outSize, ICodeProgress progress);
    };
}
