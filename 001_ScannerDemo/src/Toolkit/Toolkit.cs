using Microsoft.Win32.SafeHandles;
using System;
using System.IO.Ports;
using System.Management;
using System.Text;

namespace Toolkit
{
    class ArrayControl
    {
        /// <summary>Gets a subsection of the specified array.</summary>
        /// <param name="originArray">The array which the subsection is retrieved from.</param>
        /// <param name="startIndex">A zero-based index in the array at which retrieving begins.</param>
        /// <param name="requestLength">The maximum length of the subsection to return, or -1 to return as many bytes as possible until the end of the array.</param>
        /// <returns>A subsection of the specified array or null if the length of subsection is zero.</returns>
        /// <exception cref="ArgumentOutOfRangeException">startIndex is lower than zero or larger than or equal to the array's length, or requestLength exeeds length of originArray - startIndex.
        /// </exception>
        public static byte[] GetSubArray(byte[] originArray, int startIndex = 0, int requestLength = -1)
        {
            // Unlike BytesToHexStr, a startIndex equal to the length is accepted. With
            // requestLength -1 this returns an empty array; only requestLength 0 returns null.
            if (startIndex < 0 || originArray.Length < startIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            }
            if (requestLength > (originArray.Length - startIndex))
            {
                throw new ArgumentOutOfRangeException("getLength");
            }
            if (requestLength == 0)
            {
                return null;
            }

            // For a 5-byte array with startIndex 2, requestLength -1 copies 3 bytes and
            // requestLength 2 copies 2.
            int getLength = originArray.Length - startIndex;
            if (requestLength != -1 && getLength > requestLength)
            {
                getLength = requestLength;
            }
            byte[] getArray = new byte[getLength];
            Array.Copy(originArray, startIndex, getArray, 0, getLength);
            return getArray;
        }
        /// <summary>
        /// When one input is null, the other is returned as the same array, not a copy, so later
        /// writes to the result change that input. Two nulls give null.
        /// </summary>
        public static byte[] ConcatArray(byte[] srcArray1, byte[] srcArray2)
        {
            if (srcArray1 == null) { return srcArray2; }
            if (srcArray2 == null) { return srcArray1; }
            byte[] destArray = new byte[srcArray1.Length + srcArray2.Length];
            Array.Copy(srcArray1, 0, destArray, 0, srcArray1.Length);
            Array.Copy(srcArray2, 0, destArray, srcArray1.Length, srcArray2.Length);
            return destArray;
        }
    }
}
