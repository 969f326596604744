/*
 * Wraps a 16-bit block number that is 0 until set, so it cannot hold values above 65535.
 */
using System;

namespace RenviDex.MessageSerialization.DataBody
{
    public class BlockNumber
    {
        private UInt16 blockNumber;

        public BlockNumber()
        {

        }

        public UInt16 Value
        {
            get { return blockNumber; }
            set { blockNumber = value; }
        }
    }
}
