/*
 * Looks up the USB vendor and product ids behind a serial port name such as "COM4". It scans the
 * WMI Win32_PnPEntity instances for a caption containing the name in parentheses and parses both
 * ids from that device's DeviceID.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace ScannerDemo
{
    /// <summary>
    /// 系统信息帮助类
    /// </summary>
    public class SysInfoTool
    {

        /// <summary>
        /// 通过串口信息（COM4）等获取设备信息
        /// </summary>
        /// <param name="comName"></param>
        /// <returns></returns>
        internal static bool GetDeviceInfoByComName(string comName, out UInt16? vendorId, out UInt16? productId)
        {



            ManagementClass mc = new ManagementClass("Win32_PnPEntity");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Matching "(COM4)" with its parentheses keeps COM4 from matching a caption for
                // COM41.
                if(mo["Caption"]?.ToString()?.Contains("("+comName+")")==true)
                {
                    string deviceId = mo["DeviceID"]?.ToString();
                    // Needs a DeviceID such as "USB\VID_1A86&PID_7523\x", with a backslash on each
                    // side and four uppercase hex digits per id; each id is parsed in base 16, so
                    // "1A86" becomes 6790.
                    Match m = Regex.Match(deviceId, "\\\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\\\");
                    if (m.Success)
                    {
                        vendorId = Convert.ToUInt16(m.Groups[1]?.Value, 16);
                        productId = Convert.ToUInt16(m.Groups[2]?.Value, 16);
                        return true;
                    }
                }
            }

            // Both ids are null when no device matches.
            vendorId = null;
            productId = null;
            return false;
        }

    }
}
