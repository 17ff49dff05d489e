/*
 * Event data that pairs a byte buffer with a length. The constructor stores the array reference
 * without copying it, so later writes to the array show through.
 */
using System;

namespace POPCORN
{
    public class RecordDataAvailabledEventArgs : EventArgs
    {
        public byte[] Buffer { get; }

        public int Length { get; }

        public RecordDataAvailabledEventArgs(byte[] buffer, int length)
        {
            Buffer = buffer;
            Length = length;
        }
    }
}
