/*
 * Starts the shared ScannerControl when the window is constructed and stops it when the window
 * closes. Scanner threads call Output, UpdateState and EnableKeyboardInput, and each of these runs
 * its work on the UI thread through Dispatcher.Invoke. The send button packs the user's text into
 * a 64-byte report and passes it to the connected scanner, but only when that scanner is in HID
 * POS mode.
 */
using System;
using System.Linq;
using System.Windows;


namespace ScannerDemo
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor so ScannerControl's worker thread can reach the window; it stays
        /// null until the window has been constructed.
        /// </summary>
        internal static MainWindow Current = null;

        public MainWindow()
        {
            InitializeComponent();
            // Current must be set before Begin, because Begin starts the search thread, which at
            // once calls MainWindow.Current.UpdateState.
            Current = this;
            ScannerControl.Current.Begin();
        }


        internal void Output(string scanText)
        {
            // Each entry is a time such as "14-05-09.123", a space, the scan text and a newline.
            var output = DateTime.Now.ToString("HH-mm-ss.fff")+" "+ scanText + "\n";
            // Output is called from thread-pool tasks, so the text box is only touched through the
            // dispatcher.
            Dispatcher.Invoke(() =>
            {
                outputTextBox.Text += output;
                //光标移到文本末尾
                outputTextBox.Select(outputTextBox.Text.Length, 0);
                outputTextBox.ScrollToEnd();
            });
        }

        internal void UpdateState(string state)
        {
            Dispatcher.Invoke(() =>
            {
                stateLabel.Content = state;
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ScannerControl.Current.End();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            outputTextBox.Text = null;
        }

        internal void EnableKeyboardInput(bool isEnabled)
        {
            Dispatcher.Invoke(() =>
            {
                // In keyboard mode the scanner types into the box itself, so the box must be
                // writable and focused; in any other mode it is read-only.
                outputTextBox.IsReadOnly = !isEnabled;
                if (isEnabled)
                {
                    outputTextBox.Focus();
                    //光标移到文本末尾
                    outputTextBox.Select(outputTextBox.Text.Length, 0);
                }
            });
        }

        /// <summary>
        /// 点击下发数据按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sendButton_Click(object sender, RoutedEventArgs e)
        {
            string userinput = sendTextBox.Text;
            if (string.IsNullOrEmpty(userinput))
            {
                return;
            }

            //检查输入字符串的字节数
            if (System.Text.Encoding.Unicode.GetByteCount(userinput) > 50)
            {
                MessageBox.Show("不能超过25个字符。");
                return;
            }

            if (ScannerControl.Current.connectedScanner.IsUsbHidPosType)
            {
                byte[] cmdData = new byte[64];
                byte[] data = System.Text.Encoding.Unicode.GetBytes(userinput);
                byte[] sendBytes = new byte[] { 0x35, 0x33, 0x30, 0x31, 0x30, 0x30, 0x31 };
                cmdData[0] = 0xFD; cmdData[1] = 0x7E; cmdData[2] = 0x55;
                // Byte 3 holds the length of the fixed 7-byte command plus the text; for "AB" that
                // is 7 + 4 = 11.
                cmdData[3] = (byte)(sendBytes.Length + data.Length);
                cmdData[4] = 0x45;
                // The header fills bytes 0 to 4, the fixed command fills 5 to 11 and the text
                // starts at 12; unused bytes stay zero.
                Array.Copy(sendBytes, 0, cmdData, 5, sendBytes.Length);
                Array.Copy(data, 0, cmdData, 5 + sendBytes.Length, data.Length);
                // Dispatches on Type because each scanner class declares its own SendByHidpos.
                if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.LanmefenUsbHidPos)
                {
                    ScannerLanmefen scanner = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                    scanner.SendByHidpos(cmdData);
                }
                else if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.NUsbHidPos)
                {
                    ScannerN scanner = ScannerControl.Current.connectedScanner as ScannerN;
                    scanner.SendByHidpos(cmdData);
                }
            }
            else
            {
                MessageBox.Show("仅支持HIDPOS模式。");
                return;
            }
        }
    }
}
