using System;
using RenviDex.NetworkModel;

namespace RenviDex.DeviceModel
{
    /// <summary>
    /// DeviceID consists of device number and nerwork key, together they identify a device. contructors are avalible
    /// </summary>
    public class DeviceID
    {
        private UInt16 deviceNumber;
        private NetworkID networkKey;

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceID() { }

        /// <summary>
        /// Paramtrized constructor with deviceNumber and networkKey as argumnets. 
        /// </summary>
        public DeviceID(UInt16 deviceNumber, NetworkID networkKey)
        {
            this.deviceNumber = deviceNumber;
            this.networkKey = networkKey;
        }

        /// <summary>
        /// Gets the Device Number.
        /// </summary>
        public UInt16 DeviceNumber
        {
            get { return deviceNumber; }
        }

        /// <summary>
        /// networkKey as uniwue identifier for the device
        /// </summary>
        public NetworkID NetworkKey
        {
            get { return networkKey; }
        }
    }
}
