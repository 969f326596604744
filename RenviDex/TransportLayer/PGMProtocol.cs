/*
 * Builds a program frame: PSOF, a length byte, a command byte, sizeOfData payload bytes, then a
 * big-endian CRC. The constructor's array holds the command at index 0 followed by the payload, so
 * it must hold at least sizeOfData + 1 bytes. SizeOfData must be set before Serialize is called.
 */
using System;

using RenviDex.MessageSerialization;
using RenviDex.HWLayer;
 
namespace RenviDex.TransportLayer
{
    class PGMProtocol : DNIPConst
    {
        private const int HEADER_SIZE = 3;
        private const int TAIL_SIZE = 2;
        private Byte []data;
        private csCommonCRC crc = new csCommonCRC();
        private int sizeOfData;

        public int SizeOfData
        {
            get { return sizeOfData; }
            set { sizeOfData = value; }
        }

        public PGMProtocol()
        {
        }

        public PGMProtocol(Byte[] msgData)
        {
            data = msgData;
        }

        public virtual Byte[] Serialize()
        {
            Byte [] buffer;
            UInt16 SIZE = (UInt16)sizeOfData;
            UInt16 crcVal;

            buffer = new Byte[sizeOfData + HEADER_SIZE + TAIL_SIZE];

            buffer[0] = PSOF; // Pack Start of Frame
            // The length byte is sizeOfData cut to one byte.
            buffer[1] = (Byte)sizeOfData;
            buffer[2] = data[0]; // command
            Array.Copy(data, 1, buffer, HEADER_SIZE, sizeOfData);

            // Example: with sizeOfData 4 the buffer is 9 bytes. The CRC covers bytes 1-6 (length,
            // command and payload) and is stored at bytes 7-8, the same layout CheckCRCListProgram
            // checks.
            crcVal = crc.GetCRCProgram(buffer, SIZE + HEADER_SIZE);

            int count = sizeOfData + HEADER_SIZE;
            buffer[count++] = (Byte)(crcVal >> 8);
            buffer[count] = (Byte)(crcVal & 0xFF);

            return buffer;
        }
        
        public virtual void Deserialize(Byte[] msgData)
        {
        }

    }
}
