/*
 * Walks the present HID device interfaces through SetupAPI, picks the first whose path contains
 * one of the known vendor/product substrings, and builds the matching Scanner object carrying that
 * path. Keyboard-mode types count as found without opening anything. POS-mode types go to the
 * HidPosDevice singleton, which opens a handle and wraps it in an overlapped FileStream; it starts
 * a background reader thread only if the scanner's serial-number read succeeds. OutputToDevice,
 * InputFromDevice and TryCancelIo all share that one handle and stream, so OpenDevice must succeed
 * before any of them does useful work. The reader thread polls the connected scanner and raises
 * DataReceived for each non-empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ScannerDemo
{
    class HidDevice
    {
        /// <summary>
        /// Each value is a lowercase "vid_xxxx&amp;pid_xxxx" substring tested with case-sensitive
        /// string.Contains against a device interface path, so it must appear in the path in
        /// exactly this form. The same ids are repeated as numbers in FindHidDevice, so the two
        /// places must be changed together.
        /// </summary>
        static Dictionary<Scanner.ScannerType, string> knownScanners =
            new Dictionary<Scanner.ScannerType, string>() {
                    { Scanner.ScannerType.LanmefenUsbHidPos,  "vid_0416&pid_0922" },
                    { Scanner.ScannerType.NUsbHidPos,       "vid_1eab&pid_8010" },
                    { Scanner.ScannerType.LanmefenUsbHidKeyboard,  "vid_0416&pid_0921" },
                    { Scanner.ScannerType.NUsbHidKeyboard,       "vid_1eab&pid_8003" }
            };

        /// <summary>
        /// Returns true at once for keyboard-mode types, since no handle is needed. For POS-mode
        /// types the result is whatever HidPosDevice reports after opening the device and reading
        /// the serial number. When nothing matches, foundScanner is Scanner.None and the result is
        /// false.
        /// </summary>
        static internal bool FindHidDevice(out Scanner foundScanner)
        {
            string foundDevicePath;
            var foundType = GetFirstSupportedHidDevice(knownScanners, out foundDevicePath);

            if (foundType == Scanner.ScannerType.None)
            {
                foundScanner = Scanner.None;
                return false;
            }

            // The VendorId/ProductId literals mirror the knownScanners strings for the same type;
            // for example, 0x0416/0x0921 corresponds to "vid_0416&pid_0921".
            switch (foundType)
            {
                case Scanner.ScannerType.LanmefenUsbHidKeyboard:
                    foundScanner = new ScannerLanmefen
                    {
                        Type = Scanner.ScannerType.LanmefenUsbHidKeyboard,
                        VendorId = 0x0416,
                        ProductId = 0x0921
                    };
                    break;
                case Scanner.ScannerType.NUsbHidKeyboard:
                    foundScanner = new ScannerN
                    {
                        Type = Scanner.ScannerType.NUsbHidKeyboard,
                        VendorId = 0x1EAB,
                        ProductId = 0x8003
                    };
                    break;
                case Scanner.ScannerType.LanmefenUsbHidPos:
                    foundScanner = new ScannerLanmefen
                    {
                        Type = Scanner.ScannerType.LanmefenUsbHidPos,
                        VendorId = 0x0416,
                        ProductId = 0x0922
                    };
                    break;
                case Scanner.ScannerType.NUsbHidPos:
                    foundScanner = new ScannerN
                    {
                        Type = Scanner.ScannerType.NUsbHidPos,
                        VendorId = 0x1EAB,
                        ProductId = 0x8010
                    };
                    break;
                default:
                    foundScanner = Scanner.None;
                    return false;
            }

            // DevicePath must be set before TryStartMonitoringHidPosDevice, because OpenDevice
            // opens the device from scanner.DevicePath.
            foundScanner.DevicePath = foundDevicePath;
            if (foundScanner.IsUsbHidKeyboardType)
            {
                return true;
            }
            else if (foundScanner.IsUsbHidPosType)
            {
                return HidPosDevice.Current.TryStartMonitoringHidPosDevice(foundScanner);
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// return the device path of the first device found with the given vendor and product id. return null if none found.
        /// </summary>
        /// <returns>The first found device path, or null.</returns>
        private static string GetFirstHidDevice(ushort vendorId, ushort productId)
        {
            IntPtr deviceInfoList = IntPtr.Zero;
            try
            {
                // get HID device list.
                Guid hidClassGuid;
                NativeMethods.HidD_GetHidGuid(out hidClassGuid);

                // DIGCF_PRESENT restricts the set to devices currently connected, and
                // DIGCF_DEVICEINTERFACE makes the GUID act as an interface class, so each
                // enumerated item has a path that CreateFile can open.
                deviceInfoList = NativeMethods.SetupDiGetClassDevs(ref hidClassGuid, null, IntPtr.Zero,
                                                                 NativeMethods.DIGCF.DIGCF_DEVICEINTERFACE |
                                                                 NativeMethods.DIGCF.DIGCF_PRESENT);
                if (deviceInfoList == IntPtr.Zero)
                {
                    return null;
                }

                // enumerate and find the device.
                NativeMethods.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                // SetupAPI rejects the structure unless cbSize holds its marshalled size, so it is
                // filled in before the first enumeration call.
                deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);
                string foundDeviceName = null;
                // Stops at MAX_USB_DEVICES or when SetupDiEnumDeviceInterfaces returns false,
                // which is how SetupAPI signals that no more interfaces exist at that index.
                for (uint index = 0; index < NativeMethods.MAX_USB_DEVICES; index++)
                {
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoList, IntPtr.Zero, ref hidClassGuid, index, out deviceInterfaceData))
                    {
                        break;
                    }

                    // get device detail.
                    NativeMethods.SP_DEVINFO_DATA devinfo = new NativeMethods.SP_DEVINFO_DATA();
                    Int32 requiredLength = 0;
                    // The first call passes no buffer, only to learn requiredLength; its failure
                    // is expected and ignored.
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoList, ref deviceInterfaceData, IntPtr.Zero, 0, ref requiredLength, devinfo);
                    IntPtr detailDataBuffer = Marshal.AllocHGlobal(requiredLength);
                    NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA deviceDetail = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA();
                    // cbSize must be the size of the fixed part of the detail structure, not
                    // requiredLength, or SetupAPI refuses the buffer.
                    deviceDetail.cbSize = NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE;
                    Marshal.StructureToPtr(deviceDetail, detailDataBuffer, false);
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoList, ref deviceInterfaceData, detailDataBuffer, requiredLength, ref requiredLength, devinfo))
                    {
                        // x4 gives lowercase, zero-padded hex: vendorId 0x0416 and productId
                        // 0x0921 become "vid_0416&pid_0921", matching the form used in
                        // knownScanners.
                        string vendorIdAndProductId = string.Format("vid_{0:x4}&pid_{1:x4}", vendorId, productId);
                        // The device path string starts right after the 4-byte cbSize field of the
                        // detail structure, hence the offset of 4.
                        string devicePath = Marshal.PtrToStringAuto(IntPtr.Add(detailDataBuffer, 4));
                        if (devicePath.Contains(vendorIdAndProductId))
                        {
                            // get the device name.
                            foundDeviceName = devicePath;
                        }
                    }
                    // The buffer is freed on every iteration whether or not the path matched,
                    // before the loop decides to stop.
                    Marshal.FreeHGlobal(detailDataBuffer);
                    if (!string.IsNullOrEmpty(foundDeviceName))
                    {
                        break;
                    }
                }
                return foundDeviceName;
            }
            catch (Exception)
            {
                // Any exception during enumeration is reported as "not found" rather than
                // propagated; the finally block still releases the device info list.
                return null;
            }
            finally
            {
                if (deviceInfoList != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoList);
                }
            }
        }

        /// <summary>
        /// return the type of the first supported device found and its device path. return ScannerType.None if no device supported.
        /// </summary>
        /// <returns>The type of the first found supported device, or ScannerType.None.</returns>
        private static Scanner.ScannerType GetFirstSupportedHidDevice(Dictionary<Scanner.ScannerType, string> knownScanners, out string foundDevicePath)
        {
            IntPtr deviceInfoList = IntPtr.Zero;
            try
            {
                // get HID device list.
                Guid hidClassGuid;
                NativeMethods.HidD_GetHidGuid(out hidClassGuid);

                deviceInfoList = NativeMethods.SetupDiGetClassDevs(ref hidClassGuid, null, IntPtr.Zero,
                                                                 NativeMethods.DIGCF.DIGCF_DEVICEINTERFACE |
                                                                 NativeMethods.DIGCF.DIGCF_PRESENT);
                if (deviceInfoList == IntPtr.Zero)
                {
                    foundDevicePath = null;
                    return Scanner.ScannerType.None;
                }

                // enumerate and find the device.
                NativeMethods.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);

                for (uint index = 0; index < NativeMethods.MAX_USB_DEVICES; index++)
                {
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoList, IntPtr.Zero, ref hidClassGuid, index, out deviceInterfaceData))
                    {
                        break;
                    }

                    // get device detail.
                    NativeMethods.SP_DEVINFO_DATA devinfo = new NativeMethods.SP_DEVINFO_DATA();
                    Int32 requiredLength = 0;
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoList, ref deviceInterfaceData, IntPtr.Zero, 0, ref requiredLength, devinfo);
                    IntPtr detailDataBuffer = Marshal.AllocHGlobal(requiredLength);
                    NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA deviceDetail = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA();
                    deviceDetail.cbSize = NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE;
                    Marshal.StructureToPtr(deviceDetail, detailDataBuffer, false);
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoList, ref deviceInterfaceData, detailDataBuffer, requiredLength, ref requiredLength, devinfo))
                    {
                        string devicePath = Marshal.PtrToStringAuto(IntPtr.Add(detailDataBuffer, 4));
                        // The first dictionary entry whose substring occurs in this path decides
                        // the returned type; later entries are not checked for the same device.
                        foreach (var scanner in knownScanners)
                        {
                            if (devicePath.Contains(scanner.Value))
                            {
                                // get the device name.
                                Marshal.FreeHGlobal(detailDataBuffer);
                                foundDevicePath = devicePath;
                                return scanner.Key;
                            }
                        }
                    }
                    Marshal.FreeHGlobal(detailDataBuffer);
                }

                foundDevicePath = null;
                return Scanner.ScannerType.None;
            }
            catch (Exception)
            {
                // Any failure is reported the same way as no match: ScannerType.None with a null
                // path.
                foundDevicePath = null;
                return Scanner.ScannerType.None;
            }
            finally
            {
                if (deviceInfoList != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoList);
                }
            }
        }
    }

    /// <summary>
    /// Holds a single open POS-mode device, its report lengths and the stream over it. The state is
    /// per instance, but callers reach it through the Current singleton.
    /// </summary>
    class HidPosDevice: HidDevice
    {
        IntPtr deviceHandle;
        /// <summary>
        /// Both lengths come from HidP_GetCaps in OpenDevice. Writes are padded up to
        /// outputReportLength, and each read requests inputReportLength bytes.
        /// </summary>
        int outputReportLength;
        int inputReportLength;
        FileStream deviceIoStream;

        /// <summary>
        /// Created on first access to Current and then reused, so every caller shares one handle
        /// and one reader thread.
        /// </summary>
        static HidPosDevice current = null;
        internal static HidPosDevice Current
        {
            get
            {
                if (current == null)
                    current = new HidPosDevice();
                return current;
            }
        }


        /// <summary>
        /// Opens the device, then asks the type-specific scanner class to read its serial number
        /// over the open handle. If that read fails, the stream and handle are released and false
        /// is returned. Types other than the two POS types return false.
        /// </summary>
        internal bool TryStartMonitoringHidPosDevice(Scanner scanner)
        {
            if (!OpenDevice(scanner.DevicePath))
                return false;

            bool isSnRead;
            switch (scanner.Type)
            {
                case Scanner.ScannerType.LanmefenUsbHidPos:
                    isSnRead = (scanner as ScannerLanmefen).TryReadScannerSnByPosHid();
                    break;
                case Scanner.ScannerType.NUsbHidPos:
                    isSnRead = (scanner as ScannerN).TryReadScannerSnByPosHid();
                    break;
                default:
                    return false;
            }

            if (!isSnRead)
            {
                // The stream is disposed first. Because its SafeFileHandle was created without
                // ownership, disposing it does not close the handle, so CloseHandle is still
                // needed and deviceHandle is zeroed afterwards.
                deviceIoStream.Dispose();
                NativeMethods.CloseHandle(deviceHandle);
                deviceHandle = IntPtr.Zero;
                return false;
            }

            // The reader thread starts only after the serial-number read succeeds, so a failed
            // handshake leaves no thread running, and the device is closed again.
            KeepReadingThread = new Thread(KeepReadingFromDevice) { IsBackground = true };
            KeepReadingThread.Start();
            return true;
        }


        Thread KeepReadingThread = null;
        /// <summary>
        /// Waits 300 ms, then loops, reading from ScannerControl.Current.connectedScanner and
        /// raising DataReceived for each non-empty result. The loop ends only when the connected
        /// scanner's type is no longer one of the two POS types.
        /// </summary>
        void KeepReadingFromDevice()
        {
            Thread.Sleep(300);
            try
            {
                while (true)
                {
                    try
                    {
                        // The type is read again on every pass, so changing connectedScanner to a
                        // non-POS type stops the thread at its next iteration.
                        switch (ScannerControl.Current.connectedScanner.Type)
                        {
                            case Scanner.ScannerType.LanmefenUsbHidPos:
                                {
                                    var scanner = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                                    var dataRead = scanner.ReadByHidpos();
                                    if (!string.IsNullOrEmpty(dataRead))
                                        DataReceived(this, new ReceivedDataEventArgs(dataRead));
                                }
                                break;
                            case Scanner.ScannerType.NUsbHidPos:
                                {
                                    var scanner = ScannerControl.Current.connectedScanner as ScannerN;
                                    var dataRead = scanner.ReadByHidpos();
                                    if (!string.IsNullOrEmpty(dataRead))
                                        DataReceived(this, new ReceivedDataEventArgs(dataRead));
                                }
                                break;
                            default:
                                return;
                        }
                    }
                    catch (Exception)
                    {
                        // A failed read waits 100 ms before the next try, so repeated failures do
                        // not spin the CPU.
                        Thread.Sleep(100);
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // device gone away or driver hang. 
                ScannerControl.Current.OnHidScannerGone();
            }
        }

        // IDisposable
        public class ReceivedDataEventArgs : EventArgs, IDisposable
        {
            /// <summary>
            /// The text produced by the scanner's ReadByHidpos call; it is never null or empty when
            /// the event is raised from the reader thread.
            /// </summary>
            public string Data { get; }

            public ReceivedDataEventArgs(string data)
            {
                Data = data;
            }

            #region IDisposable Support
            /// <summary>
            /// Only records that Dispose ran; there are no resources to release.
            /// </summary>
            private bool disposedValue = false; // 要检测冗余调用
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                    }

                    disposedValue = true;
                }
            }

            // 添加此代码以正确实现可处置模式。
            void IDisposable.Dispose()
            {
                // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
                Dispose(true);
            }
            #endregion
        }

        public event EventHandler<ReceivedDataEventArgs> DataReceived;

        /// <summary>
        /// CancelIoEx with a null OVERLAPPED pointer cancels every pending I/O request on the
        /// handle from any thread. The call is skipped when no valid handle is open.
        /// </summary>
        internal void TryCancelIo()
        {
            if (deviceHandle != IntPtr.Zero && deviceHandle != new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
            {
                NativeMethods.CancelIoEx(deviceHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Opens the device shared for read and write with FILE_FLAG_OVERLAPPED, records the input
        /// and output report lengths, and wraps the handle in an asynchronous FileStream. Any
        /// exception or an invalid handle returns false.
        /// </summary>
        public bool OpenDevice(string devicePath)
        {
            try
            {
                // builder a handle.
                deviceHandle = NativeMethods.CreateFile(devicePath,
                                           NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE,
                                           NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                                           0,
                                           NativeMethods.OPEN_EXISTING,
                                           NativeMethods.FILE_FLAG_OVERLAPPED,
                                           IntPtr.Zero);
                if (deviceHandle == new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
                {
                    return false;
                }

                // get attribute and set data length.
                NativeMethods.HID_ATTRIBUTES attributes;
                NativeMethods.HidD_GetAttributes(deviceHandle, out attributes);
                IntPtr preparsedData;
                NativeMethods.HidD_GetPreparsedData(deviceHandle, out preparsedData);
                NativeMethods.HIDP_CAPS hidCaps;
                NativeMethods.HidP_GetCaps(preparsedData, out hidCaps);
                // The preparsed data is needed only for HidP_GetCaps, so it is freed as soon as
                // the capabilities have been read.
                NativeMethods.HidD_FreePreparsedData(ref preparsedData);
                outputReportLength = hidCaps.OutputReportByteLength;
                inputReportLength = hidCaps.InputReportByteLength;

                // create I/O stream that is based on asynchronized IO.
                var safeFileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(deviceHandle, false);
                // isAsync must be true because the handle was opened with FILE_FLAG_OVERLAPPED,
                // and FileStream requires the two to agree.
                deviceIoStream = new FileStream(safeFileHandle, FileAccess.ReadWrite, 4096, true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when no device is open or the write throws. Data shorter than the output
        /// report is zero-padded: a 64-byte buffer with outputReportLength 65 is sent as 65 bytes
        /// ending in one zero. Longer data is written unchanged.
        /// </summary>
        internal bool OutputToDevice(byte[] data)
        {
            try
            {
                if (deviceHandle == IntPtr.Zero || deviceHandle == new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
                {
                    return false;
                }

                // output.
                var bufferToSend = data;
                if (bufferToSend.Length < outputReportLength)
                    bufferToSend = Toolkit.ArrayControl.ConcatArray(bufferToSend, new byte[outputReportLength - bufferToSend.Length]);

                deviceIoStream.Write(bufferToSend, 0, bufferToSend.Length);
                deviceIoStream.Flush();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // return as buffer contents.
        internal async Task<byte[]> InputFromDevice()
        {
            while (true)
            {
                try
                {
                    byte[] buffer = new byte[inputReportLength];

                    int bytesRead = await deviceIoStream.ReadAsync(buffer, 0, inputReportLength);

                    if (bytesRead == 0)
                    {
                        return null;
                    }

                    return buffer;
                }
                catch (Exception)
                {
                    NativeMethods.CloseHandle(deviceHandle);    // 插拔设备时要求及时关闭句柄，否则重新插入时会句柄无效
                    deviceHandle = IntPtr.Zero;

                    ScannerControl.Current.OnHidScannerGone();
                    throw;
                }
            }
        }
    }

}
