using System;
using RenviDex.NetworkModel;

namespace RenviDex.DeviceModel
{
    /// <summary>
    /// Ak2DeviceID holds the device number and networkKey, which together form the unique deviceID as per protocal document.
    /// </summary>
    public class Ak2DeviceID
    {
        /// <summary>
        /// A number and a network key together identify one device; with the parameterless
        /// constructor the number is 0 and the key is null.
        /// </summary>
        private UInt16 ak2DeviceNumber;
        private NetworkID ak2NetworkKey;

        /// <summary>
        /// Constructor
        /// </summary>
        public Ak2DeviceID() { }

        /// <summary>
        /// Paramtrized constructor with deviceNumber and networkKey as argumnets. 
        /// </summary>
        public Ak2DeviceID(UInt16 ak2DeviceNumber, NetworkID Ak2NetworkKey)
        {
            this.ak2DeviceNumber = ak2DeviceNumber;
            this.ak2NetworkKey = Ak2NetworkKey;
        }

        /// <summary>
        /// Gets the Device Number.
        /// </summary>
        public UInt16 Ak2DeviceNumber
        {
            get { return ak2DeviceNumber; }
        }
        public NetworkID NetworkKey
        {
            get { return ak2NetworkKey; }
        }
    }
}
