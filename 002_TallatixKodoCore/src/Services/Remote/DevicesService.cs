/*
 * Device-level calls made through LoginService's client: listing a user's devices and the GoSync
 * workstations, reading storage stats, and posting device information, the machine name as an
 * alias and a TSM backup completion signal. Failure handling differs per method. GetAllDevice,
 * GetDeviceStorageStats and SendDeviceInfo catch every exception, while GetWorkstationsDetails,
 * SetDeviceName and TsmBackupDone have no handler of their own.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class DevicesService : LoginService
    {
        public DevicesService(string server, string clientId, string clientSecret) : base(server, clientId, clientSecret)
        {
        }

        /// <summary>
        /// Returns null both when any exception occurs and when no list comes back, so callers
        /// cannot tell the two apart.
        /// </summary>
        public List<DeviceListRecordForDevice> GetAllDevice(string guid)
        {
            try
            {
                var resource = string.Format("users/{0}/devices", guid);
                var resp = GetPlain<List<DeviceListRecordForDevice>>(resource);
                if (resp != null)
                {
                    return resp;
                }
            }
            catch
            {
            }

            return null;
        }

        public DeviceStorageStatsResponse GetDeviceStorageStats()
        {
            try
            {
                return GetPlain<DeviceStorageStatsResponse>("device/storagestats");
            }
            catch
            {
                // An empty stats object stands in for a failed request, so callers get default
                // values rather than null.
                return new DeviceStorageStatsResponse();
            }
        }

        public List<Workstation> GetWorkstationsDetails()
        {
            var workstations = new List<Workstation>();
            var resp = Get<WorkstationsResponse>("list/gosyncworkstations");
            // Workstations are added only on an OK code; any other result gives an empty list, not
            // null.
            if (resp != null && resp.ErrorCode == Services.Enums.KodoErrorCodes.OK)
            {
                workstations.AddRange(resp.Content.Elements);
            }

            return workstations;
        }


        public void SendDeviceInfo()
        {
            try
            {
                var deviceInfo = new DeviceInfoData();
                deviceInfo.operatingSystem = ManufactureHelper.GetOSVersion();
                deviceInfo.deviceId = ManufactureHelper.GetDeviceUuid();
                // IMEI and phone number are always sent as empty strings.
                deviceInfo.imei = "";
                deviceInfo.manufacturer = ManufactureHelper.GetManufacturer();
                deviceInfo.model = ManufactureHelper.GetModel();
                deviceInfo.phoneNumber = "";
                var resource = "device/info";
                Post<DeviceInfoData, object>(resource, deviceInfo);
            }
            catch
            {
            }
        }

        public void SetDeviceName()
        {
            // Diacritics are stripped from the machine name before it is posted as the device
            // alias.
            this.Post("session/setdevicealias", new ValueDto<string>(EncodingHelper.RemoveDiacritics(Environment.MachineName)));
        }

        public void TsmBackupDone()
        {
            // The response is discarded; issuing the GET is the whole signal.
            Get<object>("backup/tsmdone");
        }
    }
}
