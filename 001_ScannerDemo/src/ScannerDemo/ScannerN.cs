/*
 * Drives the N scanner over a serial port or HID POS. The serial methods write a fixed command
 * frame and count a single reply byte of 0x06 as success. TryReadScannerSnByCom also reads the
 * reply text, pulls out the firmware and HWID, and then sends a second frame that must be answered
 * the same way. HID POS data is put back together as in ScannerLanmefen: DecodePosHidReport strips
 * each report down to its payload, ReceivedDataPiece buffers the pieces, and ReadByHidpos loops
 * until a message is complete.
 */
using System;

namespace ScannerDemo
{
    /// <summary>
    /// N扫码器子类
    /// </summary>
    class ScannerN : Scanner
    {
        /// <summary>
        /// [操作设备] 切换到配置模式
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        internal bool TrySwitchConfigModeByCom(ref System.IO.Ports.SerialPort serialPort)
        {
            // The caller has to open the port; a closed port gives false without writing anything.
            if (!serialPort.IsOpen)
            {
                return false;
            }
            byte[] data = new byte[9] { 0x02, 0x50, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x03 };////进入配置模式指令
            try
            {
                serialPort.DiscardInBuffer();
                serialPort.Write(data, 0, data.Length);
                Byte[] recv = new Byte[100];
                // Read returns whatever arrived within the port's read timeout. Success needs
                // exactly one byte, 0x06; a longer reply, another byte or a timeout gives false.
                int len = serialPort.Read(recv, 0, 100);
                if (len == 1 && recv[0] == 0x06)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }


        /// <summary>
        /// [操作设备] 读取产品序列号信息和版本号信息(通过串口）
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        internal bool TryReadScannerSnByCom(ref System.IO.Ports.SerialPort serialPort)
        {
            if (!serialPort.IsOpen)
            {
                return false;
            }
            byte[] data = new byte[9] { 0x02, 0x50, 0x36, 0x36, 0x36, 0x36, 0x46, 0x42, 0x03 };//进入配置模式指令
            byte[] data2 = new byte[8] { 0x02, 0x42, 0x45, 0x37, 0x37, 0x31, 0x30, 0x03 };//退出配置模式指令

            try
            {
                //发送
                serialPort.DiscardInBuffer();
                serialPort.Write(data, 0, data.Length);
                //读取
                byte recv = (byte)serialPort.ReadByte();
                // The reply must begin with 0x06 before any text is read.
                if (recv != 0x06)
                {
                    return false;
                }

                // Read in 50 ms steps until the scanner stops sending.
                Info = ReadExistingUntilQuiet(serialPort, 50);
                // The reply must be five lines split by single \n: the first ends in
                // FIRMWARE_NUM:<word>, the third is HWID:<word>, and the others are single runs
                // without spaces. Group 2, the HWID, becomes Sn and group 1 becomes Ver.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Info, @"\A\S*FIRMWARE_NUM:(\w*)\n\S*\nHWID:(\w*)\n\S*\n\S*\z");
                if (!m.Success)
                {
                    return false;
                }
                Sn = m.Groups[2]?.Value;
                Ver = m.Groups[1]?.Value;

                //发送
                serialPort.DiscardInBuffer();
                // A second frame is sent after the info and must also be answered with 0x06; if
                // not, the method returns false even though Sn and Ver are already set.
                serialPort.Write(data2, 0, data2.Length);
                //读取
                recv = (byte)serialPort.ReadByte();
                if (recv != 0x06)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)//串口关闭那或者无收到数据那Info为空就会抛出异常
            {
                return false;
            }
        }


        /// <summary>
        /// [操作设备] 读取产品序列号信息和版本号信息(通过POSHID)
        /// </summary>
        /// <returns></returns>
        internal bool TryReadScannerSnByPosHid()
        {
            byte[] data = new byte[16] { 0x02, 0x0E, 0x52, 0x45, 0x41, 0x44, 0x44, 0x45, 0x56, 0x49, 0x43, 0x45, 0x49, 0x4E, 0x46, 0x4F };//本次实验接收并解码得到的自定义INFO中包含N产品的固件和硬件版本信息

            try
            {
                //发送
                if (!HidPosDevice.Current.OutputToDevice(data))
                {
                    return false;
                }
                //读取
                string recvData = ReadByHidpos();
                // Every section is required here and only whitespace may follow END; MANUFACTUR?ER
                // accepts the key with or without its second R.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(recvData, @"\ADEVICEINFO\s*MANUFACTUR?ER:([\S ]*)\s*HARDWARE:([\S ]*)\s*HWID:([\S ]*)\s*FIRMWARE:([\S ]*)\s*INFO:([\S ]*)\s*END\s*\z");
                if (!m.Success)//没有解析成功
                {
                    return false;
                }
                // Info and the fields below are set only after the reply matches.
                Info = recvData;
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
        /// Returns OutputToDevice's result unchanged.
        /// </summary>
        internal bool SendByHidpos(byte[] cmd)
        {
            return HidPosDevice.Current.OutputToDevice(cmd);
        }

        /// <summary>
        /// Blocks on each InputFromDevice task until a complete, non-empty message has been put
        /// together.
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
        /// Pieces build up under the lock; the report with status 0 turns the buffer into a string
        /// and clears it for the next message.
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
                // A report of 8 bytes or fewer is rejected as too short.
                isEndFrame = false;
                return null;
            }

            //解析
            byte reportId = input[0];//固定为1
            byte payloadLength = input[1];
            // The length byte may not be more than the report size minus 8, so a 64-byte report
            // carries at most 56 payload bytes.
            if (payloadLength > input.Length - 8)//每份分块表的数据部分的，实际长度不能超过数组报表总长度-8Byte
            {
                isEndFrame = false;
                return null;
            }
            byte scancodePrefix1 = input[2];//固定为 0x7E
            byte scancodePrefix2 = input[3];//固定为 0x55
            byte scancodeCmdId = input[4];//固定为第一个数据字节
            byte[] payload = Toolkit.ArrayControl.GetSubArray(input, 5, payloadLength);
            /*这里未使用*/
            byte scancodeSuffix1 = input[input.Length - 3];//固定扫码器的一条扫码数据的2个后缀字节永远是0x0d和0x0a
            byte scancodeSuffix2 = input[input.Length - 2];//2个后缀字节
            byte msgStatus = input[input.Length - 1];//0表示最后一份数据有效帧，1表示继续
            // Only 0 (end) and 1 (more to follow) are accepted; any other status discards the
            // report.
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
        /// Guards scanDataBuffer while pieces are appended and cleared.
        /// </summary>
        private object scanDataBufferLocker = new object();
    }
}
