namespace RenviDex.DeviceModel
{
    /// <summary>
    /// Destination types of a Format2A header.
    /// </summary>
    public enum AkDeviceType
    {
        Peripheral_Controller = 0x01,
    }
}
