/*
 * Plain data holder for one enumerated device interface: its path, names, instance id and parent
 * instance id.
 */
namespace FENLAFEN.WindowsBLE
{
    class BLEDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
    }
}
