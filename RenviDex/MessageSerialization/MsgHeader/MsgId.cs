/*
 * Holds the message id byte, 0 until set. Format2A writes it at header offset 8 and Format0 at
 * offset 6.
 */
using System;

namespace RenviDex.MessageSerialization.MsgHeader
{
    public class MsgId
    {
        private Byte msgId;

        public MsgId()
        {
            
        }

        public Byte Value
        {
            get { return msgId; }
            set { msgId = value; }
        }
    }
}
