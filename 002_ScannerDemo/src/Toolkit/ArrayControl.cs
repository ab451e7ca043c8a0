/*
 * Byte-array helpers: GetSubArray copies a slice of an array into a new array, and ConcatArray
 * joins two arrays. OutputToDevice uses ConcatArray to zero-pad reports.
 */
using System;

namespace Toolkit
{
    class ArrayControl
    {
        /// <summary>
        /// Get a specific sub-array from original array. 
        /// If requestLength == -1, get the remaining part;
        /// Exception: ArgumentOutOfRangeException
        /// </summary>
        public static byte[] GetSubArray(byte[] originArray, int startIndex = 0, int requestLength = -1)
        {
            // startIndex may equal the array length: for a 10-byte array, startIndex 10 with
            // requestLength -1 yields an empty array. A requestLength of 0 yields null rather than
            // an empty array.
            if (startIndex < 0 || originArray.Length < startIndex)
                throw new ArgumentOutOfRangeException("startIndex");
            if (requestLength > originArray.Length - startIndex)
                throw new ArgumentOutOfRangeException("getLength");
            if (requestLength == 0) {
                return null;
            }   

            int length = originArray.Length - startIndex;
            if (requestLength != -1 && length > requestLength) {
                length = requestLength;
            }

            byte[] newArray = new byte[length];
            Array.Copy(originArray, startIndex, newArray, 0, length);

            return newArray;
        }

        /// <summary>
        /// When either argument is null, the other array itself is returned, not a copy. Two nulls
        /// give null.
        /// </summary>
        public static byte[] ConcatArray(byte[] srcArray1, byte[] srcArray2)
        {
            if (srcArray1 == null)
            {
                return srcArray2;
            }
            else if (srcArray2 == null)
            {
                return srcArray1;
            }
            else
            {
                byte[] newArray = new byte[srcArray1.Length + srcArray2.Length];
                Array.Copy(srcArray1, 0, newArray, 0, srcArray1.Length);
                Array.Copy(srcArray2, 0, newArray, srcArray1.Length, srcArray2.Length);
                return newArray;
            }
        }
    }
}
