/*
 * Holds a read-only byte fixed at 0x38, which Format2A.Serialize writes as header byte 0. There is
 * no setter, so every instance gives the same value.
 */
using System;

namespace RenviDex.MessageSerialization.MsgHeader
{
    public class AddrFmt
    {
        private const Byte DNIP2FORMAT = 0x38;
        private Byte addrFmt = DNIP2FORMAT;

        public AddrFmt()
        {

        }

        public Byte Value
        {
            get { return addrFmt; }
        }
    }
}
