/*
 * Checks and computes 16-bit CRCs for two frame layouts; csCRC.DniCrc16 does the arithmetic with a
 * start value of 0. A DNIP frame carries a big-endian length at bytes 4-5 and a big-endian CRC
 * over the bytes from index 2 on. A program frame carries its length at byte 1 and a CRC over the
 * bytes from index 1 on. Each check method returns 1 on a match and 0 when the buffer is too short
 * or the CRC differs.
 */
using System;
using System.Collections.Generic;

namespace RenviDex.HWLayer
{
    class csCommonCRC
    {
        public csCRC crc = new csCRC();

        public int CheckCRCListDnip(List<Byte> rxBuffer)
        {
            if (rxBuffer.Count < 10)
                return 0;

            // Example: bytes 4-5 of 00 20 give 32, so dataSize is 42. The CRC is read from bytes
            // 38-39 and covers bytes 2 through 37.
            int dataSize = (rxBuffer[4] << 8) | rxBuffer[5];

            dataSize = dataSize + 10;
            // So is one shorter than the frame its length field declares.
            if (rxBuffer.Count < dataSize)
                return 0;
            UInt16 localCrc;

            localCrc = (UInt16)((rxBuffer[dataSize - 4] << 8) | rxBuffer[dataSize - 3]);

            Byte[] crcArray = new Byte[dataSize];

            rxBuffer.CopyTo(0, crcArray, 0, dataSize - 4);

            if (localCrc != GetCRCDnip(crcArray, dataSize - 4))
                return 0;

            return 1;
        }

        public int CheckCRCListAckDnip(List<Byte> rxBuffer)
        {
            // An acknowledgement is a fixed 8 bytes. Its CRC sits at bytes 4-5 and covers only
            // bytes 2-3.
            int dataSize = 8;

            if (rxBuffer.Count < 8)
            {
                return 0;
            }

            UInt16 localCrc;

            localCrc = (UInt16)((rxBuffer[dataSize - 4] << 8) | rxBuffer[dataSize - 3]);

            Byte[] crcArray = new Byte[dataSize];

            rxBuffer.CopyTo(0, crcArray, 0, dataSize - 4);

            if (localCrc != GetCRCDnip(crcArray, dataSize - 4))
            {
                return 0;
            }
            return 1;
        }

        public int CheckCRCListProgram(List<Byte> rxBuffer)
        {
            // Example: a byte 1 of 3 gives 8 bytes. The CRC is read from bytes 6-7 and covers
            // bytes 1-5. Bytes past the declared length are ignored.
            int dataSize = rxBuffer[1];

            if (dataSize == 0)
                dataSize = 0x05; // 5 bytes
            else
                dataSize = dataSize + 5;

            // A buffer shorter than the declared frame is rejected.
            if (rxBuffer.Count < dataSize)
                return 0;

            UInt16 localCrc;

            localCrc = (UInt16)((rxBuffer[dataSize - 2] << 8) | rxBuffer[dataSize - 1]);

            Byte[] crcArray = new Byte[rxBuffer.Count];

            rxBuffer.CopyTo(crcArray);

            if (localCrc != GetCRCProgram(crcArray, dataSize - 2))
                return 0;

            return 1;
        }

        /// <summary>
        /// Skips byte 0 and covers bytes 1 through packSize-1.
        /// </summary>
        public UInt16 GetCRCProgram(Byte[] pBuffer, int packSize)
        {
            UInt16 crc16Val;
            Byte[] buffer = new Byte[packSize + 1];

            for (int i = 1; i < packSize; i++)
            {
                buffer[i - 1] = pBuffer[i];
            }

            crc16Val = crc.DniCrc16(buffer, packSize - 1, 0x0000);

            return crc16Val;
        }

        /// <summary>
        /// Covers bytes 2 through packSize-1, the same range as the array overload.
        /// </summary>
        public UInt16 GetCRCDnip(List<Byte> pBuffer, int packSize)
        {
            UInt16 crc16Val;
            Byte[] buffer = new Byte[packSize + 1];

            for (int i = 2; i < packSize; i++)
            {
                buffer[i - 2] = pBuffer[i];
            }
            crc16Val = crc.DniCrc16(buffer, packSize - 2, 0x0000); // CRC is calculated from payload only


            return crc16Val;
        }

        public UInt16 GetCRCDnip(Byte[] pBuffer, int packSize)
        {
            UInt16 crc16Val;
            Byte[] buffer = new Byte[packSize + 1];

            // This overload reads pBuffer up to index packSize+1, so the array must be at least
            // packSize+2 bytes long, even though only packSize-2 bytes enter the CRC.
            for (int i = 2; i < packSize + 2; i++)
            {
                buffer[i - 2] = pBuffer[i];
            }
            crc16Val = crc.DniCrc16(buffer, packSize - 2, 0x0000); // CRC is calculated from payload only


            return crc16Val;
        }
    }
}
