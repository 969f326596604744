/*
 * Holds a 516-byte buffer, sized for 512 data bytes plus 4, the same size as the body buffer in
 * AK2Message.Deserialize. Value can replace it with an array of any length.
 */
using System;

namespace RenviDex.MessageSerialization.DataBody
{
    public class AppData
    {
        private Byte[] dataBody = new Byte[512+4];

        public AppData()
        {
            
        }

        public Byte[] Value
        {
            get { return dataBody; }
            set { dataBody = value; }
        }
    }
}
