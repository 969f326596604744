/*
 * Holds the fields of a message body: command, block number, last-block flag and total block
 * count. The command, block number and last-block holders are created with each instance, so their
 * getters return objects until a caller assigns null.
 */
using System;

namespace RenviDex.MessageSerialization.DataBody
{
    public partial class DataBody
    {
        private Command cmd =new Command();	
        private BlockNumber blockNo = new BlockNumber();
        private LastBlock isLastBlock = new LastBlock();
        /// <summary>
        /// A single byte, so the total can be at most 255 blocks.
        /// </summary>
        private Byte totalNosOfBlocks;

        public DataBody(){

        }

        /// <summary>
        /// Scans backwards from min(size, 1024) - 1 for the last 0x0E byte and returns its index
        /// plus one; with 0x0E at index 5 and size 10 it returns 6. It returns 0 if no such byte is
        /// found. data must hold at least the clamped size.
        /// </summary>
        private int SizeOfData(Byte[] data, int size)
        {
            int dataSize = 0;
            size = (size > 0x0400) ? 0x0400 : size;
            int i;
            for (i = size - 1; i >= 0; i--)
            {
                if (data[i] == 0x0E)
                {
                    break;
                }
            }
            if (i < 0)
            {
                //==COULD NOT FIND END OF COMMAND (MAYBE BAD DATA)==
                return dataSize;
            }
            dataSize = i + 1;
            return dataSize;
        }
        
        public Command Cmd
        {
            set { cmd = value; }
            get { return cmd; }
        }

        public BlockNumber BlockNo
        {
            get { return blockNo; }
            set { blockNo = value; }
        }

        public LastBlock IsLastBlock
        {
            get { return isLastBlock; }
            set { isLastBlock = value; }
        }

        public Byte TotalNosOfBlocks
        {
            get { return totalNosOfBlocks; }
            set { totalNosOfBlocks = value; }
        }

    }
}
