using System;

namespace RenviDex.MessageSerialization.DataBody
{
    /// <summary>
    /// The layout depends on noBytes: exactly 6 gives a fixed header only, more than 5 gives cmd,
    /// 16-bit length, block number and data, and anything less gives cmd, length and data.
    /// </summary>
    public class DataBody
    {
        private int noBytes;

        private Command cmd =new Command();	
        private BlockNumber blockNo = new BlockNumber();
        private AppData appData = new AppData();
        private LastBlock isLastBlock = new LastBlock();
        private Byte totalNosOfBlocks;

        public DataBody(){

        }

        /// <summary>
        /// noBytes has no setter and starts at 0, so in the default state the last branch runs and
        /// allocates a 0-byte array, which makes ret[0] throw.
        /// </summary>
        public Byte[] Serialize(){
            Byte[] ret;

            if (noBytes == 6)
            {
                ret = new Byte[6];
                ret[0] = cmd.Value;
                ret[1] = this.TotalNosOfBlocks;

                ret[2] = Convert.ToByte((this.BlockNo.Value & 0xFF00) >> 8);
                ret[3] = Convert.ToByte(this.BlockNo.Value & 0x00FF);
                ret[4] = Convert.ToByte((this.AppData.Value.Length & 0xFF00) >> 8);
                ret[5] = Convert.ToByte(this.AppData.Value.Length & 0x00FF);

                return ret;
            }
            else if (noBytes > 5)
            {
                ret = new Byte[(this.AppData.Value.Length) + 5];
                ret[0] = cmd.Value;
                ret[1] = Convert.ToByte((this.AppData.Value.Length & 0xFF00) >> 8);
                ret[2] = Convert.ToByte(this.AppData.Value.Length & 0x00FF);
                ret[3] = Convert.ToByte((this.BlockNo.Value & 0xFF00) >> 8);
                ret[4] = Convert.ToByte(this.BlockNo.Value & 0x00FF);
                Array.Copy(this.AppData.Value, 0, ret, 5, this.AppData.Value.Length);
            }
            else
            {
                ret = new Byte[noBytes];
                ret[0] = cmd.Value;
                ret[1] = Convert.ToByte((this.AppData.Value.Length & 0xFF00) >> 8);
                ret[2] = Convert.ToByte(this.AppData.Value.Length & 0x00FF);
                Array.Copy(this.AppData.Value, 0, ret, 3, this.AppData.Value.Length);
            }
            return ret;
        }

        public void Deserialize(Byte[] buffer)
        {
            this.Cmd.Value = buffer[0];
            if (noBytes == 6)
            {
                this.TotalNosOfBlocks = buffer[1];
                this.BlockNo.Value =Convert.ToUInt16((Convert.ToUInt16(buffer[2]) << 8) + buffer[3]);
                // A declared length above 0x400 (1024) is treated as invalid and gives an empty
                // payload.
                if (Convert.ToUInt16((Convert.ToUInt16(buffer[4]) << 8) + buffer[5]) > 0x0400)
                {
                    this.AppData.Value = new Byte[0];
                }
                else
                {
                    this.AppData.Value = new Byte[Convert.ToUInt16((Convert.ToUInt16(buffer[4]) << 8) + buffer[5])];
                }
            }
            else if (noBytes >5)
            {
                this.AppData.Value = new Byte[noBytes - 5];
                Array.Copy(buffer, 5, this.AppData.Value, 0, noBytes - 5);
                this.BlockNo.Value = Convert.ToUInt16((Convert.ToUInt16(buffer[3]) << 8) + buffer[4]);
                
                // For an 8-byte body the single data byte is the last-block flag.
                if (noBytes == 8)
                {
                    this.IsLastBlock.Value = this.AppData.Value[0];
                }
            }
            else
            {
                this.AppData.Value = new Byte[noBytes - 3];
                Array.Copy(buffer, 3, this.AppData.Value, 0, noBytes - 3);
            }
        }

        /// <summary>
        /// This returns the length up to and including the last 0x0E byte within the first 1024
        /// bytes, or 0 if there is none. For example, a 0x0E at index 9 gives 10.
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

        public AppData AppData
        {
            get { return appData; }
            set { appData = value; }
        }

        public Byte TotalNosOfBlocks
        {
            get { return totalNosOfBlocks; }
            set { totalNosOfBlocks = value; }
        }

    }
}
