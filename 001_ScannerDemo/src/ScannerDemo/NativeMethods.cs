/*
 * Declares the Win32 and HID functions, constants and structures used to find HID devices and talk
 * to them. In the usual Win32 sequence, HidD_GetHidGuid supplies the interface GUID.
 * SetupDiGetClassDevs and SetupDiEnumDeviceInterfaces then walk the devices, and
 * SetupDiGetDeviceInterfaceDetail yields each device path. CreateFile opens that path,
 * HidD_GetAttributes and HidP_GetCaps describe the device, ReadFile and WriteFile move reports,
 * and CloseHandle releases the handle. The structure layouts must match their native sizes,
 * because SetupAPI checks each cbSize.
 */
using System;
using System.Runtime.InteropServices;

namespace ScannerDemo
{
    class NativeMethods
    {
        /// <summary>
        /// Access rights for CreateFile's DesiredAccess argument; read and write together let one
        /// handle both send commands and receive reports.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Share modes let other processes keep the same device open while this handle exists.
        /// </summary>
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const int OPEN_EXISTING = 3;
        /// <summary>
        /// Has the same bit value as GENERIC_WRITE, but it belongs in CreateFile's
        /// FlagsAndAttributes argument, not in DesiredAccess.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000; // value = 0 (0x0), if synchronous I/O mode
        internal const int MAX_USB_DEVICES = 64;  // Max USB devices to retrieve

        internal enum NativeValues
        {
            /// <summary>
            /// CreateFile returns this on failure; as an IntPtr, -1 is all bits set in both 32- and
            /// 64-bit processes.
            /// </summary>
            INVALID_HANDLE_VALUE = -1,
        }

        /// <summary>
        /// Fills in the interface class GUID of HID devices, which is then passed as ClassGuid and
        /// interfaceClassGuid to the SetupAPI calls below.
        /// </summary>
        [DllImport("hid.dll", SetLastError = false)]
        internal static extern void HidD_GetHidGuid(out Guid HidGuid);

        /// <summary>
        /// Returns a device information set handle, or INVALID_HANDLE_VALUE on failure; the set
        /// must later be released with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
           ref Guid ClassGuid,                             // System-defined. Interface class GUID.
           [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,  // NULL always valid.
           IntPtr HwndParent,                    // Optional, can be NULL.
           DIGCF Flags);

        /// <summary>
        /// Flags are ORed together; for example, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE (0x12) lists
        /// only connected devices that expose the given interface GUID.
        /// </summary>
        internal enum DIGCF : int
        {
            DIGCF_DEFAULT = 0x00000001, // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        };

        /// <summary>
        /// Called with memberIndex 0, 1, 2 and so on; it returns false once the index passes the
        /// last interface in the set.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr hDevInfo,
            IntPtr devInfo,
            ref Guid interfaceClassGuid,
            uint memberIndex,
            out SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        /// <summary>
        /// A class rather than a struct, so it marshals as a pointer to its fields, which is the
        /// form SetupDiGetDeviceInterfaceDetail's last parameter takes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SP_DEVINFO_DATA
        {
            /// <summary>
            /// The marshaled size is 4+16+4+4 = 28 bytes in a 32-bit process and 4+16+4+8 = 32 in a
            /// 64-bit one.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            public Guid classGuid = Guid.Empty;
            public int devInst = 0;
            public IntPtr reserved = IntPtr.Zero;
        }

        /// <summary>
        /// Has the same layout and sizes as SP_DEVINFO_DATA (28 or 32 bytes); cbSize must hold that
        /// size before SetupAPI accepts the structure.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid interfaceClassGuid;
            public uint flags;
            public IntPtr reserved;
        }

        /// <summary>
        /// Usually called twice: first with a zero buffer and size 0 to learn requiredSize, then
        /// with a buffer of that size whose first int is SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr deviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            int deviceInterfaceDetailDataSize,
            ref int requiredSize,
            SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Only describes the fixed head of a variable-length block: devicePath holds just the
        /// first UTF-16 character, and the full path string starts at byte offset 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal int cbSize;
            internal short devicePath;
        }

        /// <summary>
        /// The cbSize that SetupDiGetDeviceInterfaceDetail checks: 6 in a 32-bit process (Pack = 2
        /// gives 4 for cbSize plus 2 for the first path character), 8 in a 64-bit one.
        /// </summary>
        internal static readonly int SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE = IntPtr.Size == 8 ? 8 : Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA));

        // Use a Win32 API function to return a handle or an INVALID_HANDLE_VALUE: 
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateFile(
        string FileName, 
        uint DesiredAccess, 
        uint ShareMode, 
        uint SecurityAttributes, 
        uint CreationDisposition, 
        uint FlagsAndAttributes, 
        IntPtr hTemplateFile);

        // Use a Win32 API function to return a Boolean: 
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(
            IntPtr hFile, 
            byte[] lpBuffer, 
            uint nNumberOfBytesToWrite, 
            ref uint nNumberOfBytesWrite, 
            IntPtr lpOverlapped);

        // Use a Win32 API function to return a Boolean: 
        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern Boolean ReadFile(
            IntPtr hFile, 
            byte[] lpBuffer, 
            uint nNumberOfBytesToRead, 
            ref uint lpNumberOfBytesRead, 
            IntPtr lpOverlapped);

        /// <summary>
        /// Allocates preparsed data for the open handle; the pointer is needed by HidP_GetCaps and
        /// must be released with HidD_FreePreparsedData.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetPreparsedData(IntPtr HidDeviceObject, out IntPtr pPreparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_FreePreparsedData(ref IntPtr pPreparsedData);
        [DllImport("hid.dll", SetLastError = false)]
        internal static extern bool HidD_GetAttributes(IntPtr hidDevice, out HID_ATTRIBUTES attributes);
        /// <summary>
        /// Size must be set before the call; the layout is 4+2+2+2 bytes.
        /// </summary>
        public struct HID_ATTRIBUTES
        {
            public uint Size;
            public ushort VendorID;
            public ushort ProductID;
            public ushort VersionNumber;
        }

        /// <summary>
        /// The report byte lengths give the buffer sizes for ReadFile and WriteFile on this device.
        /// </summary>
        internal struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;

            /// <summary>
            /// Keeps the 17 reserved native words inline so that the counts after them land at
            /// their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;

            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        /// <summary>
        /// Returns an NTSTATUS code; success is HIDP_STATUS_SUCCESS, which is not zero.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr PreparsedData, out HIDP_CAPS Capabilities);

        [DllImport("kernel32.dll")]
        internal static extern int CloseHandle(IntPtr hObject);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// CancelIoEx cancels pending I/O on the handle from any thread, and a zero lpOverlapped
        /// cancels all of it. CancelIo cancels only the I/O started by the calling thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);
        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern bool CancelIo(IntPtr hFile);
    }
}
