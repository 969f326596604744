/*
 * Holds a single destination port byte behind a plain get/set Value property with no checks.
 */
namespace RenviDex.MessageSerialization.MsgHeader
{
    public class DstPort
    {
        private byte dstPort;

        public DstPort()
        { }

        public byte Value
        {
            get { return dstPort; }
            set { dstPort = value; }
        }
    }
}
