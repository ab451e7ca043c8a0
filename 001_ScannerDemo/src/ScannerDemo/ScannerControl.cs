/*
 * Finds a supported barcode scanner and forwards its scans to the main window. Begin sets up one
 * SerialPort, subscribes to HID POS input and starts a background thread that never stops looping.
 * While no supported scanner is connected, that thread tries HID devices first and then each
 * serial port in turn. Once a scanner is connected, it enables data handling and waits until the
 * connection is lost. Scans arrive through the serial DataReceived event or the HID POS event,
 * pass the IsDataReceiveHandleEnabled gate and reach MainWindow.Output on a task. connectedScanner
 * is shared by the search thread, both handlers and OnHidScannerGone, which resets it to
 * Scanner.None.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ScannerDemo
{
    /// <summary>
    /// 扫码器控制器类
    /// </summary>
    class ScannerControl
    {

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        internal static ScannerControl Current
        {
            get
            {
                if (current == null)
                {
                    current = new ScannerControl();
                }
                return current;
            }
        }
        private static ScannerControl current = null;


        /// <summary>
        /// 连接扫码器的工作线程
        /// </summary>
        private Thread scannerSearchThread = null;

        /// <summary>
        /// 连接的串口对象
        /// </summary>
        private SerialPort serialPort = null;

        /// <summary>
        /// 最近一次扫描的时间
        /// </summary>
        internal DateTime latestScanTime = DateTime.MinValue;

        /// <summary>
        /// 当前连接好的扫描器对象
        /// </summary>
        internal Scanner connectedScanner = Scanner.None;

        /// <summary>
        /// 初始化（启动搜索扫码器在连接好扫码器后启动获得扫码信息的处理）
        /// </summary>
        /// <returns></returns>
        internal bool Begin()
        {
            // The port must exist before the thread starts, because the search loop assigns
            // PortName on it.
            ComPortInit();
            scannerSearchThread = new Thread(ScannerSearch);
            scannerSearchThread.Start();
            //注册HIDPOS设备的数据接收事件回调
            HidPosDevice.Current.DataReceived += PosHid_DataReceived;
            // Begin returns true in every case.
            return true;
        }

        /// <summary>
        /// 结束（关闭搜索扫码器的线程）
        /// </summary>
        internal void End()
        {
            // Abort raises ThreadAbortException in the search thread, whose outer catch resets the
            // abort and cancels pending HID reads; Join waits at most 50 ms for that to finish.
            scannerSearchThread.Abort();
            scannerSearchThread.Join(50);
        }

        /// <summary>
        /// 搜寻扫码器（一直在线程中运行，直到主程序退出）
        /// </summary>
        /// <returns></returns>
        private void ScannerSearch()
        {
            // The outer try catches only ThreadAbortException, so only End's abort leaves the
            // loop; any other exception is handled by the inner catch, and the loop goes on.
            try
            {
                MainWindow.Current.UpdateState("初始化");
                while (true)
                {
                    try
                    {
                        // With no supported scanner, data handling is turned off first, so bytes
                        // that arrive while ports are being probed are not shown as scans.
                        if (!connectedScanner.IsTypeSupported)//如果没有找到受支持的扫码器
                        {
                            IsDataReceiveHandleEnabled = false;//不允许处理接收的数据
                            //HID接口的扫码器查找
                            //不需要线程退出时关闭HID句柄[因为内部临时打开了句柄并用using关闭了]
                            Scanner foundUsbHidScanner;
                            // HID devices are tried before any serial port.
                            if (HidDevice.FindHidDevice(out foundUsbHidScanner))
                            {
                                connectedScanner = foundUsbHidScanner;
                                // A keyboard-mode scanner types into the text box directly, so the
                                // loop only unlocks the box and waits 3 seconds before the next
                                // pass.
                                if(connectedScanner.IsUsbHidKeyboardType)
                                {
                            MainWindow.Current.UpdateState("键盘模式");
                                    MainWindow.Current.EnableKeyboardInput(true);//打开键盘输入功能
                                    Thread.Sleep(3000);
                                continue;
                            }
                                else
                                {
                                    // In HID POS mode scans arrive through PosHid_DataReceived, so
                                    // the box is made read-only.
                                    MainWindow.Current.EnableKeyboardInput(false);//关闭键盘输入功能
                            MainWindow.Current.UpdateState("已连接HIDPOS模式");
                                continue;
                                }
                            }

                            MainWindow.Current.EnableKeyboardInput(false);//关闭键盘输入功能

                            // Ports are probed in order, and the first one that yields a scanner
                            // ends the search. FindScannerOnCurrentPort closes a port after a
                            // failed probe, so PortName can be changed for the next name.
                            string[] portNames = SerialPort.GetPortNames();
                            foreach (string name in portNames)
                            {
                                serialPort.PortName = name;
                                Scanner foundScanner;
                            if (FindScannerOnCurrentPort(out foundScanner))
                            {
                                    connectedScanner = foundScanner;
                                break;
                            }
                        }

                            if(connectedScanner.IsTypeSupported)
                            {
                            MainWindow.Current.UpdateState("已连接串口模式");
                            }
                            else
                            {
                            // With nothing found, the loop waits 3 seconds before searching
                            // everything again.
                            MainWindow.Current.UpdateState("未连接");
                                Thread.Sleep(3000);
                        }
                        }
                        else//如果已连接受支持的扫码器
                        {
                                                        
                            // Stale bytes left from probing are discarded before handling is
                            // enabled. The thread then checks once a second until the port is no
                            // longer open, and marks the scanner as gone so the search starts
                            // again.
                            if (connectedScanner.IsUsbComType)//如果是USB串口
                            {
                                serialPort.DiscardInBuffer();//清除串口缓冲区
                            IsDataReceiveHandleEnabled = true;//允许处理接收的数据
                            while (serialPort.IsOpen)
                                {
                                Thread.Sleep(1000);
                                }
                                connectedScanner = Scanner.None;//标记串口已关闭
                            }
                            else if (connectedScanner.IsUsbHidPosType)//如果是hidpos设备
                        {
                                IsDataReceiveHandleEnabled = true;//允许处理接收的数据
                                // Waits until connectedScanner's Type is None, which happens when
                                // OnHidScannerGone replaces it or the inner catch resets it.
                                while (connectedScanner.Type != Scanner.ScannerType.None)//循环等待直到连接的设备丢失
                                {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so the outer catch handles the abort rather than the generic
                        // catch below, which would keep the loop running.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Any other failure drops the current scanner and retries after one
                        // second.
                        connectedScanner = Scanner.None;
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // ResetAbort lets the thread method end normally after End's abort.
                Thread.ResetAbort();
                HidPosDevice.Current.TryCancelIo();//主程序退出当前线程时，取消可能的正在读取报表的IO操作
            }
        }

        /// <summary>
        /// 发现和当前的扫码器已经断开连接
        /// </summary>
        internal void OnHidScannerGone()
        {
            // Replacing the scanner with None ends the HID POS wait loop in ScannerSearch, and the
            // next pass searches again.
            connectedScanner = Scanner.None;
        }


        /// <summary>
        /// 初始化串口设备
        /// </summary>
        /// <returns></returns>
        private void ComPortInit()
        {
            // The handler is attached once and serves whichever port name is set later. The port
            // runs at 921600 baud, 8 data bits, no parity and 1 stop bit, and the 100 ms timeouts
            // limit every read and write made during probing.
            serialPort = new SerialPort();
            serialPort.DataReceived += ComPort_DataReceived;
            serialPort.BaudRate = 921600;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.WriteTimeout = 100;
            serialPort.ReadTimeout = 100;
        }

        /// <summary>
        /// 在当前串口上查找扫码器
        /// </summary>
        /// <param name="foundScanner"></param>
        /// <returns></returns>
        private bool FindScannerOnCurrentPort(out Scanner foundScanner)
        {
            try
            {
                bool ret = false;

                //如果当前串口时USB虚拟串口，且能通过串口数据读取串口号，则说明是受支持的扫码器
                UInt16? vendorId = null;
                UInt16? productId = null;
                // A port is identified by the vendor and product ids of the USB device behind it;
                // a port with no ids, or with ids not listed here, gives Scanner.None.
                if (SysInfoTool.GetDeviceInfoByComName(serialPort.PortName, out vendorId, out productId))
                {
                    if (vendorId == 0x416 && productId == 0x5011)//Lanmefen vid + pid
                    {
                        ret = FindLanmefenUsbComScannerOnCurrentPort(out foundScanner);
                    }
                    else if (vendorId == 0x1A86 && productId == 0x7523)//N扫码器 vid + pid
                    {
                        ret = FindNUsbComScannerOnCurrentPort(out foundScanner);
                    }
                    else
                    {
                        foundScanner = Scanner.None;
                    }
                }
                else
                {
                    foundScanner = Scanner.None;
                }
                
                //发现了扫码器
                if (ret==true)
                {
                    return true;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception)//打开串口或者查询扫码器设备信息时出错时
            {

            }

            // Every failure path ends here: the out value is reset and the port is closed, because
            // SerialPort does not allow PortName to change while the port is open.
            foundScanner = Scanner.None;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            return false;
        }
        

        /// <summary>
        /// 在当前串口上查找Crestv扫码器
        /// </summary>
        /// <param name="foundScanner"></param>
        /// <returns></returns>
        private bool FindLanmefenUsbComScannerOnCurrentPort(out Scanner foundScanner)
        {
            // If Open throws, the exception reaches the catch in FindScannerOnCurrentPort, which
            // then closes the port. Success requires the device to answer the serial-number query.
            serialPort.Open();
            foundScanner = null;
            ScannerLanmefen scannerLanmefen = new ScannerLanmefen();
            if(!scannerLanmefen.TryReadScannerSnByCom(ref serialPort))//发送配置命令读取扫码器的序列号信息
            {
                return false;
            }

            // The ids are looked up again, this time into the scanner object's own fields.
            SysInfoTool.GetDeviceInfoByComName(serialPort.PortName, out scannerLanmefen.VendorId, out scannerLanmefen.ProductId);
            scannerLanmefen.Type = Scanner.ScannerType.LanmefenUsbCom;
            foundScanner = scannerLanmefen;
            return true;
        }

        /// <summary>
        /// 在当前串口上查找N扫码器
        /// </summary>
        /// <param name="foundScanner"></param>
        /// <returns></returns>
        private bool FindNUsbComScannerOnCurrentPort(out Scanner foundScanner)
        {
            // The N scanner must accept config mode before its serial number is read. A failed
            // first read is retried once, after 3 seconds and a fresh switch into config mode.
            serialPort.Open();
            foundScanner = null;
            ScannerN scannerN = new ScannerN();
            if (!scannerN.TrySwitchConfigModeByCom(ref serialPort))
            {
                return false;
            }

            if (!scannerN.TryReadScannerSnByCom(ref serialPort))
            {
                //根据实验，刚进入配置模式，马上读取SN时很可能出错（原因猜测受进入配置模式后读取的数据是异步的影响），
                //所以进入配置模式后等待3秒先，再读取数据NAK，方式错误。
                Thread.Sleep(3000);
                //重新切换到配置模式
                if (!scannerN.TrySwitchConfigModeByCom(ref serialPort))
                {
                    return false;
                }
                if (!scannerN.TryReadScannerSnByCom(ref serialPort))
                {
                    return false;
                }
            }

            //read sn后必须重新切换到配置模式才能离开才能走出配置模式
            //不知道为啥（根据实验不给待测终端发命令，直接切换扫码器到普通模式，无法继续读取新扫描数据了）
            if (!scannerN.TrySwitchConfigModeByCom(ref serialPort))
            {
                return false;
            }

            // The id lookup runs on its own thread so its delay overlaps the 3-second sleep below;
            // VendorId and ProductId may not be set yet when this method returns.
            new Thread(() =>
            {
            SysInfoTool.GetDeviceInfoByComName(serialPort.PortName, out scannerN.VendorId, out scannerN.ProductId);
            }).Start();//不启动线程调用该函数，将造成1.5秒的延迟

            Thread.Sleep(3000);//必须等待3秒才能読取扫描数据（猜测原因为：扫码器退出到正常模式初始化需要时间，如果不延时读取就是异常返回0字节）
            scannerN.Type =  Scanner.ScannerType.NUsbCom;
            foundScanner = scannerN;
            return true;
        }

        /// <summary>
        /// 扫码器发了数据时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComPort_DataReceived(object sender,SerialDataReceivedEventArgs e)
        {
            // Ignored while the search thread is probing, so replies to probe commands are not
            // shown as scans.
            if (!IsDataReceiveHandleEnabled)
            {
                return;
            }

            // The 200 ms sleep lets the rest of the scan arrive, so a single read picks up the
            // whole message.
            SerialPort serialPort = (SerialPort)sender;
            //稍微延时一下，等待数据完全发送
            Thread.Sleep(200);
            //记录最近的扫描时间
            latestScanTime = DateTime.Now;
            //接收数据
            int len = serialPort.BytesToRead;
            byte[] recv = new byte[len];
            serialPort.Read(recv, 0, len);
            string recvStr = null;
            // Only the two serial scanner types are decoded; any other Type throws
            // InvalidOperationException on the port's event thread.
            switch (connectedScanner.Type)
            {
                case Scanner.ScannerType.LanmefenUsbCom:
                    recvStr = Toolkit.Converter.Utf8CharBytesToStr(recv);
                    break;
                case Scanner.ScannerType.NUsbCom:
                    recvStr = Toolkit.Converter.Utf8CharBytesToStr(recv);
                    break;
                default:
                    throw new InvalidOperationException();
            }
            // Utf8CharBytesToStr returns null when zero bytes were read, so empty reads are
            // dropped.
            if (string.IsNullOrEmpty(recvStr))
            {
                return;
            }

            //在主窗口上显示输出
            DataReceived(recvStr);
            }



        /// <summary>
        /// 扫码器设备数据接收后的通知回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PosHid_DataReceived(object sender, HidPosDevice.ReceivedDataEventArgs e)
        {
            // Same gate as the serial handler, so HID data is ignored while the search thread is
            // still probing.
            if (!IsDataReceiveHandleEnabled)
            {
                return;
            }
            DataReceived(e.Data);
        }

        /// <summary>
        /// 处理接收扫描数据
        /// </summary>
        /// <param name="recvStr"></param>
        internal void DataReceived(string recvStr)
        {
            // Output runs on a task so the receiving thread does not wait for the UI dispatcher.
            Task.Factory.StartNew(() => MainWindow.Current.Output(recvStr));
        }

        /// <summary>
        /// 配置是否处理接收到的数据。
        /// 设备断开连接时，需要等待之前断开时打开的大线程退出后，才能进行前台数据处理（否则因为还在连接的扫码器上读取数据报错）
        /// </summary>
        private bool IsDataReceiveHandleEnabled = false;

    }
}
