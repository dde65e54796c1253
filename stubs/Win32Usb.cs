using System;
using System.IO;
using System.Runtime.InteropServices;

namespace library.devices
{
    /// <summary>
    /// Stand-in for the Windows HID API (setupapi.dll, hid.dll, kernel32.dll), built where the OS
    /// is not Windows. The devices are the entries of the folder named by the environment variable
    /// HID_DEVICE_DIR, each one a device path such as a link to the stand-in device's terminal;
    /// with no such folder there is no device.
    /// </summary>
    public partial class Win32Usb
    {
        public const string HID_DEVICE_DIR = "HID_DEVICE_DIR";

        protected static void HidD_GetHidGuid(out Guid hidGuid)
        {
            hidGuid = Guid.Empty;
        }

        /// <summary>
        /// The device list is the folder's entries at the time of the call.
        /// </summary>
        protected static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr parent, uint flags)
        {
            string folder = Environment.GetEnvironmentVariable(HID_DEVICE_DIR);
            string[] paths = new string[0];
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                paths = Directory.GetFileSystemEntries(folder);
            }
            return GCHandle.ToIntPtr(GCHandle.Alloc(paths));
        }

        private static string[] devices(IntPtr deviceInfoSet)
        {
            return (string[])GCHandle.FromIntPtr(deviceInfoSet).Target;
        }

        protected static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, uint deviceInfoData, ref Guid classGuid, uint index, ref DeviceInterfaceData deviceInterfaceData)
        {
            if (index >= devices(deviceInfoSet).Length) return false;
            deviceInterfaceData.InterfaceClassGuid = classGuid;
            deviceInterfaceData.Reserved = new IntPtr(index);
            return true;
        }

        /// <summary>
        /// Without a buffer it only gives the size needed, and fails as the API does.
        /// </summary>
        protected static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, IntPtr detailData, uint detailDataSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            requiredSize = (uint)(4 + devices(deviceInfoSet)[deviceInterfaceData.Reserved.ToInt32()].Length + 1);
            return false;
        }

        protected static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, ref DeviceInterfaceDetailData detailData, uint detailDataSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            detailData.DevicePath = devices(deviceInfoSet)[deviceInterfaceData.Reserved.ToInt32()];
            return true;
        }

        protected static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            GCHandle.FromIntPtr(deviceInfoSet).Free();
            return true;
        }

        protected static IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flags, IntPtr templateFile)
        {
            try
            {
                // The handle is handed to the caller, who closes it, as with the API's.
                FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
                IntPtr handle = file.SafeFileHandle.DangerousGetHandle();
                file.SafeFileHandle.SetHandleAsInvalid();
                return handle;
            }
            catch (Exception e)
            {
                logger.Debug("CreateFile " + fileName + " " + e.Message);
                return InvalidHandleValue;
            }
        }

        protected static bool HidD_GetPreparsedData(IntPtr hidDevice, out IntPtr preparsedData)
        {
            preparsedData = hidDevice;
            return true;
        }

        protected static int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities)
        {
            capabilities = new HidCaps();
            capabilities.InputReportByteLength = (short)library.briritix.BririTixConstants.INPUT_REPORT_LENGTH;
            capabilities.OutputReportByteLength = (short)library.briritix.BririTixConstants.OUTPUT_REPORT_LENGTH;
            return 0;
        }

        protected static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
        {
            return true;
        }
    }
}
