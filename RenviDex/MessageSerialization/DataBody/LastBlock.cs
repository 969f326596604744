/*
 * Wraps one byte, 0 until set, which DataBody exposes as IsLastBlock.
 */
using System;

namespace RenviDex.MessageSerialization.DataBody
{
    public class LastBlock
    {
        private Byte lastBlock;

        public LastBlock()
        {

        }

        public Byte Value
        {
            get { return lastBlock; }
            set { lastBlock = value; }
        }
    }
}
