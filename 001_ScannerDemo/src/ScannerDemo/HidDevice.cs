/*
 * Finds the first present HID device interface whose path contains one of four known
 * vendor/product substrings, builds the matching Scanner object and, for the HID POS kinds, opens
 * the device for report I/O. HidDevice.FindHidDevice finds the device through SetupAPI
 * enumeration. Keyboard kinds are returned at once, while POS kinds go to the single
 * HidPosDevice.Current. That instance opens the path, has the scanner read its serial number, then
 * starts a background thread that reads in a loop and raises DataReceived. The handle, its
 * FileStream and the report lengths live in that one shared instance, so OpenDevice must succeed
 * before OutputToDevice or InputFromDevice can work.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Toolkit;

namespace ScannerDemo
{
    class HidDevice
    {
        /// <summary>
        /// Maps each detectable scanner type to the substring looked for in a device interface
        /// path. Contains is an ordinal, case-sensitive match, so these lowercase strings only
        /// match a path that spells the IDs in lowercase too.
        /// </summary>
        static Dictionary<Scanner.ScannerType, string> knownScanners = new Dictionary<Scanner.ScannerType, string>()
        {
            { Scanner.ScannerType.LanmefenUsbHidPos, "vid_0416&pid_0922" }, { Scanner.ScannerType.NUsbHidPos, "vid_1eab&pid_8010" },
            { Scanner.ScannerType.LanmefenUsbHidKeyboard, "vid_0416&pid_0921" }, { Scanner.ScannerType.NUsbHidKeyboard, "vid_1eab&pid_8003" }
        };
        /// <summary>
        /// Returns true only when a known device was found and is ready to use: keyboard kinds need
        /// nothing more, while POS kinds also need TryStartMonitoringHidPosDevice to succeed. On
        /// false, foundScanner is Scanner.None, except when a POS device was found but could not be
        /// started; then it is the built scanner with its path set.
        /// </summary>
        internal static bool FindHidDevice(out Scanner foundScanner)
        {
            // Stops at the first present interface whose path matches any entry; devicePath is
            // null when nothing matched.
            Scanner.ScannerType detectedScannerType = GetFirstSupportedHidDevice(knownScanners, out string devicePath);
            if (detectedScannerType == Scanner.ScannerType.None)
            {
                foundScanner = Scanner.None;
                return false;
            }
            else
            {
                // VendorId and ProductId hold the same numbers as the matched substring, e.g.
                // NUsbHidPos carries 0x1EAB and 0x8010 for "vid_1eab&pid_8010".
                switch (detectedScannerType)
                {
                    case Scanner.ScannerType.LanmefenUsbHidKeyboard:
                        foundScanner = new ScannerLanmefen()
                        {
                            Type = Scanner.ScannerType.LanmefenUsbHidKeyboard,
                            VendorId = 0x0416,
                            ProductId = 0x0921
                        };
                        break;
                    case Scanner.ScannerType.NUsbHidKeyboard:
                        foundScanner = new ScannerN()
                        {
                            Type = Scanner.ScannerType.NUsbHidKeyboard,
                            VendorId = 0x1EAB,
                            ProductId = 0x8003
                        };
                        break;
                    case Scanner.ScannerType.LanmefenUsbHidPos:
                        foundScanner = new ScannerLanmefen()
                        {
                            Type = Scanner.ScannerType.LanmefenUsbHidPos,
                            VendorId = 0x0416,
                            ProductId = 0x0922
                        };
                        break;
                    case Scanner.ScannerType.NUsbHidPos:
                        foundScanner = new ScannerN()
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
                // Set after the switch so each constructed scanner gets it;
                // TryStartMonitoringHidPosDevice opens this path.
                foundScanner.DevicePath = devicePath;
                if (foundScanner.IsUsbHidKeyboardType)
                {
                    return true;
                }
                else if (foundScanner.IsUsbHidPosType)
                {
                    // The result of opening the device and starting the monitor becomes the result
                    // of the search.
                    return HidPosDevice.Current.TryStartMonitoringHidPosDevice(foundScanner);
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Walks the same SetupAPI enumeration as GetFirstSupportedHidDevice but looks for a single
        /// vendor/product pair. Returns the first matching interface path, or null when the class
        /// list cannot be obtained, no interface matches within MAX_USB_DEVICES entries, or any
        /// exception is thrown.
        /// </summary>
        static string GetFirstHidDevice(ushort vendorId, ushort productId)
        {
            IntPtr fstDevInfoSet = IntPtr.Zero;
            try
            {
                Guid hidClassGuid;
                NativeMethods.HidD_GetHidGuid(out hidClassGuid);
                // DIGCF_PRESENT limits the list to devices now attached, and DIGCF_DEVICEINTERFACE
                // makes the GUID an interface class so its interfaces can be enumerated.
                fstDevInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidClassGuid,
                                                                  null,
                                                                  IntPtr.Zero,
                                                                  NativeMethods.DIGCF.DIGCF_PRESENT | NativeMethods.DIGCF.DIGCF_DEVICEINTERFACE);
                if (fstDevInfoSet == IntPtr.Zero)
                {
                    return null;
                }

                NativeMethods.SP_DEVICE_INTERFACE_DATA fstDevInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                // SetupDiEnumDeviceInterfaces checks cbSize, so it is set to the struct's
                // marshalled size before the first call.
                fstDevInterfaceData.cbSize = (uint)Marshal.SizeOf(fstDevInterfaceData);
                string foundDevicePath = null;

                // Enumeration fails once memberIdx passes the last interface, which ends the loop;
                // MAX_USB_DEVICES only caps the walk.
                for (uint memberIdx = 0; memberIdx < NativeMethods.MAX_USB_DEVICES; memberIdx++)
                {
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(
                        fstDevInfoSet,
                        IntPtr.Zero, 
                        ref hidClassGuid, 
                        memberIdx, 
                        out fstDevInterfaceData))
                    {
                        break;
                    }

                    NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();
                    int size = 0;
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(  // Get the required size to allocate.
                        fstDevInfoSet,
                        ref fstDevInterfaceData,
                        IntPtr.Zero,
                        0,
                        ref size,
                        devInfoData);
                    // size now holds the byte count from the sizing call, covering the cbSize
                    // header and the path string.
                    IntPtr devInterfaceDetailPtr = Marshal.AllocHGlobal(size);

                    // cbSize must be the fixed header size, not the allocated size.
                    NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA devInterfaceDetailData 
                        = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA
                        {
                            cbSize = NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE
                        };
                    // Writes the header into the unmanaged buffer so the second call finds the
                    // expected cbSize there.
                    Marshal.StructureToPtr(devInterfaceDetailData, devInterfaceDetailPtr, false);

                    // Get the device/interface path.
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        fstDevInfoSet,
                        ref fstDevInterfaceData,
                        devInterfaceDetailPtr,
                        size,
                        ref size,
                        devInfoData))
                    {
                        // Example: vendorId 0x416 and productId 0x922 format as
                        // "vid_0416&pid_0922", since x4 pads to four lowercase hex digits.
                        string wantedVidPid = $"vid_{vendorId:x4}&pid_{productId:x4}";
                        // The path starts right after the 4-byte cbSize field of the detail
                        // structure, hence the offset of 4.
                        string devicePath = Marshal.PtrToStringAuto(IntPtr.Add(devInterfaceDetailPtr, 4));
                        if (devicePath.Contains(wantedVidPid))
                        {
                            foundDevicePath = devicePath;
                        }
                    }
                    // Freed on each pass whether or not the path matched; by then the path has
                    // been copied into a managed string.
                    Marshal.FreeHGlobal(devInterfaceDetailPtr);

                    // A match ends the walk, so the first matching interface in enumeration order
                    // wins.
                    if (!string.IsNullOrEmpty(foundDevicePath))
                    {
                        break;
                    }
                }
                return foundDevicePath;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (fstDevInfoSet != IntPtr.Zero)
                {
                    // Once obtained, the device information list is destroyed on every exit,
                    // including the exception case.
                    NativeMethods.SetupDiDestroyDeviceInfoList(fstDevInfoSet);
                }
            }
        }
        /// <summary>
        /// Same enumeration as GetFirstHidDevice, but each interface path is tested against every
        /// entry of knownScanners. The first interface that contains any entry's substring decides
        /// the returned type and foundDevicePath. If nothing matches or anything throws, it returns
        /// ScannerType.None with a null path.
        /// </summary>
        static Scanner.ScannerType GetFirstSupportedHidDevice(Dictionary<Scanner.ScannerType, string> knownScanners, out string foundDevicePath)
        {
            IntPtr fstDevInfoSet = IntPtr.Zero;
            try
            {
                Guid hidClassGuid;
                NativeMethods.HidD_GetHidGuid(out hidClassGuid);
                fstDevInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidClassGuid,
                                                                  null,
                                                                  IntPtr.Zero,
                                                                  NativeMethods.DIGCF.DIGCF_PRESENT | NativeMethods.DIGCF.DIGCF_DEVICEINTERFACE);
                if (fstDevInfoSet == IntPtr.Zero)
                {
                    foundDevicePath = null;
                    return Scanner.ScannerType.None;
                }

                NativeMethods.SP_DEVICE_INTERFACE_DATA fstDevInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                fstDevInterfaceData.cbSize = (uint)Marshal.SizeOf(fstDevInterfaceData);

                for (uint memberIdx = 0; memberIdx < NativeMethods.MAX_USB_DEVICES; memberIdx++)
                {
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(
                        fstDevInfoSet,
                        IntPtr.Zero,
                        ref hidClassGuid,
                        memberIdx,
                        out fstDevInterfaceData))
                    {
                        break;
                    }

                    NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();
                    int size = 0;
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(  // Get the required size to allocate.
                        fstDevInfoSet,
                        ref fstDevInterfaceData,
                        IntPtr.Zero,
                        0,
                        ref size,
                        devInfoData);
                    IntPtr devInterfaceDetailPtr = Marshal.AllocHGlobal(size);

                    NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA devInterfaceDetailData
                        = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA()
                        {
                            cbSize = NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE
                        };
                    Marshal.StructureToPtr(devInterfaceDetailData, devInterfaceDetailPtr, false);

                    // Get the device/interface path.
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        fstDevInfoSet,
                        ref fstDevInterfaceData,
                        devInterfaceDetailPtr,
                        size,
                        ref size,
                        devInfoData))
                    {
                        string devicePath = Marshal.PtrToStringAuto(IntPtr.Add(devInterfaceDetailPtr, 4));
                        foreach (KeyValuePair<Scanner.ScannerType, string> singleScanner in knownScanners)
                        {
                            if (devicePath.Contains(singleScanner.Value))
                            {
                                // Freed here because returning skips the free at the end of the
                                // pass.
                                Marshal.FreeHGlobal(devInterfaceDetailPtr);
                                foundDevicePath = devicePath;
                                return singleScanner.Key;
                            }
                        }
                    }
                    Marshal.FreeHGlobal(devInterfaceDetailPtr);
                }
                foundDevicePath = null;
                return Scanner.ScannerType.None ;
            }
            catch (Exception)
            {
                foundDevicePath = null;
                return Scanner.ScannerType.None;
            }
            finally
            {
                if (fstDevInfoSet != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(fstDevInfoSet);
                }
            }
        }
    }
    /// <summary>
    /// Holds the one open HID POS device: its handle, a FileStream over it, the report lengths from
    /// the device's capabilities, and the background thread that raises DataReceived.
    /// </summary>
    class HidPosDevice : HidDevice
    {
        /// <summary>
        /// Carries one non-empty string read by the reading thread to DataReceived handlers.
        /// </summary>
        public class ReceivedDataEventArgs : EventArgs, IDisposable
        {
            public string Data { get; }
            #region IDisposable Support
            private bool disposedValue = false;
            public ReceivedDataEventArgs(string data)
            {
                Data = data;
            }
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
            void IDisposable.Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
        static HidPosDevice current = null;
        /// <summary>
        /// Created on first access and reused afterwards, so every caller shares one handle, stream
        /// and set of report lengths.
        /// </summary>
        internal static HidPosDevice Current
        {
            get
            {
                if (current == null)
                {
                    current = new HidPosDevice();
                }
                return current;
            }
        }
        /// <summary>
        /// Zero or the value -1 marks that no usable handle is held. InputFromDevice and a failed
        /// start set it to Zero after closing it, and the other I/O members test for both values.
        /// </summary>
        private IntPtr deviceHandle;
        /// <summary>
        /// Set from HidP_GetCaps in OpenDevice; OutputToDevice pads shorter data up to this length.
        /// </summary>
        private int outputReportLength;
        /// <summary>
        /// Set in OpenDevice; InputFromDevice reads into a buffer of exactly this many bytes.
        /// </summary>
        private int inputReportLength;
        /// <summary>
        /// Opened as asynchronous to match FILE_FLAG_OVERLAPPED on the handle. The SafeFileHandle
        /// is created without ownership, so disposing the stream leaves the handle open.
        /// </summary>
        private FileStream deviceIoStream;

        private Thread KeepReadingThread = null;
        /// <summary>
        /// The device is opened first, then the serial number is read, and the reading thread is
        /// started only after both succeed. Any failure returns false and leaves no reading thread;
        /// a failed serial number read also closes the device again.
        /// </summary>
        internal bool TryStartMonitoringHidPosDevice(Scanner scanner)
        {
            if (!OpenDevice(scanner.DevicePath))
            {
                return false;
            }

            bool isSnRead;
            switch (scanner.Type)
            {
                case Scanner.ScannerType.LanmefenUsbHidPos:
                    // Each cast selects that scanner class's own serial-number routine, which runs
                    // only after OpenDevice has succeeded.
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
                // The stream does not own the handle, so the handle is closed separately; the Zero
                // value then makes OutputToDevice and TryCancelIo treat the device as not held.
                deviceIoStream.Dispose();
                NativeMethods.CloseHandle(deviceHandle);
                deviceHandle = IntPtr.Zero;
                return false;
            }

            // A background thread, so the endless read loop does not keep the process alive on
            // exit.
            KeepReadingThread = new Thread(KeepReadingFromDevice) { IsBackground = true };
            KeepReadingThread.Start();
            return true;
        }
        /// <summary>
        /// Runs on the reading thread until the connected scanner's type is neither POS kind. Each
        /// pass asks the connected scanner to read and raises DataReceived for any non-empty
        /// result, so handlers run on this thread. A read that throws is swallowed and retried
        /// after 100 ms, so the loop survives errors in single reads.
        /// </summary>
        private void KeepReadingFromDevice()
        {
            Thread.Sleep(300);
            try
            {
                while (true)
                {
                    try
                    {
                        // The scanner comes from ScannerControl.Current.connectedScanner, not from
                        // the one passed to TryStartMonitoringHidPosDevice, so that field decides
                        // what is read on every pass.
                        switch (ScannerControl.Current.connectedScanner.Type)
                        {
                            case Scanner.ScannerType.LanmefenUsbHidPos:
                                ScannerLanmefen scannerLanmefen = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                                string receivedStrLanmefen = scannerLanmefen.ReadByHidpos();
                                if (!string.IsNullOrEmpty(receivedStrLanmefen))
                                {
                                    DataReceived.Invoke(this, new ReceivedDataEventArgs(receivedStrLanmefen));
                                }
                                break;
                            case Scanner.ScannerType.NUsbHidPos:
                                ScannerN scannerN = ScannerControl.Current.connectedScanner as ScannerN;
                                string receivedStrN = scannerN.ReadByHidpos();
                                if (!string.IsNullOrEmpty(receivedStrN))
                                {
                                    DataReceived.Invoke(this, new ReceivedDataEventArgs(receivedStrN));
                                }
                                break;
                            default:
                                // The unsupported type has been rejected, this branch won't happen
                                return;
                        }
                    }
                    catch(Exception)
                    {
                        // Error occurred when reading the device; retry after a short pause.
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
                // Tells ScannerControl the device is gone when an exception escapes the loop.
                ScannerControl.Current.OnHidScannerGone();
            }
        }
        public event EventHandler<ReceivedDataEventArgs> DataReceived;
        /// <summary>
        /// CancelIoEx with a null OVERLAPPED cancels all pending I/O on the handle from any thread.
        /// A ReadAsync pending in InputFromDevice then fails and goes through its catch, which
        /// closes the handle. Nothing is done when no handle is held.
        /// </summary>
        internal void TryCancelIo()
        {
            if (deviceHandle != IntPtr.Zero && deviceHandle != new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
            {
                NativeMethods.CancelIoEx(deviceHandle, IntPtr.Zero);
            }
        }
        /// <summary>
        /// Opens the path for overlapped read/write with read/write sharing, then reads the HID
        /// capabilities to learn the report lengths and wraps the handle in deviceIoStream. Returns
        /// false if CreateFile yields INVALID_HANDLE_VALUE, which then stays in deviceHandle, or if
        /// any step throws.
        /// </summary>
        public bool OpenDevice(string devicePath)
        {
            try
            {
                deviceHandle = NativeMethods.CreateFile(devicePath,
                                                 NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE,
                                                 NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                                                 0, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (deviceHandle == new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
                {
                    return false;
                }

                NativeMethods.HidD_GetAttributes(deviceHandle, out var deviceAttributes);
                NativeMethods.HidD_GetPreparsedData(deviceHandle, out var preparedData);
                NativeMethods.HidP_GetCaps(preparedData, out var capabilities);
                // The preparsed data is needed only for HidP_GetCaps and is freed right after.
                NativeMethods.HidD_FreePreparsedData(ref preparedData);

                outputReportLength = capabilities.OutputReportByteLength;
                inputReportLength = capabilities.InputReportByteLength;
                deviceIoStream = new FileStream(new SafeFileHandle(deviceHandle, false),
                                                  FileAccess.ReadWrite, 4096, true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Writes one output report. Returns false when no handle is held or the write throws; data
        /// longer than the report length is written unchanged.
        /// </summary>
        internal bool OutputToDevice(byte[] data)
        {
            try
            {
                if (deviceHandle == IntPtr.Zero || deviceHandle == new IntPtr((int)NativeMethods.NativeValues.INVALID_HANDLE_VALUE))
                {
                    return false;
                }

                byte[] outputReport = data;

                // Pad the report to its full length with 0x00
                if (outputReport.Length < outputReportLength)
                {
                    // Example: with outputReportLength 9 and 3 bytes of data, 6 zero bytes are
                    // appended to give a 9-byte report.
                    outputReport = ArrayControl.ConcatArray(outputReport, new byte[outputReportLength - outputReport.Length]);
                }

                deviceIoStream.Write(outputReport, 0, outputReport.Length);
                deviceIoStream.Flush();
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Reads one input report asynchronously. It returns the whole buffer of inputReportLength
        /// bytes even if ReadAsync reported fewer, or null when the stream reports end of data.
        /// Every pass of the loop returns or throws.
        /// </summary>
        internal async Task<byte[]> InputFromDevice()
        {
            while (true)
            {
                try
                {
                    // Retrieve the requested data from device.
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
                    // On any read failure, including one caused by TryCancelIo, the handle is
                    // closed and marked Zero and ScannerControl is told the scanner is gone before
                    // the exception is rethrown to the caller.
                    NativeMethods.CloseHandle(deviceHandle);
                    deviceHandle = IntPtr.Zero;
                    ScannerControl.Current.OnHidScannerGone();
                    throw;
                }
            }
        }
    }
}
