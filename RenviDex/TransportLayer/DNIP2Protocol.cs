using System;
using RenviDex.HWLayer;

namespace RenviDex.TransportLayer
{
    /// <summary>
    /// DNIP2Protocol encapsultes data using a small header and a crc and stop tail, so that it can be sent over the serial com port.
    /// </summary>
    class DNIP2Protocol : DNIPConst
    {
        /// <summary>
        /// Constants used to define header & tail size in Tx and Rx messge
        /// Message size is added to header to indicate the size of the 
        /// message and it is 2 bytes. Message CRC is the tail of the message.
        /// </summary>
        const int HEADER_SIZE = 6;
        const int TAIL_SIZE = 4;
        /// <summary>
        /// CRC engine used to embed node level CRC at the end of packet
        /// </summary>
        csCommonCRC crc = new csCommonCRC();

        int sizeOfData;
        FrameNumber frameNumber;

        byte[] data;
        byte[] msgData;

        /// <summary>
        /// The getter returns the internal array itself rather than a copy, so changes made through
        /// it affect the next Serialize.
        /// </summary>
        public byte[] MsgData
        {
            get { 
                msgData = data;
                return msgData; 
            }
            set { 
                msgData = value;
                // Setting this stores the length that goes into the frame header; a null value
                // throws here.
                sizeOfData = msgData.Length;
                data = msgData;
            } // need to set size as well
        }

        /// <summary>
        /// Constructer
        /// </summary>
        public DNIP2Protocol()
        {
            this.frameNumber = new FrameNumber();
        }

        /// <summary>
        /// Serialize: Convert complex type into byte array.
        /// </summary>
        /// <returns>
        /// Serialized byte array
        /// </returns>
        public virtual byte[] Serialize()
        {
            
            byte[] buffer;
            // Lengths above 65535 are truncated in the header while the whole payload is still
            // copied.
            UInt16 MsgSize = (UInt16)sizeOfData;

            buffer = new byte[sizeOfData + HEADER_SIZE + TAIL_SIZE];

            //Constructing the Packet
            buffer[0] = DLE;
            buffer[1] = SOF;
            buffer[2] = SAD;
            buffer[3] = frameNumber.Value;
            buffer[4] = (byte)(MsgSize >> 8);
            buffer[5] = (byte)(MsgSize & 0x00FF);
            System.Array.Copy(data, 0, buffer, HEADER_SIZE, data.Length);

            // Appending CRC after the data
            UInt16 crc = this.crc.GetCRCDnip(buffer, (MsgSize + HEADER_SIZE));
            int idx = data.Length + HEADER_SIZE;
            buffer[idx++] = (byte)(crc >> 8);
            buffer[idx++] = (byte)(crc & 0x00FF);

            //Filling the Stop bit & CHK in the packet
            buffer[idx++] = DLE;
            buffer[idx] = EOF;      // last byte
            return buffer;
        }
        /// <summary>
        /// Deserialize: Convert serialized byte array into complex type.
        /// </summary>
        public virtual void Deserialize(byte[] msgData)
        {
            // none: have nothing to do with this
        }
    }
}
