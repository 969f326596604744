/*
 * Holds a 16-bit network number that only the constructor sets, or 0 from the parameterless one.
 * Format2A.Serialize writes only its low byte.
 */
using System;

namespace RenviDex.NetworkModel
{
    public class NetworkID
    {
        private UInt16 networkNumber;

        public NetworkID(){
        }

        public NetworkID (UInt16 networkNumber){
            this.networkNumber = networkNumber;
        }

        public UInt16 NetworkNumber
        {
            get { return networkNumber; }
        }   

    }
}
