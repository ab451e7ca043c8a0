/*
 * Describes one detected scanner: identity fields filled during detection, its ScannerType, and
 * properties that sort the types into families. The family properties only switch on Type, so they
 * are meaningful once Type has been set. A Scanner left at None belongs to no family.
 */
using System;

namespace ScannerDemo
{
    public class Scanner
    {
        /// <summary>
        /// Each vendor name appears in three connection kinds, HID keyboard, HID POS and COM; None
        /// marks that nothing was detected.
        /// </summary>
        public enum ScannerType
        {
            None,
            LanmefenUsbHidKeyboard,
            LanmefenUsbHidPos,
            LanmefenUsbCom,
            NUsbHidKeyboard,
            NUsbHidPos,
            NUsbCom
        }

        internal string Sn = null;
        internal string Ver = null;
        internal string Info = null;

        internal ScannerType Type = ScannerType.None;
        /// <summary>
        /// Null until detection sets them; FindHidDevice fills both for each HID kind it builds.
        /// </summary>
        internal ushort? VendorId = null;
        internal ushort? ProductId = null;
        internal string DevicePath = null;

        internal string VendorName = null;
        internal string Hardware = null;
        internal string OtherInfo = null;

        /// <summary>
        /// True for the POS and COM kinds; the keyboard kinds count as not supported even though
        /// FindHidDevice can return them.
        /// </summary>
        internal Boolean IsTypeSupported
        {
            get
            {
                switch (Type)
                {
                    case ScannerType.LanmefenUsbHidPos:
                    case ScannerType.LanmefenUsbCom:
                    case ScannerType.NUsbHidPos:
                    case ScannerType.NUsbCom:
                        return true;
                    default: 
                        return false;
                }
            }
        }

        internal Boolean IsUsbComType
        {
            get
            {
                switch (Type)
                {
                    case ScannerType.LanmefenUsbCom:
                    case ScannerType.NUsbCom:
                        return true;
                    default:
                        return false;
                }
            }
        }

        internal Boolean IsUsbHidPosType
        {
            get
            {
                switch (Type)
                {
                    case ScannerType.LanmefenUsbHidPos:
                    case ScannerType.NUsbHidPos:
                        return true;
                    default:
                        return false;
                }
            }
        }

        internal Boolean IsUsbHidKeyboardType
        {
            get
            {
                switch (Type)
                {
                    case ScannerType.LanmefenUsbHidKeyboard:
                    case ScannerType.NUsbHidKeyboard:
                        return true;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// Reads the port in steps of the given length until a step brings nothing more, so a
        /// reply that is still being sent after the first step is read whole.
        /// </summary>
        protected static string ReadExistingUntilQuiet(System.IO.Ports.SerialPort serialPort, int stepMilliseconds)
        {
            string text = "";
            string received;
            do
            {
                // Always sleeps at least once before reading, so a call takes at least one step.
                // For example, if a reply's two chunks each arrive within a step, there are three
                // reads and the last one is empty.
                System.Threading.Thread.Sleep(stepMilliseconds);
                received = serialPort.ReadExisting();
                text += received;
            }
            while (received.Length > 0);
            return text;
        }
        /// <summary>
        /// One shared instance with Type None, handed out by FindHidDevice when no supported device
        /// is found; its fields are mutable and shared by everything that holds it.
        /// </summary>
        internal static Scanner None = new Scanner();
    }
}
