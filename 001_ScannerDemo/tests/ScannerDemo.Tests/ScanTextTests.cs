using Xunit;

namespace ScannerDemo.Tests
{
    /// <summary>
    /// 001's scan text: bytes that are not UTF-8 are shown as "Hex:" and a hex number.
    /// </summary>
    public class ScanTextTests
    {
        [Fact]
        public void ByteThatIsNotUtf8IsShownAsHex()
        {
            byte[] report = HidPosScannerTests.Report("A?B", 0);
            report[6] = 0xFF;
            new ScannerN().ReceivedDataPiece(report, out string text);
            Assert.Equal("AHex:FFFD" + new string(' ', 10) + "B", text);
        }
    }
}
