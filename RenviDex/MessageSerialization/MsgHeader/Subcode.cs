/*
 * Holds the header subcode byte, which defaults to 0xAA, so a header serialized without setting it
 * carries 0xAA rather than 0. The named values are in AK2MsgSubcodeConst.
 */
using System;


namespace RenviDex.MessageSerialization.MsgHeader
{
    public class Subcode
    {
        private Byte subCode = 0xAA;

        public Subcode()
        {
        }

        public Byte Value
        {
            set
            {
                subCode = value;
            }

            get
            {
                return subCode;
            }
        }

    }
}
