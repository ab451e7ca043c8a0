/*
 * Reads device information from this scanner over a serial port or HID POS and joins HID POS input
 * reports back into complete scans. Both query methods send a fixed command, match the reply
 * against a DEVICEINFO…END pattern and fill Sn, Ver, VendorName, Hardware and OtherInfo from its
 * groups. A HID POS read calls InputFromDevice in a loop, strips each report with
 * DecodePosHidReport and appends its payload to scanDataBuffer. When a report marks the end, the
 * buffer is returned as a string or a byte copy and then cleared.
 */
using System;
using System.Text.RegularExpressions;

namespace ScannerDemo
{
    /// <summary>
    /// Crestv扫码器子类
    /// </summary>
    class ScannerLanmefen : Scanner
    {
        /// <summary>
        /// [操作设备] 读取产品序列号信息(通过串口）
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        internal bool TryReadScannerSnByCom(ref System.IO.Ports.SerialPort serialPort)
        {
            // The caller has to open the port; a closed port gives false without sending anything.
            if (!serialPort.IsOpen)
            {
                return false;
            }

            byte[] scannerConfigCmdData = { 0x7e, 0x55, 0x07, 0x45, 0x35, 0x30, 0x30, 0x32, 0x30, 0x30, 0x30, 0x3b, 0x6f };//扫描器配置指令

            try
            {
                //发送
                serialPort.DiscardInBuffer();
                serialPort.Write(scannerConfigCmdData, 0, scannerConfigCmdData.Length);
                //读取（每200毫秒读一次，直到没有新数据为止）
                Info = ReadExistingUntilQuiet(serialPort, 200);
                // An optional "5002000" prefix is accepted. MANUFACTURER, HARDWARE and INFO are
                // optional, HWID and FIRMWARE are required, and anything after END is ignored.
                // Groups 1 to 5 are manufacturer, hardware, HWID, firmware and info; an optional
                // section that is absent gives an empty string.
                Match m = Regex.Match(Info, @"\A(?:5002000)?DEVICEINFO\s*(?:MANUFACTURER:([\S ]*)\s*)?(?:HARDWARE:([\S ]*)\s*)?HWID:([\S ]*)\s*FIRMWARE:([\S ]*)\s*(?:INFO:([\S ]*)\s*)?END[\s\S]*\z");
                if (!m.Success)
                {
                    return false;
                }

                // The HWID value is stored as Sn and the firmware value as Ver.
                Sn = m.Groups[3]?.Value;
                Ver = m.Groups[4]?.Value;
                //获取设备信息
                VendorName = m.Groups[1]?.Value;
                Hardware = m.Groups[2]?.Value;
                OtherInfo = m.Groups[5]?.Value;
                return true;
            }
            catch (Exception)//串口关闭那或者无收到数据那Info为空就会抛出异常
            {
                return false;
            }
        }


        /// <summary>
        /// [操作设备] 读取产品序列号信息(通过POSHID)
        /// </summary>
        /// <returns></returns>
        internal bool TryReadScannerSnByPosHid()
        {
            // The same query as over serial, sent as a HID POS output report.
            byte[] scannerConfigCmdData = { 0xFD, 0x7e, 0x55, 0x07, 0x45, 0x35, 0x30, 0x30, 0x32, 0x30, 0x30, 0x30, 0x00, 0x00 };//扫描器配置指令

            try
            {
                //发送
                if (!HidPosDevice.Current.OutputToDevice(scannerConfigCmdData))
                {
                    return false;
                }

                //读取
                string recvData = ReadByHidpos();
                // Same pattern as the serial reply, but without the optional prefix.
                Match m = Regex.Match(recvData, @"\ADEVICEINFO\s*(?:MANUFACTURER:([\S ]*)\s*)?(?:HARDWARE:([\S ]*)\s*)?HWID:([\S ]*)\s*FIRMWARE:([\S ]*)\s*(?:INFO:([\S ]*)\s*)?END[\s\S]*\z");
                if (!m.Success)//没有解析成功
                {
                    return false;
                }
                // Info is set only after a successful match; the serial path stores the raw reply
                // even when the match fails.
                Info = recvData;
                Sn = m.Groups[3]?.Value;
                Ver = m.Groups[4]?.Value;
                //获取设备信息
                VendorName = m.Groups[1]?.Value;
                Hardware = m.Groups[2]?.Value;
                OtherInfo = m.Groups[5]?.Value;

                //再读取一下，把\r\n读空了
                recvData = ReadByHidpos();
                return true;
            }
            catch (Exception)//串口关闭那或者无收到数据那Info为空就会抛出异常
            {
                return false;
            }
        }

        /// <summary>
        /// Returns OutputToDevice's result unchanged.
        /// </summary>
        internal bool SendByHidpos(byte[] cmd)
        {
            return HidPosDevice.Current.OutputToDevice(cmd);
        }

        /// <summary>
        /// Blocks on each InputFromDevice task until a complete, non-empty message has been put
        /// together; reports that fail to decode add nothing, and the loop goes on.
        /// </summary>
        internal string ReadByHidpos()
        {
            byte[] result = null;
            string completeScanData = null;
            do
            {
                result = HidPosDevice.Current.InputFromDevice().Result;
                ReceivedDataPiece(result, out completeScanData);
            }
            while (string.IsNullOrEmpty(completeScanData));
            return completeScanData;
        }


        /// <summary>
        /// Pieces build up under the lock, and the end report turns the whole buffer into a string.
        /// For example, a report with status 1 carrying "AB" followed by one with status 0 carrying
        /// "CD" gives "ABCD".
        /// </summary>
        internal void ReceivedDataPiece(byte[] input, out string completeScanData)
        {
            byte[] dataPiece = DecodePosHidReport(input, out bool isEndFrame);
            lock (scanDataBufferLocker)
            {
                scanDataBuffer = Toolkit.ArrayControl.ConcatArray(scanDataBuffer, dataPiece);
                if (isEndFrame)
                {
                    completeScanData = Toolkit.Converter.Utf8CharBytesToStr(scanDataBuffer);
                    // Clearing the buffer lets the next message start empty.
                    scanDataBuffer = null;
                }
                else
                {
                    completeScanData = null;
                }
            }
        }

        /// <summary>
        /// 接收一次扫码的数据
        /// </summary>
        /// <returns>扫码获得的数据</returns>
        internal byte[] ReadBytesByHidpos()
        {
            // Same loop as ReadByHidpos, but it returns raw bytes and accepts an empty array as
            // complete.
            byte[] result = null;
            byte[] completeScanData = null;
            do
            {
                result = HidPosDevice.Current.InputFromDevice().Result;
                ReceivedDataPiece(result, out completeScanData);
            }
            while (completeScanData == null);
            return completeScanData;
        }


        internal void ReceivedDataPiece(byte[] input, out byte[] completeScanData)
        {
            byte[] dataPiece = DecodePosHidReport(input, out bool isEndFrame);
            lock (scanDataBufferLocker)
            {
                scanDataBuffer = Toolkit.ArrayControl.ConcatArray(scanDataBuffer, dataPiece);
                if (isEndFrame)
                {
                    // A separate copy is returned so clearing the shared buffer does not affect
                    // the caller.
                    completeScanData = new byte[scanDataBuffer.Length];
                    Array.Copy(scanDataBuffer, completeScanData, scanDataBuffer.Length);
                    scanDataBuffer = null;
                }
                else
                {
                    completeScanData = null;
                }
            }
        }

        /// <summary>
        /// 解码获得的一份报表
        /// </summary>
        /// <param name="input"></param>
        /// <param name="isEndFrame"></param>
        /// <returns></returns>
        private byte[] DecodePosHidReport(byte[] input, out bool isEndFrame)
        {
            //数据分块检查
            if (input == null || input.Length <= 8)
            {
                // A report of 8 bytes or fewer cannot hold the header and trailer, so it is
                // rejected and gives no payload and no end mark.
                isEndFrame = false;
                return null;
            }

            //解析
            byte reportId = input[0];//固定为1
            byte payloadLength = input[1];
            // The length byte may not be more than the report size minus 8; for a 64-byte report
            // that is at most 56.
            if (payloadLength > input.Length - 8)//每份分块表的数据部分的，实际长度不能超过数组报表总长度-8Byte
            {
                isEndFrame = false;
                return null;
            }
            byte scancodePrefix1 = input[2];//固定为 0x7E
            byte scancodePrefix2 = input[3];//固定为 0x55
            byte scancodeCmdId = input[4];//固定为第一个数据字节
            // The payload starts at byte 5, after the report id, the length byte and three header
            // bytes.
            byte[] payload = Toolkit.ArrayControl.GetSubArray(input, 5, payloadLength);
            /*这里未使用*/
            byte scancodeSuffix1 = input[input.Length - 3];//固定扫码器的一条扫码数据的2个后缀字节永远是0x0d和0x0a
            byte scancodeSuffix2 = input[input.Length - 2];//2个后缀字节
            byte msgStatus = input[input.Length - 1];//0表示最后一份数据有效帧，1表示继续
            // Only 0 (last piece) and 1 (more to follow) are valid status values; anything else
            // discards the report.
            if (msgStatus != 0x00 && msgStatus != 0x01)//有数据但扫码器的分包状态非续发或者完成时
            {
                isEndFrame = false;
                return null;
            }

            isEndFrame = (msgStatus == 0x00);
            return payload;
        }

        /// <summary>
        /// 扫码缓存数据（对应ScannerN函数里面的成员变量）
        /// </summary>
        private byte[] scanDataBuffer = null;
        /// <summary>
        /// Lock object shared by both ReceivedDataPiece overloads, so the string and byte paths do
        /// not mix pieces in the buffer.
        /// </summary>
        private object scanDataBufferLocker = new object();
    }
}
