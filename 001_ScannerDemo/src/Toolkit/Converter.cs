namespace Toolkit
{
    /// <summary>
    /// 转换工具，提供各种任意类型转换成其他类型的工具函数
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// [数据类型转换] 字节数组中utf8编码的字符转换为字符串（未转换成完整unicode）
        /// 特点为：字节数组中utf8编码的字符不在转换为完整unicode，仍然保持为utf8编码的字符。
        /// <para>在任意字节数组中的非utf8编码的字节都会被转换为 "Hex:" 加上其16进制字符串。</para>
        /// <para>此功能的用处为可保存传输在字符串中的大量无法辨识的二进制信息。</para>
        /// <para>如果在调试窗口中不能正常显示汉字，可以配合地Utf8To16字符串方法进行转换显示。</para>
        /// 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string Utf8CharBytesToStr(byte[] input)
        {
            // Null or empty input yields null rather than an empty string, so callers test with
            // string.IsNullOrEmpty.
            if (input == null || input.Length == 0) 
            {
                return null;
            }

            // Code page 65001 is UTF-8; the default decoder turns malformed byte sequences into
            // U+FFFD instead of throwing, and each U+FFFD is written out as "Hex:FFFD".
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding(65001);
            string raw = enc.GetString(input);
            string output = "";
            foreach (char ch in raw)
            {
                if (ch != 0xFFFD && ((ch >= 0x00 && ch <= 0x7F) || (ch >= 0x80 && ch < 0x800)|| (ch >= 0x800)))
                {
                    output += ch;
                }
                else
                {
                    string strData = string.Format("Hex:{0} ", ((int)ch).ToString("X"));
                    output += strData;
                    for (int i = 0; i < 18 - strData.Length; i++)
                    {
                        output += " ";
                    }
                }
            }
            return output;
        }



        /// <summary>
        /// [数据类型转换] 将字节数组转成连续信息的Hex字符串地方法，如 "C1A0 96D5 2249 8A00"
        /// </summary>
        /// <param name="input">输入字节数组</param>
        /// <param name="fromStartIndex">从数组下标开始处</param>
        /// <param name="length">转换长度,如果为"-1"表示转换到数据末尾</param>
        public static string BytesToHexStr(byte[] input, int fromStartIndex, int length)
        {
            // Null, empty or a start index at or past the end returns null rather than an empty
            // string.
            if (input == null || input.Length == 0 || fromStartIndex >= input.Length)
            {
                return null;
            }

            // A negative start index is read as 0.
            if (fromStartIndex < 0)
            {
                fromStartIndex = 0;
            }

            // A negative length such as -1, or one running past the end, is clamped to the rest of
            // the array: 8 bytes from index 2 gives 6 bytes.
            if (length < 0 || length > input.Length - fromStartIndex)
            {
                length = input.Length - fromStartIndex;
            }

            string hexStr = "";
            for (int i = 0; i < length; i++)
            {
                hexStr += input[fromStartIndex + i].ToString("X2");
                // A space follows every second byte, so C1 A0 96 D5 gives "C1A0 96D5 " with a
                // trailing space.
                if (i % 2 == 1)
                {
                    hexStr += " ";
                }
            }

            return hexStr;
        }
    }
}
