/*
 * A message is one header, either Format2A or Format0, followed by a DataBody. Serialize writes
 * the header bytes and then the first sizeOfData bytes of the serialized body. The body length is
 * never worked out, so SizeOfData must be set before serializing. Deserialize chooses the header
 * type from byte 6 of a raw frame, takes the body length as byte 5 minus the header size, and
 * copies the body from 6 bytes past the header.
 */
using System;
using System.Collections.Generic;

using RenviDex.MessageSerialization.MsgHeader;
using RenviDex.MessageSerialization.DataBody;

using RenviDex.NetworkModel;
using RenviDex.DeviceModel;


namespace RenviDex.MessageSerialization
{
    public class AK2Message
    {
        RenviDex.MessageSerialization.DataBody.DataBody dataBody;
        public RenviDex.MessageSerialization.MsgHeader.Format2A format2A;
        public RenviDex.MessageSerialization.MsgHeader.Format0 format0;
        private int sizeOfData;

        public AK2Message(){     }

        public AK2Message(Format2A format2A, DataBody.DataBody dataBody)
        {
            this.format2A = format2A;
            this.dataBody = dataBody;
        }

        public AK2Message(Format0 format0, DataBody.DataBody dataBody)
        {
            this.format0 = format0;
            this.dataBody = dataBody;
        }

        public int SizeOfData
        {
            get { return sizeOfData; }
            set { sizeOfData = value; }
        }


        public Byte[] Serialize()
        {
            Byte[] msgBuffer;

            if (format2A != null)
            {
                // Example: a 10-byte Format2A header with SizeOfData 6 gives a 16-byte buffer,
                // with the body at bytes 10-15.
                msgBuffer = new Byte[format2A.SizeFormat2AHeader + sizeOfData];
                format2A.Serialize().CopyTo(msgBuffer, 0);
                Array.Copy(dataBody.Serialize(), 0, msgBuffer, format2A.SizeFormat2AHeader, sizeOfData);
            }
            else
            {
                msgBuffer = new Byte[format0.SizeFormat0Header + sizeOfData];
                format0.Serialize().CopyTo(msgBuffer, 0);
                Array.Copy(dataBody.Serialize(), 0, msgBuffer, format0.SizeFormat0Header, sizeOfData);
            }            
            return msgBuffer;
        }

        public void Deserialize(Byte[] msgBuffer)
        {
            Byte[] dataBuffer;

            // if it is MT commands -- msg id is 0x38
            if (msgBuffer[6] == 0x38)
            {
                format2A = new Format2A();
                format2A.Deserialize(msgBuffer);

                // Example: a byte 5 of 26 gives 26 - 10 = 16 body bytes, copied from offset 16.
                // The destination holds 516 bytes, so the body must not be larger than that. If
                // the length check fails, dataBody stays a fresh default object.
                dataBuffer = new Byte[512 + 4]; // data (512 bytes) + block type + block no (4)
                sizeOfData = msgBuffer[5] - format2A.SizeFormat2AHeader;
                dataBody = new DataBody.DataBody();
                // The declared data must lie within the buffer, after the 6-byte DNIP head and
                // the header.
                if (sizeOfData >= 0 && msgBuffer.Length >= format2A.SizeFormat2AHeader + 6 + sizeOfData)
                {
                    Array.Copy(msgBuffer, format2A.SizeFormat2AHeader+6, dataBuffer, 0, sizeOfData);
                    dataBody.Deserialize(dataBuffer);
                }
                
            }
            // else NV command msg id 0x37
            else
            {
                format0 = new Format0();
                format0.Deserialize(msgBuffer);
                 
                dataBuffer = new Byte[512 +4];
                sizeOfData = msgBuffer[5] - format0.SizeFormat0Header;
                dataBody = new DataBody.DataBody();
                if (sizeOfData >= 0 && msgBuffer.Length >= format0.SizeFormat0Header + 6 + sizeOfData)
                {
                    Array.Copy(msgBuffer, format0.SizeFormat0Header+6, dataBuffer, 0, sizeOfData);                        
                    dataBody.Deserialize(dataBuffer);
                }
            }            
        }
    }
}
