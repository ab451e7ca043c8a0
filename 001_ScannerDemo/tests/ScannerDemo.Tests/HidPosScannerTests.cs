/*
 * Tests ScannerN and ScannerLanmefen against a fake HID device: Wire writes reports into a
 * temporary file and, through reflection, puts it into HidPosDevice.Current's private fields.
 * Report and Message build 64-byte input reports with a length byte and a continuation status
 * byte. Each read consumes reports from the file, so every scanner gets a fresh Wire. ReadCommand
 * rewinds to the start of the file to check the command the scanner wrote there. The file is
 * deleted when the using block disposes the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace ScannerDemo.Tests
{
    /// <summary>
    /// The scanner in HID point-of-sale mode, with a temporary file as the device: the code writes
    /// its command over the file's first 64 bytes, then reads 64-byte reports from there on.
    /// All tests share HidPosDevice.Current, so they stay in this one class.
    /// </summary>
    public class HidPosScannerTests
    {
        /// <summary>
        /// Func and Action cannot express an out parameter, so this delegate lets both scanners'
        /// ReceivedDataPiece methods run in one loop.
        /// </summary>
        delegate void ReceivePiece(byte[] input, out string completeScanData);

        [Fact]
        public void ScanSplitOverTwoReportsIsReadAsOneString()
        {
            // Each implementation gets its own Wire because the first read consumes the reports.
            foreach (Func<string> readByHidpos in new Func<string>[] { new ScannerN().ReadByHidpos, new ScannerLanmefen().ReadByHidpos })
            {
                // Status 1 on "ABC" makes the read continue, and status 0 on "123" ends it, so the
                // result is the joined "ABC123".
                using (Wire(Report("ABC", 1), Report("123", 0)))
                {
                    Assert.Equal("ABC123", readByHidpos());
                }
            }
        }

        [Fact]
        public void LanmefenReadsDeviceInfoAndTheLineAfterIt()
        {
            var scanner = new ScannerLanmefen();
            // The 45-character message fits in one report, and a second report carries a lone
            // "\r\n". The file is therefore 64+128 = 192 bytes, and position 192 at the end shows
            // that both reports were read.
            using (FileStream device = Wire(Message("DEVICEINFO\r\nHWID:SN0416\r\nFIRMWARE:V2.1\r\nEND\r\n").Concat(Message("\r\n")).ToArray()))
            {
                Assert.True(scanner.TryReadScannerSnByPosHid());
                Assert.Equal("SN0416", scanner.Sn);
                Assert.Equal("V2.1", scanner.Ver);
                Assert.Equal("", scanner.VendorName);
                Assert.Equal(device.Length, device.Position);

                // Fourteen bytes followed by 50 zeros make the 64-byte output report. The zeros
                // replace Wire's 0xFF filler, which shows that the padding was written as well.
                byte[] command = new byte[] { 0xFD, 0x7E, 0x55, 0x07, 0x45, 0x35, 0x30, 0x30, 0x32, 0x30, 0x30, 0x30, 0x00, 0x00 }.Concat(new byte[50]).ToArray();
                Assert.Equal(command, ReadCommand(device));
            }
        }

        [Fact]
        public void NReadsAllFiveDeviceInfoFields()
        {
            var scanner = new ScannerN();
            // The 95-character text splits at 56 into a report with status 1 and one of 39
            // characters with status 0. The cut falls inside "HWID:SN1EAB", so the value is
            // complete only if the pieces are joined.
            using (Wire(Message("DEVICEINFO\r\nMANUFACTURER:Maker\r\nHARDWARE:HW3\r\nHWID:SN1EAB\r\nFIRMWARE:V1.7\r\nINFO:Some info\r\nEND\r\n")))
            {
                Assert.True(scanner.TryReadScannerSnByPosHid());
                Assert.Equal(new[] { "Maker", "HW3", "SN1EAB", "V1.7", "Some info" },
                             new[] { scanner.VendorName, scanner.Hardware, scanner.Sn, scanner.Ver, scanner.OtherInfo });
            }
        }

        [Fact]
        public void DeviceInfoWithoutHwidIsRefused()
        {
            var scanner = new ScannerLanmefen();
            using (Wire(Message("DEVICEINFO\r\nFIRMWARE:V2.1\r\nEND\r\n")))
            {
                // Without a HWID line the read fails, and Sn keeps its null.
                Assert.False(scanner.TryReadScannerSnByPosHid());
                Assert.Null(scanner.Sn);
            }
        }

        [Fact]
        public void BadReportsGiveNoTextAndLeaveNothingBehind()
        {
            foreach (ReceivePiece receivedDataPiece in new ReceivePiece[] { new ScannerN().ReceivedDataPiece, new ScannerLanmefen().ReceivedDataPiece })
            {
                // Eight bytes is far shorter than a 64-byte report.
                byte[] tooShort = Report("", 0).Take(8).ToArray();
                byte[] lengthTooLarge = Report("XY", 0);
                // 57 is one more than the 56-byte piece that Message ever puts in a report.
                lengthTooLarge[1] = 57;
                // Status 2 is neither 0 (last piece) nor 1 (more follows).
                byte[] unknownStatus = Report("XY", 2);

                // "AB" with status 1 is held back, and the bad reports must neither return text
                // nor change it, so "CD" with status 0 completes exactly "ABCD".
                receivedDataPiece(Report("AB", 1), out string text);
                Assert.Null(text);
                foreach (byte[] report in new[] { null, tooShort, lengthTooLarge, unknownStatus })
                {
                    receivedDataPiece(report, out text);
                    Assert.Null(text);
                }
                receivedDataPiece(Report("CD", 0), out text);
                Assert.Equal("ABCD", text);
            }
        }

        [Fact]
        public void SentFrameReachesTheDeviceUnchanged()
        {
            byte[] frame = new byte[64];
            new byte[] { 0xFD, 0x7E, 0x55, 0x07, 0x45, 0x35, 0x31, 0x30, 0x31, 0x30, 0x30, 0x30 }.CopyTo(frame, 0);
            var scanner = new ScannerN();
            using (FileStream device = Wire())
            {
                Assert.True(scanner.SendByHidpos(frame));
                Assert.Equal(frame, ReadCommand(device));

                // A zero handle counts as no open device, so sending fails.
                SetDeviceField("deviceHandle", IntPtr.Zero);
                Assert.False(scanner.SendByHidpos(frame));
            }
        }

        /// <summary>
        /// One input report as DecodePosHidReport reads it; the last byte is 0 for the last piece
        /// and 1 when more follows.
        /// </summary>
        internal static byte[] Report(string payload, byte status)
        {
            byte[] report = new byte[64];
            report[0] = 0x01;
            // The length byte tells the decoder how much of the payload, which starts at byte 5,
            // is text.
            report[1] = (byte)payload.Length;
            report[2] = 0x7E;
            report[3] = 0x55;
            report[4] = 0x31;
            // Characters outside ASCII are written as '?'; an empty payload writes nothing.
            Encoding.ASCII.GetBytes(payload, 0, payload.Length, report, 5);
            report[63] = status;
            return report;
        }

        /// <summary>
        /// A message in pieces of at most 56 bytes, the most one report holds.
        /// </summary>
        static byte[][] Message(string text)
        {
            var reports = new List<byte[]>();
            // For a 95-character text, i takes the values 0 (status 1, as 56 < 95) and 56 (status
            // 0); an empty text yields no reports.
            for (int i = 0; i < text.Length; i += 56)
            {
                reports.Add(Report(text.Substring(i, Math.Min(56, text.Length - i)), (byte)(i + 56 < text.Length ? 1 : 0)));
            }
            return reports.ToArray();
        }

        /// <summary>
        /// Puts a temporary file into HidPosDevice.Current as the open device: 64 bytes for the
        /// command (0xFF, so that the padding written over them shows), then the reports.
        /// </summary>
        static FileStream Wire(params byte[][] reports)
        {
            // GetTempFileName creates an empty file, and DeleteOnClose removes it when the test
            // disposes the stream.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Enumerable.Repeat((byte)0xFF, 64).Concat(reports.SelectMany(r => r)).ToArray());
            var device = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096,
                                        FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            SetDeviceField("deviceIoStream", device);
            // Any nonzero handle passes as an open device; the file stream does the real I/O.
            SetDeviceField("deviceHandle", new IntPtr(1));
            // Both lengths equal the 64 bytes that Report builds and ReadCommand reads.
            SetDeviceField("outputReportLength", 64);
            SetDeviceField("inputReportLength", 64);
            return device;
        }

        static void SetDeviceField(string name, object value)
        {
            // A renamed field makes GetField return null, so the test fails with an exception
            // instead of running against a device that was never set up.
            typeof(HidPosDevice).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(HidPosDevice.Current, value);
        }

        static byte[] ReadCommand(FileStream device)
        {
            byte[] command = new byte[64];
            // Reading the reports moved the position past the command, so it is reset to 0.
            device.Position = 0;
            device.Read(command, 0, 64);
            return command;
        }
    }
}
