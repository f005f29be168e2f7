namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// device info data
    public class DeviceInfoData
    {
        /// device id
        public string deviceId { get; set; }
        /// device's IMEI
        public string imei { get; set; }
        /// device's manufacturer
        public string manufacturer { get; set; }
        /// device's model
        public string model { get; set; }
        /// operating system
        public string operatingSystem { get; set; }
        /// phone number
        public string phoneNumber { get; set; }
    }
}
