using System.Runtime.InteropServices;

namespace EvnoVia.Engine.Models
{
    /// <summary>
    /// Interface for passing BluetoothDeviceModel from outside
    /// </summary>
    [Guid("794C1820-04FA-1016-128F-FD858B95C980")]
    public interface IBluetoothDeviceModel
    {
        /// <summary>
        /// BT MAC-adress of pinpad device
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Name of pinpad device
        /// </summary>
        string Name { get; set; }
    }
}
