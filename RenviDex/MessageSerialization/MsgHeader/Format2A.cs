using System;

using RenviDex.DeviceModel;
using RenviDex.NetworkModel;

namespace RenviDex.MessageSerialization.MsgHeader
{
    /// <summary>
    /// This is a 10-byte header whose byte 0 is the fixed address format from AddrFmt.
    /// </summary>
    public class Format2A
    {
        private RenviDex.DeviceModel.DeviceID deviceKey;
        private RenviDex.DeviceModel.Ak2DeviceID ak2DeviceKey;
        private AddrFmt addrFmt = new AddrFmt();
        private DstType dstType = new DstType();
        private SrcPort srcPort = new SrcPort();
        private DstPort dstPort = new DstPort();
        private MsgId msgId = new MsgId();
        private Subcode subCode = new Subcode();
        private Byte sizeFormat2AHeader = 10;
        
        public Format2A(){}
        
        //===========================================================
        // Class constructor
        // if Format2A.Serialize() and  Format2A.Deserialize() are invoked 
        // with this constructor then all the fields of Format2A are valid 
        //
        // Parameter
        //            ak2DeviceID    -- Ak2DeviceID Key
        //            deviceID        -- DNIP DeviceID Key
        //==========================================================

        public Format2A (DeviceID DeviceKey, Ak2DeviceID Ak2DeviceKey){
            deviceKey = DeviceKey;
            ak2DeviceKey = Ak2DeviceKey;
        }


        //==========================================================
        // Format2A.Serialize()
        // Description: Serialize Format2A message information into a byte stream 
        //
        // Parameter
        //           none
        //
        // This method can be invoked only if Format2A object is created 
        // using the following constructor
        // public Format2A (DeviceID DeviceKey, Ak2DeviceID Ak2DeviceKey);
        //
        // Return Value
        //           Byte[] ofarray of size 10 
        //               
        //==========================================================

        public Byte[] Serialize()
        {
            Byte[] fmt2ABuffer = new Byte[sizeFormat2AHeader];

            fmt2ABuffer[0] = this.AddrFmt.Value;
            // The network and device numbers are UInt16 but are written as one byte each; only
            // the low byte is kept.
            fmt2ABuffer[1] = (Byte)ak2DeviceKey.NetworkKey.NetworkNumber;
            fmt2ABuffer[2] = (Byte)ak2DeviceKey.Ak2DeviceNumber;
            fmt2ABuffer[3] = (Byte)deviceKey.NetworkKey.NetworkNumber;
            fmt2ABuffer[4] = (Byte)deviceKey.DeviceNumber;
            fmt2ABuffer[5] = this.DstType.Value;
            fmt2ABuffer[6] = this.SrcPort.Value;
            fmt2ABuffer[7] = this.DstPort.Value;
            fmt2ABuffer[8] = this.MsgId.Value;
            fmt2ABuffer[9] = SubCode.Value;
            
            return fmt2ABuffer;
        }


       
        //==========================================================
        // Format2A.Deserialize()
        // Description: Deserializes byte[] of size 10 into Format2A object
        //
        // Parameter
        //           Byte[]     -- Format2A message
        //
        // This method fills this Format2A object with the parameters
        // specified in DNIP 2A message
        //==========================================================

        public void Deserialize(Byte[] fmt2ABuffer)
        {
            // Deserialize reads the raw frame, where the header fields start at offset 7, not 0.
            // Byte 15 is the last one read, so the input needs at least 16 bytes.
            if (fmt2ABuffer.Length >= 16)
            {
                // One byte each, in the order Serialize writes them: the AK2 network and device
                // numbers at bytes 7-8, the DNIP ones at bytes 9-10.
                ak2DeviceKey = new Ak2DeviceID(fmt2ABuffer[8], new NetworkID(fmt2ABuffer[7]));
                deviceKey = new DeviceID(fmt2ABuffer[10], new NetworkID(fmt2ABuffer[9]));
                
                this.DstType.Value = fmt2ABuffer[11];
                this.SrcPort.Value = fmt2ABuffer[12];
                this.DstPort.Value = fmt2ABuffer[13];
                this.MsgId.Value = fmt2ABuffer[14];
                SubCode.Value = fmt2ABuffer[15];
            }
            else
            {
                throw new OverflowException("Format2A Buffer length is invalid");
            }
        }

        public Byte SizeFormat2AHeader
        {
            get { return sizeFormat2AHeader; }
        }

        public Subcode SubCode
        {
            get { return subCode; }
            set { subCode = value; }
        }

        public MsgId MsgId
        {
            get { return msgId; }
            set { msgId = value; }
        }

        public DstPort DstPort
        {
            get { return dstPort; }
            set { dstPort = value; }
        }

        public SrcPort SrcPort
        {
            get { return srcPort; }
            set { srcPort = value; }
        }

        public DstType DstType
        {
            get { return dstType; }
            set { dstType = value; }
        }

        public AddrFmt AddrFmt
        {
            get { return addrFmt; }
        }
    }
}
