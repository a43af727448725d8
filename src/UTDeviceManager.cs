using System.Collections.Generic;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Base of the devices held by UTDeviceManager
    /// </summary>
    public abstract class UTBaseDevice
    {
        /// <summary>
        /// Release the device
        /// </summary>
        public abstract void Dispose();
    }

    /// <summary>
    /// Holds devices in the order added
    /// </summary>
    public class UTDeviceManager
    {
        private List<UTBaseDevice> m_Devices = new List<UTBaseDevice>();

        /// <summary>
        /// Add device
        /// </summary>
        public void AddDevice(UTBaseDevice aDevice)
        {
            m_Devices.Add(aDevice);
        }

        /// <summary>
        /// Get device
        /// </summary>
        public UTBaseDevice GetDevice(int aIndex)
        {
            return m_Devices[aIndex];
        }

        /// <summary>
        /// Device count
        /// </summary>
        public int DeviceCount
        {
            get { return m_Devices.Count; }
        }
    }
}
