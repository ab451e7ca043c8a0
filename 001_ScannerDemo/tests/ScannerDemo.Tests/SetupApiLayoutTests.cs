using System;
using System.Runtime.InteropServices;
using Xunit;

namespace ScannerDemo.Tests
{
    /// <summary>
    /// SetupAPI refuses a call whose cbSize is not the native size of its structure, and the HID
    /// search then finds no scanner.
    /// </summary>
    public class SetupApiLayoutTests
    {
        [Fact]
        public void InterfaceAndDeviceInfoStructuresHaveTheirNativeSize()
        {
            // Both end in a pointer-sized Reserved field: 28 bytes in a 32-bit process, 32 in a
            // 64-bit one.
            int nativeSize = IntPtr.Size == 8 ? 32 : 28;
            Assert.Equal(nativeSize, Marshal.SizeOf(typeof(NativeMethods.SP_DEVICE_INTERFACE_DATA)));
            Assert.Equal(nativeSize, Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA)));
        }
    }
}
