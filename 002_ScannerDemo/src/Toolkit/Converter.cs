/*
 * Turns byte arrays into text, either by decoding them as UTF-8 or by writing them as uppercase
 * hexadecimal with two digits per byte.
 */
using System;
using System.Text;

namespace Toolkit
{
    class Converter
    {
        public static string Utf8CharBytesToStr(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Null or empty input gives null, and startIndex must be below the length. A convertLength
        /// of -1 runs to the end: bytes {0x0A, 0xFF, 0x10} with startIndex 1 and convertLength 1
        /// give "FF", and with the defaults they give "0AFF10".
        /// </summary>
        public static string BytesToHexStr(byte[] bytes, int startIndex = 0, int convertLength = -1)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            ///If somehow argument wrong, throw exception
            if (startIndex < 0 || bytes.Length <= startIndex)
                throw new ArgumentOutOfRangeException("startIndex");
            if (convertLength > bytes.Length - startIndex)
                throw new ArgumentOutOfRangeException("convertLength");

            StringBuilder stringBuilder = new StringBuilder();

            int end = bytes.Length;
            if (convertLength != -1 && (startIndex + convertLength < bytes.Length))
            {
                end = startIndex + convertLength;
            }
            for (int i = startIndex; i < end; i++)
            {
                stringBuilder.Append(bytes[i].ToString("X2"));
            }

            return stringBuilder.ToString();
        }
    }
}
