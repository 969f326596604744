/*
 * Holds the source port byte, 0 until set. Format2A writes it at header offset 6 and Format0 at
 * offset 4.
 */
using System;

namespace RenviDex.MessageSerialization.MsgHeader
{
    public class SrcPort
    {
        private Byte srcPort;

        public SrcPort()
        {
            
        }

        public Byte Value
        {
            get { return srcPort; }
            set { srcPort = value; }
        }
    }
}
