/*
 * Holds a byte that is 0 until set. Format2A writes it at header offset 5 and reads it back from
 * raw frame byte 11.
 */
using System;

namespace RenviDex.MessageSerialization.MsgHeader
{
    public class DstType
    {
        private Byte dstType;

        public DstType()
        {
            
        }

        public Byte Value
        {
            get { return dstType; }
            set { dstType = value; }
        }
    }
}
