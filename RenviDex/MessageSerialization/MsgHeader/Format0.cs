using System;

using RenviDex.DeviceModel;
using RenviDex.NetworkModel;


namespace RenviDex.MessageSerialization.MsgHeader
{
    /// <summary>
    /// This is an 8-byte header with no address-format byte. Its private fields and members
    /// declared with new hide the ones in Format2A, so calls made through a Format2A reference
    /// reach the base implementation.
    /// </summary>
    public class Format0 : Format2A
    {
        private RenviDex.DeviceModel.DeviceID deviceKey;
        private RenviDex.DeviceModel.Ak2DeviceID ak2DeviceKey;
        private SrcPort srcPort = new SrcPort();
        private DstPort dstPort = new DstPort();
        private MsgId msgId = new MsgId();
        private Subcode subCode = new Subcode();
        private Byte sizeFormat0Header = 8;

        public Format0(){}

        //===========================================================
        // Class constructor
        // if Format0.Serialize() and  Format0.Deserialize() are invoked 
        // with this constructor then all the fields of Format0 are valid 
        //
        // Parameter
        //            ak2DeviceID    -- Ak2DeviceID Key
        //            deviceID        -- DNIP DeviceID Key
        //==========================================================

        public Format0(DeviceID DeviceKey, Ak2DeviceID Ak2DeviceKey)
        {
            deviceKey = DeviceKey;
            ak2DeviceKey = Ak2DeviceKey;
        }


        //==========================================================
        // Format0.Serialize()
        // Description: Serialize Format0 message information into a byte stream 
        //
        // Parameter
        //           none
        //
        // This method can be invoked only if Format0 object is created 
        // using the following constructor
        // public Format0 (DeviceID DeviceKey, Ak2DeviceID Ak2DeviceKey);
        //
        // Return Value
        //           Byte[] ofarray of size 8 
        //               
        //==========================================================

        public new Byte[] Serialize()
        {
            Byte[] fmt0Buffer = new Byte[sizeFormat0Header];

            // Each identifier is written as a single byte, and values above 255 make
            // Convert.ToByte throw.
            fmt0Buffer[0] = Convert.ToByte(ak2DeviceKey.NetworkKey.NetworkNumber);
            fmt0Buffer[1] = Convert.ToByte(ak2DeviceKey.Ak2DeviceNumber);
            fmt0Buffer[2] = Convert.ToByte(deviceKey.NetworkKey.NetworkNumber);
            fmt0Buffer[3] = Convert.ToByte(deviceKey.DeviceNumber);
            fmt0Buffer[4] = this.SrcPort.Value;
            fmt0Buffer[5] = this.DstPort.Value;
            fmt0Buffer[6] = this.MsgId.Value;
            fmt0Buffer[7] = SubCode.Value;

            return fmt0Buffer;
        }



        //==========================================================
        // Format0.Deserialize()
        // Description: Deserializes byte[] of size 8 into Format0 object
        //
        // Parameter
        //           Byte[]     -- Format0 message
        //
        // This method fills this Format0 object with the parameters
        // specified in the message
        //==========================================================

        public new void Deserialize(Byte[] fmt0Buffer)
        {
            // Bytes 0..7 are read, the whole header.
            if (fmt0Buffer.Length >= sizeFormat0Header)
            {
                // One byte each, in the order Serialize writes them: the AK2 network and device
                // numbers, then the DNIP ones.
                ak2DeviceKey = new Ak2DeviceID(fmt0Buffer[1], new NetworkID(fmt0Buffer[0]));
                deviceKey = new DeviceID(fmt0Buffer[3], new NetworkID(fmt0Buffer[2]));
                
                this.SrcPort.Value = fmt0Buffer[4];
                this.DstPort.Value = fmt0Buffer[5];
                this.MsgId.Value = fmt0Buffer[6];
                SubCode.Value = fmt0Buffer[7];
            }
            else
            {
                throw new OverflowException("Format0 Buffer length is invalid");
            }
        }
        public Byte SizeFormat0Header
        {
            get { return sizeFormat0Header; }
        }
    }
}
