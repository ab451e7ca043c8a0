/*
 * Hosts the scanner window. It exposes itself as MainWindow.Current, starts ScannerControl when
 * constructed and ends it when closed. Output, UpdateState and EnableKeyboardInput route every
 * control change through Dispatcher.Invoke, so callers on background threads, such as the HID
 * reader, can use them. The send, trigger and presentation buttons each build a 64-byte frame
 * (three fixed leading bytes, a length byte, a command byte, a 7-byte ASCII header and optional
 * payload) and pass it to the connected scanner's SendByHidpos. They work only when the connected
 * scanner is in a POS-mode type.
 */
using System;
using System.Text;
using System.Windows;

namespace ScannerDemo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned before ScannerControl.Current.Begin() runs, so anything reached from Begin can
        /// already find this window through Current.
        /// </summary>
        internal static MainWindow Current = null;

        public MainWindow()
        {
            InitializeComponent();

            Current = this;

            // 在此处初始化代码（在调用 InitializeComponent 之后） 
            ScannerControl.Current.Begin();
        }

        internal void Output(string scanText)
        {
            // Prefixes each line with a time stamp, for example "14-03-07.125 ABC123\n"; hyphens
            // separate hours, minutes and seconds.
            string output = DateTime.Now.ToString("HH-mm-ss.fff") + " " + scanText + "\n";
            // Invoke blocks the calling thread until the UI thread has appended the text, so lines
            // keep the order in which they were produced.
            this.Dispatcher.Invoke(() =>
            {
                outputTextBox.Text += output;
                outputTextBox.Select(outputTextBox.Text.Length, 0);
                outputTextBox.ScrollToEnd();
            });
        }

        internal void UpdateState(string state)
        {
            this.Dispatcher.Invoke(() => stateLabel.Content = state);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ScannerControl.Current.End();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            outputTextBox.Text = null;
        }

        /// <summary>
        /// Toggles whether the output box accepts typing; when enabled, it also takes focus with
        /// the caret placed after the existing text.
        /// </summary>
        internal void EnableKeyboardInput(bool isEnabled)
        {
            this.Dispatcher.Invoke(() => {
                outputTextBox.IsReadOnly = !isEnabled;
                if (isEnabled)
                {
                    outputTextBox.Focus();
                    outputTextBox.Select(outputTextBox.Text.Length, 0);
                }
            });

        }

        private void sendButton_Click(object sender, RoutedEventArgs e)
        {
            var speech = sendTextBox.Text;

            if (string.IsNullOrEmpty(speech))
            {
                MessageBox.Show("请填写要说的文字。");
                return;
            }

            // Content is encoded as UTF-16, two bytes per character in the Basic Multilingual
            // Plane, so 50 bytes is 25 such characters. Since content starts at offset 12, 50
            // bytes also keeps the frame within the 64-byte buffer (12 + 50 = 62).
            if (Encoding.Unicode.GetByteCount(speech) > 50)
            {
                MessageBox.Show("不能超过25个字符。");
                return;
            }

            if (ScannerControl.Current.connectedScanner.IsUsbHidPosType == false)
            {
                MessageBox.Show("仅支持HIDPOS模式。");
                return;
            }

            // Unused bytes stay zero; for example, "hi" fills offsets 12 to 15 and leaves 16 to 63
            // as zeros.
            byte[] buffer = new byte[64];

            byte[] content = Encoding.Unicode.GetBytes(speech); // 中文编码

            // pos头（7字节）
            byte[] header = {
                                 0x35,      // '5'
                                 0x33,      // '3'
                                 0x30,      // '0'
                                 0x31,      // '1'
                                 0x30,      // '0'
                                 0x30,      // '0'
                                 0x31,      // '1'
                             };

            // 填充整个输出缓冲区
            buffer[0] = 0xFD;
            buffer[1] = 0x7E;
            buffer[2] = 0x55;
            // Counts the 7 header bytes plus the payload but not the first five bytes: "hello" is
            // 10 UTF-16 bytes, so this byte is 17.
            buffer[3] = (byte)(header.Length + content.Length);
            buffer[4] = 0x45;
            Array.Copy(header, 0, buffer, 5, header.Length);
            Array.Copy(content, 0, buffer, 12, content.Length);

            if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.LanmefenUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                scanner.SendByHidpos(buffer);
            }
            else if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.NUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerN;
                scanner.SendByHidpos(buffer);
            }
            else
            {
            }

        }

        private void triggerButton_Click(object sender, RoutedEventArgs e)
        {
            if (ScannerControl.Current.connectedScanner.IsUsbHidPosType == false)
            {
                MessageBox.Show("仅支持HIDPOS模式。");
                return;
            }

            byte[] buffer = new byte[64];

            // pos头（7字节）

            byte[] header = {
                                 0x35,      // '5'
                                 0x31,      // '1'
                                 0x30,      // '0'
                                 0x31,      // '1'
                                 0x30,      // '0'
                                 0x30,      // '0'
                                 0x30,      // '0'
                             };

            // 填充整个输出缓冲区
            buffer[0] = 0xFD;
            buffer[1] = 0x7E;
            buffer[2] = 0x55;
            // No payload follows, so the length byte counts only the 7 header bytes.
            buffer[3] = (byte)(header.Length);
            buffer[4] = 0x45;
            Array.Copy(header, 0, buffer, 5, header.Length);

            if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.LanmefenUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                scanner.SendByHidpos(buffer);
            }
            else if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.NUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerN;
                scanner.SendByHidpos(buffer);
            }
            else
            {
            }
        }

        private void presentationButton_Click(object sender, RoutedEventArgs e)
        {
            if (ScannerControl.Current.connectedScanner.IsUsbHidPosType == false)
            {
                MessageBox.Show("仅支持HIDPOS模式。");
                return;
            }

            byte[] buffer = new byte[64];

            // pos头（7字节）

            byte[] header = {
                                 0x30,      // '0'
                                 0x32,      // '2'
                                 0x33,      // '3'
                                 0x30,      // '0'
                                 0x30,      // '0'
                                 0x30,      // '0'
                                 0x34,      // '4'
                             };

            // 填充整个输出缓冲区
            buffer[0] = 0xFD;
            buffer[1] = 0x7E;
            buffer[2] = 0x55;
            buffer[3] = (byte)(header.Length);
            // Differs from the send and trigger frames by using 0x53 instead of 0x45 in the
            // command position.
            buffer[4] = 0x53;       // 'S'
            Array.Copy(header, 0, buffer, 5, header.Length);

            if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.LanmefenUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerLanmefen;
                scanner.SendByHidpos(buffer);
            }
            else if (ScannerControl.Current.connectedScanner.Type == Scanner.ScannerType.NUsbHidPos)
            {
                var scanner = ScannerControl.Current.connectedScanner as ScannerN;
                scanner.SendByHidpos(buffer);
            }
            else
            {
            }
        }
    }
}
