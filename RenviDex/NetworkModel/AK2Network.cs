// AK2 Network representation that can represent the
// transport network independent representation
// that can be mapped to AK2 LPC network

using RenviDex.DeviceModel;
 
namespace RenviDex.NetworkModel
{
    /// <summary>
    /// There is no setter, so NetworkKey is always null as shown.
    /// </summary>
    public sealed class AK2Network
    {
        // This key is used to identify the network
        private NetworkID networkKey;

        public AK2Network() {
        }

        public NetworkID NetworkKey
        {
            get { return networkKey; }

        }

 
    }
}
