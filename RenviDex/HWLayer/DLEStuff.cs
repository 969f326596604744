/*
 * Applies DLE byte stuffing to serial frames. DLE_Stuffing doubles each DLE byte inside an
 * outgoing frame. DLE_DeStuffing undoes this on received bytes and cuts one frame off the head of
 * the receive list. DNIPConst holds the control byte values that the framing code shares.
 */
using System;
using System.Collections.Generic;

namespace RenviDex.HWLayer
{
    // DLE stucffing class

    class DNIPConst
    {
        public const int DLE = 0x10;
        public const int SOF = 0x1F;
        public const int SAD = 0X02;
        public const int ACK = 0X06;
        public const int EOF = 0x17;
        public const int PSOF = 0x01;
    }

    class DLEStuff : DNIPConst
    {
        /// <summary>
        /// A DLE is kept. If the next byte is another DLE it is dropped; otherwise it is kept, and
        /// DLE EOF ends the frame. Example: 10 10 41 10 17 gives 10 41 10 17. An EOF that does not
        /// follow a DLE does not end the frame. The bytes consumed are removed from pBuffer in
        /// place.
        /// </summary>
        public  List<Byte> DLE_DeStuffing(List<Byte> pBuffer)
        { 
            List<Byte> buffer = new List<Byte>();
            int wait_dle = 0;
            
            int i=0;
            for (i = 0; i < pBuffer.Count; i++)
            {
                if (wait_dle == 0)
                {
                    buffer.Add(pBuffer[i]);
                    if (pBuffer[i] == DLE)
                    {
                        wait_dle = DLE;
                    }
                }
                else
                {
                    wait_dle = 0;
                    if (pBuffer[i] != DLE)
                    {
                        buffer.Add(pBuffer[i]);
                        if (pBuffer[i] == EOF)
                            break;
                    }
                }
            }

            // If EOF is hit, i points at it and the EOF byte goes with the frame. Without EOF the
            // whole buffer is consumed.
            pBuffer.RemoveRange(0, Math.Min(i + 1, pBuffer.Count));
            return buffer;
        }

        /// <summary>
        /// The first byte and the last two bytes are copied unchanged, and only a DLE between them
        /// is doubled. Example: 1F 10 05 10 17 gives 1F 10 10 05 10 17. The buffer must not be
        /// empty.
        /// </summary>
        public Byte[] DLE_Stuffing(Byte[] buffer)
        {
            List<Byte> tempBuff = new List<byte>();
            tempBuff.Add(buffer[0]);

            for (int i = 1; i < buffer.Length; i++)
            {
                if ((i) >= buffer.Length - 2)
                {
                    tempBuff.Add(buffer[i]);
                }
                else if (buffer[i] == DLE)
                {
                    tempBuff.Add(buffer[i]);
                    tempBuff.Add(buffer[i]);

                }
                else
                {
                    tempBuff.Add(buffer[i]);

                }
            }

            Byte [] newBuffer = new Byte[tempBuff.Count];
            tempBuff.CopyTo(newBuffer);
            return newBuffer;
        }
    }
}
