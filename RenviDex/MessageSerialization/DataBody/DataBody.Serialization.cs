using System;

namespace RenviDex.MessageSerialization.DataBody
{
    /// <summary>
    /// DataBody class which contains application data.
    /// </summary>
    public partial class DataBody
    {
        private AppData appData = new AppData();
        private UInt16 sizeOfappDataBody = 516; //516 bytes

        /// <summary>
        /// Serialize: Convert complex type into byte array.
        /// </summary>
        /// <returns>
        /// Serialized byte array
        /// </returns>
        public byte[] Serialize()
        {
            // Only the first 512 bytes of AppData are copied, so the last 4 bytes of the output
            // are always zero. This needs AppData.Value to hold at least 512 bytes.
            byte[] buffer = new byte[516];
            System.Array.Copy(this.AppData.Value, 0, buffer, 0, 516 - 4);
            return buffer;
        }

        /// <summary>
        /// Deserialize: Convert serialized byte array into complex type.
        /// </summary>
        /// <param name="appDataBuffer">
        /// Array of bytes which need to convert into complex type(structure).
        /// </param>
        public void Deserialize(byte[] appDataBuffer)
        {
            // Shorter input throws OverflowException; longer input is accepted and only the first
            // 516 bytes are copied.
            if (appDataBuffer.Length >= 516)
            {
                System.Array.Copy(appDataBuffer, 0, this.AppData.Value, 0, 516);
            }
            else
            {
                throw new OverflowException("Application Data Buffer length is invalid");
            }
        }

        /// <summary>
        /// sizeOfAppDataBody.
        /// </summary>
        public UInt16 SizeOfappDataBody
        {
            get { return sizeOfappDataBody; }
        }

        /// <summary>
        /// AppData
        /// </summary>
        public AppData AppData
        {
            get { return appData; }
            set { appData = value; }
        }
    }
}
