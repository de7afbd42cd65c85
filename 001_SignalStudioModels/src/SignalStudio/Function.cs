namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Text;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Collections;
    using System.Xml.Linq;
    using System.Xml;
    using System.Runtime.Serialization.Json;
    using Newtonsoft.Json;
    using System.Diagnostics;
    using System.Reflection.Emit;


    /// <summary>
    /// Convert, PN sequence, interpolation, reflection helpers,...
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public sealed class Function
    {
        /// <summary>
        /// The private constructor stops the class from being instantiated, so every method is
        /// called through the type name.
        /// </summary>
        private Function() { }


        /// <summary>
        /// output Length = 2 times of input
        /// </summary>
        public static double[] ComplexToDouble(Complex[] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // input.Length << 1 doubles the count because each complex value takes two slots,
            // interleaved as real then imaginary. Example: {(1,2), (3,4)} gives {1, 2, 3, 4}. The
            // copy itself is delegated to the buffer overload, which repeats the argument checks.
            double[] output = new double[input.Length << 1];

            ComplexToDouble(input, output);

            return output;
        }


        /// <summary>
        /// output Length = 2 times of input
        /// </summary>
        public static void ComplexToDouble(Complex[] input, double[] output)
        {
            // The buffer overload never resizes. output must already be exactly twice as long as
            // input, or ArgumentOutOfRangeException is thrown before anything is written.
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            if (input.Length << 1 != output.Length)
                throw new ArgumentOutOfRangeException("input", "output length should be 2 times of input length");

            // i walks the complex samples while j advances twice per sample, so sample i lands in
            // output[2i] and output[2i+1].
            for (int i = 0, j = 0; i < input.Length; i++)
            {
                output[j++] = input[i].Real;
                output[j++] = input[i].Imaginary;
            }
        }


        /// <summary>
        /// reverse to ComplexToDouble(Complex[] input)
        /// </summary>
        public static Complex[] DoubleToComplex(double[] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // input.Length >> 1 rounds down, so 5 doubles get a 2-element buffer. The overload
            // then sees 5 != 4 and throws, which means odd lengths are rejected rather than
            // truncated.
            Complex[] output = new Complex[input.Length >> 1];
            DoubleToComplex(input, output);

            return output;
        }


        /// <summary>
        /// reverse to ComplexToDouble(Complex[] input, double[] output)
        /// </summary>
        public static void DoubleToComplex(double[] input, Complex[] output)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            // input must be exactly twice the length of output. Pairs are read as (real,
            // imaginary) in the order ComplexToDouble writes them, so the two methods round-trip
            // exactly.
            if (input.Length != (output.Length << 1))
                throw new ArgumentOutOfRangeException("input", "input length should be 2 times of output length");

            int i = 0;
            for (int j = 0; j < output.Length; j++)
            {
                output[j].Real = input[i++];
                output[j].Imaginary = input[i++];
            }
        }


        /// <summary>
        /// 初始声明double数组1、数组2，注意真正长度是原始长度的2倍
        /// Length(first) = Length(second)
        /// </summary>
        public static double[] Interleave(double[] first, double[] second)
        {
            // Both arrays must have the same length. The output alternates first[i] and second[i],
            // so {1,2} and {9,8} give {1, 9, 2, 8}; two empty arrays give an empty result.
            if (first == null) throw new ArgumentNullException("first");
            if (second == null) throw new ArgumentNullException("second");
            if (first.Length != second.Length) throw new ArgumentOutOfRangeException("first", "Array length doesn't match.");

            double[] output = new double[first.Length << 1];

            int j = 0;
            for (int i = 0; i < first.Length; i++)
            {
                output[j++] = first[i];
                output[j++] = second[i];
            }

            return output;
        }


        /// <summary>
        /// complex array to get
        /// </summary>
        /// <param name="real"></param>
        /// <param name="imaginary"></param>
        /// <returns></returns>
        public static Complex[] GetComplex(double[] real, double[] imaginary)
        {
            // Pairs real[i] with imaginary[i] into one sample, and the lengths must match. This is
            // the split-array counterpart of DoubleToComplex: {1,3} and {2,4} give {(1,2), (3,4)}.
            if (real == null) throw new ArgumentNullException("real");
            if (imaginary == null) throw new ArgumentNullException("imaginary");
            if (real.Length != imaginary.Length) throw new ArgumentOutOfRangeException("real", "Array length doesn't match.");

            Complex[] complexArray = new Complex[real.Length];
            for (int i = 0; i < real.Length; i++)
            {
                complexArray[i].Real = real[i];
                complexArray[i].Imaginary = imaginary[i];
            }

            return complexArray;
        }


        /// <summary>
        /// convert bit array to byte array, bit array length must be 8bit * n
        /// if found error, than throws exceptions
        /// </summary>
        /// <param name="input">1-dim bit array, each element value must be one of 0, or 1</param>
        /// <returns></returns>
        public static byte[] BitsToBytes(byte[] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // input.Length >> 3 rounds down, so trailing bits that do not fill a byte are dropped.
            // For example, 10 bits produce 1 byte and the last 2 bits are ignored; empty input
            // gives an empty array.
            int length = input.Length >> 3;
            byte[] output = new byte[length];
            BitsToBytes(input, output);

            return output;
        }


        /// <summary>
        /// convert bit array to byte array, the last bit is MSB
        /// 把最高位视为最后一个比特
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] BitsToBytesLastMsb(byte[] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            int length = input.Length >> 3;
            byte[] output = new byte[length];

            // Each output byte gathers 8 consecutive bits, with bit j of the group shifted left by
            // j. The first bit is therefore the least significant: {1,0,0,0,0,0,0,0} gives 1 and
            // {0,0,0,0,0,0,0,1} gives 128.
            for (int i = 0; i < output.Length; i++)
            {
                int js = i << 3;
                byte param = input[js];
                for (int j = 1; j <= 7; j++)
                {
                    // Bit values are ORed in unmasked, so an element above 1 would spill into
                    // neighbouring bit positions. Only 0 or 1 should be passed.
                    param = (byte)(param | (input[js + j] << j));
                }

                output[i] = param;
            }

            return output;
        }


        /// <summary>
        /// convert bit array to byte array
        /// </summary>
        /// <param name="input">1-dim bit array, value of each element is 0, or 1</param>
        /// <param name="output">1-dim byte array</param>
        /// <returns></returns>
        public static void BitsToBytes(byte[] input, byte[] output)
        {
            // This overload makes no checks. output.Length decides how many 8-bit groups are read,
            // and input must hold at least 8 × output.Length elements or the indexing runs past
            // its end.
            for (int i = 0; i < output.Length; i++)
            {
                int js = i << 3;
                byte param = input[js];
                for (int j = 1; j <= 7; j++)
                {
                    // The accumulator is shifted left before the next bit is ORed in, which puts
                    // the first bit of each group in the most significant position. Example:
                    // {1,0,0,0,0,0,0,1} gives 0x81 (129), the inverse of BytesToBits.
                    param = (byte)((param << 1) | input[js + j]);
                }

                output[i] = param;
            }
        }


        /// <summary>
        /// convert byte[] to bit[], the input's length * 8
        /// </summary>
        public static byte[] BytesToBits(byte[] input)
        {
            // Each byte expands to 8 output elements, so 3 bytes give 24 bits; the filling
            // overload does the work.
            int length = input.Length << 3;
            byte[] temp = new byte[length];
            BytesToBits(input, temp);

            return temp;
        }


        /// <summary>
        /// convert byte[] to bit[], output.Length = input.Length * 8 (first bit is MSB)
        /// </summary>
        public static void BytesToBits(byte[] input, byte[] output)
        {
            int current = 0;
            for (int i = 0; i < input.Length; i++)
            {
                int temp = input[i];
                // current runs continuously across bytes, so output needs at least 8 ×
                // input.Length elements. j counts down from 7 to emit the most significant bit
                // first: 0xA0 (160) gives 1,0,1,0,0,0,0,0.
                for (int j = 7; j >= 0; j--)
                {
                    output[current++] = (byte)((temp >> j) & 1);
                }
            }
        }


        /// <summary>
        /// convert byte[] to bit[], the last bit is MSB
        /// </summary>
        public static byte[] BytesToBitsLastMsb(byte[] input)
        {
            // Same sizing as BytesToBits, but the filler emits the least significant bit of each
            // byte first.
            int length = input.Length << 3;
            byte[] temp = new byte[length];
            BytesToBitsLastMxb(input, temp);

            return temp;
        }


        /// <summary>
        /// convert byte[] to bit[], the last bit is MSB
        /// </summary>
        public static void BytesToBitsLastMxb(byte[] input, byte[] output)
        {
            int current = 0;
            for (int i = 0; i < input.Length; i++)
            {
                int temp = input[i];
                // j counts up from 0, so bit 0 comes out first: 0x01 gives 1,0,0,0,0,0,0,0 and
                // 0xA0 gives 0,0,0,0,0,1,0,1. BitsToBytesLastMsb reverses this.
                for (int j = 0; j < 8; j++)
                {
                    output[current++] = (byte)((temp >> j) & 1);
                }
            }
        }


        /// <summary>
        /// Folds the bits into a number, with the first element most significant and the last least
        /// significant: {1,0,1} gives 5. Only the last 32 elements survive, because earlier ones
        /// are shifted out of the uint; empty input gives 0.
        /// </summary>
        public static uint BitsToUInt32LastLsb(byte[] input)
        {
            uint result = 0;
            for (int i = 0; i < input.Length; i++)
            {
                result = (result << 1) | input[i];
            }

            return result;
        }


        /// <summary>
        /// Writes the low output.Length bits of input, most significant first, so the last element
        /// receives bit 0. Input 5 with 4 elements gives 0,1,0,1. Keep output.Length at 32 or less,
        /// because C# masks a 32-bit shift count to its low five bits.
        /// </summary>
        public static void UInt32ToBitsLastLsb(uint input, byte[] output)
        {
            int index = 0;
            for (int i = output.Length - 1; i >= 0; i--)
            {
                output[index++] = (byte)((input >> i) & 1U);
            }
        }


        /// <summary>
        /// Writes bits starting from bit 0, so the last element holds the highest written bit:
        /// input 5 with 4 elements gives 1,0,1,0.
        /// </summary>
        public static void UInt32ToBitsLastMsb(uint input, byte[] output)
        {
            int index = 0;
            for (int i = 0; i < output.Length; i++)
            {
                output[index++] = (byte)((input >> i) & 1U);
            }
        }


        /// <summary>
        /// Appends the low length bits of input, least significant first, starting at outputIndex,
        /// and advances the caller's index so several fields can be packed back to back. Writing 3
        /// with length 2 at index 0 fills {1,1} and leaves outputIndex at 2.
        /// </summary>
        public static void UInt32ToBitsLastMsb(uint input, byte[] output, ref int outputIndex, int length)
        {
            for (int i = 0; i < length; i++)
            {
                output[outputIndex++] = (byte)((input >> i) & 1U);
            }
        }


        /// <summary>
        /// The int[] counterpart of BitsToUInt32LastLsb, with the first element as the most
        /// significant bit: {1,1,0} yields 6 through the out parameter.
        /// </summary>
        public static void BitsToUInt32LastLsb(int[] input, out uint output)
        {
            output = 0;
            for (int i = 0; i < input.Length; i++)
            {
                output = (output << 1) | (uint)input[i];
            }
        }


        /// <summary>
        /// The int[] counterpart of UInt32ToBitsLastLsb: input 6 with a 3-element output gives
        /// 1,1,0.
        /// </summary>
        public static void IntToBitsLastLsb(uint input, int[] output)
        {
            int k = 0;
            for (int i = output.Length - 1; i >= 0; i--)
            {
                output[k++] = (int)((input >> i) & 1U);
            }
        }


        /// <summary>
        /// The int[] counterpart of UInt32ToBitsLastMsb: input 6 with a 3-element output gives
        /// 0,1,1.
        /// </summary>
        public static void IntToBitsLastMsb(uint input, int[] output)
        {
            int k = 0;
            for (int i = 0; i < output.Length; i++)
            {
                output[k++] = (int)((input >> i) & 1U);
            }
        }


        /// <summary>
        /// convert bit text(max 32bit) to int (first char is MSB)
        /// </summary>
        public static int OneZeroTextToInt32(string text)
        {
            if (text == null) throw new ArgumentNullException("text");

            // Only the first 32 characters are read and later ones are ignored. The result is a
            // signed int, so 32 characters starting with '1' give a negative value: '1' followed
            // by 31 zeros gives int.MinValue.
            int maxLength = Math.Min(32, text.Length);
            int output = 0;
            for (int i = 0; i < maxLength; i++)
            {
                // Each character is parsed as a one-digit number and masked with & 1. Digits keep
                // only their low bit ('3' counts as 1, '2' as 0), and any non-digit such as a
                // space makes int.Parse throw FormatException. Example: "101" gives 5.
                string item = new string(text[i], 1);
                output = (int)(output << 1) | (int.Parse(item, CultureInfo.InvariantCulture) & 1);
            }

            return output;
        }


        public static string UInt32ToOneZeroText(uint input, int length)
        {
            // length is capped at 32 and sets the number of characters, most significant first,
            // with leading zeros kept. Higher bits beyond that width are dropped: (5, 4) gives
            // "0101" and (5, 2) gives "01".
            int maxLength = Math.Min(32, length);
            char[] resultName = new char[maxLength];
            int k = 0;
            for (int i = maxLength - 1; i >= 0; i--)
            {
                int output = (int)((input >> i) & 1U);
                resultName[k++] = output == 1 ? '1' : '0';
            }

            return new string(resultName);
        }


        /// <summary>
        /// 根据指定的有效字符长度将input转换为1, 0字符列
        /// </summary>
        /// <param name="input"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string UInt64ToOneZeroText(ulong input, int length)
        {
            // The 64-bit form of UInt32ToOneZeroText, capped at 64 characters: (10, 6) gives
            // "001010".
            int maxLength = Math.Min(64, length);
            char[] resultName = new char[maxLength];
            int k = 0;
            for (int i = maxLength - 1; i >= 0; i--)
            {
                int output = (int)((input >> i) & 1UL);
                resultName[k++] = output == 1 ? '1' : '0';
            }

            return new string(resultName);
        }


        /// <summary>
        /// The 64-bit form of BitsToUInt32LastLsb, with the first element most significant:
        /// {1,0,0,0} gives 8. Only the last 64 elements affect the result.
        /// </summary>
        public static long BitsToInt64LastLsb(byte[] input)
        {
            long result = 0;
            for (int i = 0; i < input.Length; i++)
            {
                result = (result << 1) | input[i];
            }

            return result;
        }


        /// <summary>
        /// The 64-bit form of UInt32ToBitsLastLsb. A right shift of a negative long copies the sign
        /// bit, so for input −1 every element becomes 1 whatever the output length.
        /// </summary>
        public static void Int64ToBitsLastLsb(long input, byte[] output)
        {
            int k = 0;
            for (int i = output.Length - 1; i >= 0; i--)
            {
                output[k++] = (byte)((input >> i) & 1L);
            }
        }


        /// <summary>
        /// The 64-bit form of UInt32ToBitsLastMsb, with bit 0 going into output[0]: 8 with four
        /// elements gives 0,0,0,1.
        /// </summary>
        public static void Int64ToBitsLastMsb(long input, byte[] output)
        {
            int k = 0;
            for (int i = 0; i < output.Length; i++)
            {
                output[k++] = (byte)((input >> i) & 1L);
            }
        }


        /// <summary>
        /// 对像素的模式进行转换
        /// 将存储格式LSB转换为Msb，定义了byte[]为每4个bits为一个像素
        /// 如：
        /// lsb:		0011 1101 → msb：1001 0011  204
        /// </summary>
        /// <param name="input"></param>
        /// <param name="isBits"></param>
        /// <returns></returns>
        public static void LsbToMsb(byte[] input, bool isBits)
        {
            byte tmp;
            // isBits chooses between two layouts, and both are changed in place. One is an array
            // of 0/1 elements reversed in groups of 8; the other is packed bytes whose bits are
            // reversed inside each byte.
            if (isBits) // 比特为最小单元
            {
                // The element array must be a whole number of 8-element groups. If it is not,
                // ArgumentOutOfRangeException is thrown before anything changes.
                if (input.Length % 8 != 0) // output的长度必须为byte的整数倍
                {
                    throw new ArgumentOutOfRangeException("input", "input length not match");
                }

                // 将7-8对调，6-7对调，5-6对调，4-5对调
                tmp = 0;//临时变量，用来存储input[i]的第7/8/9/10位
                // Swapping element j with element 7 − j for j = 0..3 reverses each group:
                // {1,1,0,0,0,0,0,0} becomes {0,0,0,0,0,0,1,1}.
                for (int i = 0; i < input.Length; i += 8)
                {
                    // i为每8bist的起始索引
                    for (int j = 0; j < 4; j++)
                    {
                        tmp = input[i + j];
                        input[i + j] = input[i + 7 - j];
                        input[i + 7 - j] = tmp;
                    }
                }
                return;
            }
            else      //字节为最小单元
            {
                // The packed branch swaps bit j with bit 7 − j for j = 0..3, which reverses every
                // byte. 0x01 becomes 0x80, and 0x3D (0011 1101) becomes 0xBC (1011 1100).
                int tmpL = 0;   //用来存储input[i]的第1位
                int tmpM = 0;   //用来存储input[i]的高职位
                for (int i = 0; i < input.Length; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        // Shift binds tighter than &, so this reads input[i] & (0x80 >> j), the
                        // bit at position 7 − j; the next line reads bit j. Both are captured
                        // before either is written, so the swap does not depend on the order of
                        // the two writes.
                        tmpL = input[i] & 0x80 >> j;    //获取input[i]的第j位
                                                        /*低位转高位*/
                        tmpM = input[i] & 0x01 << j;    //获取input[i]的高位
                        // A zero high bit clears bit j with the mask 0xFF − (1 << j). Otherwise
                        // the bit is moved down by 7 − 2j places (7, 5, 3, 1 for j = 0..3) so it
                        // lands on bit j.
                        if (tmpL == 0)    //把input[i]的高j位置0
                        {
                            tmpL = 0xff - (1 << j);
                            input[i] &= (byte)tmpL;
                        }
                        else
                        {
                            tmpL = tmpL >> (7 - 2 * j);
                            input[i] |= (byte)tmpL;
                        }

                        /*高位转低位*/
                        if (tmpM == 0)
                        {
                            // The low bit is handled the same way in the other direction: it is
                            // cleared at 7 − j, or shifted up by 7 − 2j onto 7 − j.
                            tmpM = 0xff - (1 << (7 - j));
                            input[i] &= (byte)tmpM;
                        }
                        else
                        {
                            tmpM = tmpM << (7 - 2 * j);
                            input[i] |= (byte)tmpM;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 二进制字符串转十六进制字符串
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string OneZeroTextToHexText(string text)
        {
            if (text == null) throw new ArgumentNullException("text");

            if (text.Length == 0)
            {
                return text;
            }

            // Spaces are stripped before grouping, so "1010 0101" and "10100101" both give "A5".
            // The empty check above runs before this step, so a string of only spaces also ends up
            // as "".
            text = text.Replace(" ", "");   //去除空格
            StringBuilder sb = new StringBuilder();
            string bitTmp = null;
            for (int i = 0; i < text.Length; i += 8)
            {
                // Bits are taken 8 at a time with the first bit most significant. A short final
                // group is padded on the right with zeros, so "10101" becomes "10101000" and
                // yields "A8".
                if ((i + 8) <= text.Length)
                {
                    bitTmp = text.Substring(i, 8);
                }
                else
                {
                    bitTmp = text.Substring(i, text.Length - i);
                    bitTmp += new string('0', 8 - (text.Length - i));
                }
                // OneZeroTextToInt32 does the parsing, so any remaining non-digit character throws
                // FormatException. X2 formatting gives two uppercase hex digits per group.
                int codeOrgin = OneZeroTextToInt32(bitTmp);
                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:X2}", codeOrgin));
            }

            return sb.ToString();
        }


        /// <summary>
        /// 十六进制字符串装二进制字符串
        /// </summary>
        /// <param name="hexText"></param>
        /// <returns></returns>
        public static string HexTextToOneZeroText(string hexText)
        {
            if (hexText == null) throw new ArgumentNullException("hexText");

            if (hexText.Length == 0)
            {
                return hexText;
            }

            // Spaces are removed. Each remaining character must be a hex digit in either case, or
            // Convert.ToInt32 throws FormatException.
            hexText = hexText.Replace(" ", ""); //去除空格
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hexText.Length; i++)
            {
                // UInt32ToOneZeroText(value, 4) turns each digit into exactly 4 characters, so
                // "A3" gives "10100011". This is the inverse of OneZeroTextToHexText for whole
                // bytes.
                int oneLetter = Convert.ToInt32(hexText.Substring(i, 1), 16);
                string oneLetterStr = UInt32ToOneZeroText((uint)oneLetter, 4);
                sb.Append(oneLetterStr);
            }

            return sb.ToString();
        }


        /// <summary>
        /// 字节数组转换为16进制数组型字符串
        /// </summary>
        public static string BytesToHexText(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length == 0)
            {
                return string.Empty;
            }

            // 每个字符由两个十六进制值组成，因此需要给char[]分配两倍的空间；
            char[] result = new char[data.Length << 1];
            int k = 0;
            // i steps through the character buffer two at a time while k walks the bytes. The high
            // nibble (byteData / 16) comes first, so {0x1F, 0xA0} gives "1FA0"; empty input has
            // already returned "".
            for (int i = 0; i < result.Length; i += 2)
            {
                byte byteData = data[k++];
                result[i] = GetHexValue(byteData / 16);
                result[i + 1] = GetHexValue(byteData % 16);
            }

            return new string(result, 0, result.Length);
        }


        /// <summary>
        /// Maps 0–15 to a hex digit by ASCII offset: 0–9 add 48 ('0'), and 10–15 map to 'A'–'F'
        /// through (i − 10) + 65, so the output is always uppercase.
        /// </summary>
        private static char GetHexValue(int i)
        {
            if (i < 10)
            {
                return (char)(i + 48);
            }
            else
            {
                return (char)((i - 10) + 65);
            }
        }


        /// <summary>
        /// 16进制字符串 - "1234ab12" 每2个元素代表一个字节, 返回的字符值按照字节结果存储，奇数个元素时最后自动补0
        /// reverse to BytesToHexText
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexTextToBytes(string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }

            if (hex.Length == 0)
            {
                return new byte[0];
            }

            // 实际字符个数的一半（奇数时向上取整）
            byte[] byteArray = new byte[(hex.Length + 1) >> 1];

            // 一个字节的高4位和低4位
            // true-表示为byteArray的高4位；false-表示为byteArray的低4位。
            int index = 0;
            // byteArray was sized (hex.Length + 1) >> 1 as an upper bound, and it is trimmed
            // later. bit is true while a high nibble is awaited and false while one is pending;
            // value holds that pending nibble between characters.
            bool bit = true;
            int value = 0;

            // Characters outside 0–9, A–F and a–f are skipped without toggling bit, so separators
            // are ignored: "12 ab" and "12-AB" both give {0x12, 0xAB}.
            for (int i = 0; i < hex.Length; i++)
            {
                char ch = hex[i];
                if (ch >= '0' && ch <= '9')
                {
                    if (bit)
                    {
                        value = (ch - '0') << 4;
                    }
                    else
                    {
                        value |= (ch - '0');  //把高4位和低4位合并成一个字节
                        byteArray[index++] = (byte)value;
                    }

                    bit = !bit;
                }
                else if (ch >= 'A' && ch <= 'F')
                {
                    if (bit)
                    {
                        value = (ch - 'A' + 10) << 4;
                    }
                    else
                    {
                        value |= (ch - 'A' + 10);
                        byteArray[index++] = (byte)value;
                    }

                    bit = !bit;
                }
                else if (ch >= 'a' && ch <= 'f')
                {
                    if (bit)
                    {
                        value = (ch - 'a' + 10) << 4;
                    }
                    else
                    {
                        value |= (ch - 'a' + 10);
                        byteArray[index++] = (byte)value;
                    }

                    bit = !bit;
                }
            }

            // A dangling high nibble becomes its own byte with a zero low nibble: "123" gives
            // {0x12, 0x30}.
            if (!bit)
            {
                byteArray[index++] = (byte)value;
            }

            // The result is cut to the bytes actually written. "1G2" (G skipped) therefore gives
            // {0x12}, even though two slots were allocated.
            byte[] result = new byte[index];
            System.Buffer.BlockCopy(byteArray, 0, result, 0, result.Length);

            return result;
        }


        /// <summary>
        /// 字符串 - "1.234e-1=123 abc" 支持E、e，支持value,value / value value分隔，每个value按照100.124456给出，不能出现科学计数法等特殊形式
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static double[] ParseDoubleArray(string input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // FormatString drops every character outside digits, signs, '.', ',', space, tab and
            // E/e. Removed characters leave no gap, so "1=2" becomes "12" and is read as one
            // number. A letter e left over from a word stays inside its token.
            string text = FormatString(input, "+-1234567890,. Ee\t");

            // Only spaces and commas split tokens, so a comma always acts as a separator and never
            // as a thousands mark. Tabs are kept, and NumberStyles.Float tolerates them at the
            // edges of a token.
            string[] values = text.Split(new char[] { ' ', ',' });
            ArrayList list = new ArrayList(values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                double d;
                // Empty tokens from repeated separators, and tokens that fail to parse, are
                // skipped without error. Example: "1.5, 2e3 x 4" filters to "1.5, 2e3  4" and
                // returns {1.5, 2000, 4}.
                if (values[i].Length != 0 && double.TryParse(values[i], NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out d))
                {
                    list.Add(d);
                }
            }

            // ArrayList.ToArray(typeof(double)) unboxes the collected values into a double[]. With
            // no valid tokens the result is an empty array, not null.
            double[] result = list.ToArray(typeof(double)) as double[];
            return result;
        }


        /// <summary>
        /// 将double数组转换成字符串
        /// </summary>
        /// <param name="array"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static string DoubleArrayToString(double[] array, int precision)
        {
            if (array == null) throw new ArgumentNullException("array");

            // The requested precision is clamped to 5–15 significant digits, so precision 3 still
            // formats with "G5": {1.234567, 2} gives "1.2346 2".
            int p = Math.Max(5, Math.Min(15, precision));
            string output = "G" + p.ToString(NumberFormatInfo.InvariantInfo);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                // Invariant culture keeps '.' as the decimal separator and values are separated by
                // single spaces, so ParseDoubleArray can read the text back.
                sb.Append(array[i].ToString(output, NumberFormatInfo.InvariantInfo));
                if (i < (array.Length - 1)) sb.Append(' ');
            }

            return sb.ToString();
        }


        /// <summary>
        /// 过滤特定字符，筛选一定格式的字符串
        /// </summary>
        /// <param name="input"></param>
        /// <param name="validChars">有效字符 默认必须找到匹配的字符，才会被保留</param>
        /// <returns>新构建的字符串</returns>
        public static string FormatString(string input, string validChars)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (validChars == null) throw new ArgumentNullException("validChars");

            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // IndexOf returns −1 for characters missing from validChars, and any index of 0 or
                // more keeps the character in its original order. Example: ("a1b2", "12") gives
                // "12".
                if (validChars.IndexOf(input[i]) >= 0)  //判断一个字符串在字符数组中的索引值，当索引值大于0的时候才能被ADD格式化
                {
                    sb.Append(input[i]);
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// 将字符串转换为Mac地址格式的字符串
        /// Original Page : 给参数文本框中输入字符串的时候抑制非控制字符（字母 + 数字）的输入
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string FormatHex(string input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // 字符串转换为大写
            string adjustedString = input.ToUpper(CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();

            // 判断传入字符串长度，并且对非hex格式的元素进行过滤
            char temp;
            for (int i = 0; i < adjustedString.Length; i++)
            {
                temp = adjustedString[i];
                // Upper-casing first lets one range test accept a–f. Every other character,
                // including ':' and '-', is dropped: "0a:1b-zz" gives "0A1B".
                if ((temp >= '0' && temp <= '9') || (temp >= 'A' && temp <= 'F'))
                {
                    sb.Append(temp);
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// 将字符串转换为Mac地址格式的字符串且按照指定的长度进行处理
        /// Original Page : 给参数文本框中输入字符串的时候去除非控制字符（字母 + 数字）的输入
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string FormatHexWithLength(string input, int length)
        {
            // length must be 0 or more. input must not be null, since ToUpper is called on it
            // directly.
            if (length < 0) throw new ArgumentOutOfRangeException("length");

            // 字符串转换为大写
            string adjustedString = input.ToUpper(CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();

            // 判断传入字符串长度，并且对非hex格式的元素进行过滤
            char temp;
            for (int i = 0; i < adjustedString.Length; i++)
            {
                temp = adjustedString[i];
                if ((temp >= '0' && temp <= '9') || (temp >= 'A' && temp <= 'F'))
                {
                    sb.Append(temp);
                }
            }

            string result = sb.ToString();
            // After filtering, the text is cut to its leftmost length digits or padded on the left
            // with '0': ("ab", 4) gives "00AB" and ("12345", 3) gives "123". Left padding keeps a
            // short hex value numerically unchanged.
            if (result.Length > length)
            {
                result = result.Substring(0, length);
            }

            if (result.Length < length)
            {
                result = new string('0', length - result.Length) + result;
            }

            return result;
        }


        /// <summary>
        /// 将字符串转换为Mac地址格式的字符串
        /// Original Page : 给参数文本框中输入字符串的时候去除非控制字符（字母 + 数字）的输入
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string FormatBits(string input)
        {
            // Null is treated as empty, so the result for null is "" and no exception is thrown.
            if (input == null)
            {
                input = string.Empty;
            }

            StringBuilder sb = new StringBuilder(input.Length);

            // 判断传入字符串长度，并且对非bit格式的元素进行过滤
            for (int i = 0; i < input.Length; i++)
            {
                // Only '0' and '1' survive: "10 2 01" gives "1001".
                if (input[i] == '0' || input[i] == '1')
                {
                    sb.Append(input[i]);
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// 将字符串转换为Mac地址格式的字符串且按照指定的长度进行处理
        /// Original Page : 给参数文本框中输入字符串的时候去除非控制字符（字母 + 数字）的输入
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string FormatBitsWithLength(string input, int length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException("length");

            if (input == null)
            {
                input = string.Empty;
            }

            StringBuilder sb = new StringBuilder(input.Length);
            // Only the first length characters of input are examined, and filtering happens after
            // that cut. Rejected characters inside the window therefore shorten the result:
            // ("1x01", 4) keeps "101".
            int number = Math.Min(input.Length, length);
            for (int i = 0; i < number; i++)
            {
                if (input[i] == '0' || input[i] == '1')
                {
                    sb.Append(input[i]);
                }
            }

            // The result is padded on the right with '0' up to length, whereas FormatHexWithLength
            // pads on the left. ("1x01", 4) returns "1010" and ("a1", 2) returns "10".
            while (sb.Length < length)
            {
                sb.Append('0');
            }

            return sb.ToString();
        }


        /// <summary>
        /// convert "0"/"1" text to bit array, other chars throw exceptions
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] OneZeroTextToBits(string input)
        {
            if (input == null) throw new ArgumentNullException("input");

            byte[] output = new byte[input.Length];

            // Parsing is strict: any character other than '0' or '1', spaces included, throws
            // ArgumentOutOfRangeException. FormatBits can strip such characters first. The output
            // has one element per character.
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '1')
                {
                    output[i] = 1;
                }
                else if (input[i] == '0')
                {
                    output[i] = 0;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("input");
                }
            }

            return output;
        }


        /// <summary>
        /// The inverse of OneZeroTextToBits, but lenient: elements other than 0 or 1 are skipped,
        /// so {1,2,0} gives "10" and the text can be shorter than the array.
        /// </summary>
        public static string BitsToOneZeroText(byte[] inputBits)
        {
            StringBuilder sb = new StringBuilder(inputBits.Length);

            // 判断传入字符串长度，并且对非hex格式的元素进行过滤 
            for (int i = 0; i < inputBits.Length; i++)
            {
                if (inputBits[i] == 0)
                {
                    sb.Append('0');
                }
                else if (inputBits[i] == 1)
                {
                    sb.Append('1');
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// 拼结byte数组 - concat byte array
        /// </summary>
        /// <param name="inputs"></param>
        public static byte[] Concat(params byte[][] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // Works in two passes. The first checks every part for null and sums the lengths; the
            // second copies each part after the previous one. {1,2} and {3} give {1,2,3}, and with
            // no arguments the result is empty.
            int length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == null) throw new ArgumentNullException("input");
                length += input[i].Length;
            }

            byte[] output = new byte[length];
            length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                Array.Copy(input[i], 0, output, length, input[i].Length);
                length += input[i].Length;
            }

            return output;
        }


        /// <summary>
        /// 拼结复数数组 - concat complex array
        /// </summary>
        /// <param name="inputs"></param>
        public static Complex[] Concat(params Complex[][] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // The same two-pass layout as the byte overload, applied to complex parts.
            int length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == null) throw new ArgumentNullException("input");
                length += input[i].Length;
            }

            Complex[] output = new Complex[length];
            length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                Array.Copy(input[i], 0, output, length, input[i].Length);
                length += input[i].Length;
            }

            return output;
        }


        /// <summary>
        /// 拼结数组 - concat arrays
        /// </summary>
        /// <param name="inputs"></param>
        public static Array Concat(params Array[] input)
        {
            if (input == null) throw new ArgumentNullException("input");

            // Same two passes as the typed overloads: null-check and total the lengths, then copy
            // the parts end to end.
            int length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == null) throw new ArgumentNullException("input");
                length += input[i].Length;
            }

            // The result's array type comes from input[0], so at least one array is needed.
            // CreateInstance calls that array type's constructor with the total length. Array.Copy
            // then needs each later part to be compatible with that element type.
            Array output = Function.CreateInstance(input[0].GetType(), new object[] { length }) as Array;
            length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                Array.Copy(input[i], 0, output, length, input[i].Length);
                length += input[i].Length;
            }

            return output;
        }


        public static string ComplexToText(Complex input)
        {
            // Parts smaller than 1e-9 in magnitude count as zero, so tiny rounding residue does
            // not show up in the text.
            double eps = 1E-9;
            if (Math.Abs(input.Imaginary) < eps)
            {
                // A real-only value prints just its real part. A real part below eps is forced to
                // 0.0, so −1e−12 prints as "0" instead of in exponent form.
                if (Math.Abs(input.Real) < eps)
                {
                    input.Real = 0.0;
                }

                return input.Real.ToString(CultureInfo.InvariantCulture);
            }

            // Imaginary-only values print as "2i" or "-2i".
            if (Math.Abs(input.Real) < eps)
            {
                return string.Format("{0}i", input.Imaginary.ToString(CultureInfo.InvariantCulture));
            }

            // A positive imaginary part needs an explicit '+' ("1+2i"). A negative one carries its
            // own '-' ("1-2i"), which is why the last format puts no sign between the parts.
            if (input.Imaginary > 0)
            {
                return string.Format("{0}+{1}i", input.Real.ToString(CultureInfo.InvariantCulture), input.Imaginary.ToString(CultureInfo.InvariantCulture));
            }

            return string.Format("{0}{1}i", input.Real.ToString(CultureInfo.InvariantCulture), input.Imaginary.ToString(CultureInfo.InvariantCulture));
        }


        #region "RandomSequence"


        /// <summary>
        /// PN（PseudoNoisy Sequence 伪噪声序列）
        /// http://baike.baidu.com/view/802782.htm
        /// </summary>
        /// <param name="n">n阶PN 3<=n<=31</param>
        /// <param name="dataLength">周期 当dataLength &lt;= 0PN序列的周期为(2^n-1)</param>
        /// <param name="userInvert">need to invert</param>
        /// <param name="userSeed">[ {1} ], no seed, [ {0, 0, 1} ] seed</param>
        /// <param name="shift">正数代表左移（延时），负数代表右移</param>
        /// <returns>the PN bits sequence</returns>
        public static byte[] PNGenerate(int n, int dataLength, bool userInvert, byte[] userSeed, int shift)
        {
            // The order n must be 3 to 31, and the register is n bits long.
            if (n < 3 || n > 31) throw new ArgumentOutOfRangeException("n");

            int upper = 1 << n;
            // Any dataLength shorter than n falls back to one full period of 2^n − 1 bits, so n =
            // 3 gives 7.
            if (dataLength < n)
            {
                dataLength = upper - 1;
            }

            byte[] seed = new byte[n];
            int i;
            int j;
            // A one-element userSeed works as a flag: {1} fills the register with ones, and any
            // other value gives n − 1 zeros followed by a single 1. Longer seeds have their first
            // n elements copied, so they must hold at least n elements.
            if (userSeed.Length == 1)
            {
                if (userSeed[0] == 1)
                {
                    for (i = 0; i <= n - 1; i++) seed[i] = 1;
                }
                else
                {
                    for (j = 0; j <= n - 2; j++)
                    {
                        seed[j] = 0;
                    }
                    seed[n - 1] = 1;
                }
            }
            else
            {
                Array.Copy(userSeed, seed, n);
            }

            // the same as MATLAB
            int caseIndex = 0;
            int[] maskSlice;
            bool invert = false;
            // Each case lists the feedback taps for order n and whether the finished sequence is
            // inverted. The loop below turns each tap t into bitOff = n − t.
            switch (n)
            {
                case 3: maskSlice = new int[] { 3, 1 }; invert = false; break;
                case 4: maskSlice = new int[] { 4, 1 }; invert = false; break;
                case 5: maskSlice = new int[] { 5, 2 }; invert = false; break;
                case 6: maskSlice = new int[] { 6, 1 }; invert = false; break;
                case 7: maskSlice = new int[] { 7, 1 }; invert = false; break;
                case 8: maskSlice = new int[] { 8, 4, 3, 2 }; invert = false; break;
                case 9: maskSlice = new int[] { 9, 5 }; invert = false; break;
                case 10: maskSlice = new int[] { 10, 3 }; invert = false; break;
                case 11: maskSlice = new int[] { 11, 9 }; invert = false; break;
                case 12: maskSlice = new int[] { 12, 6, 4, 1 }; invert = false; break;
                case 13: maskSlice = new int[] { 13, 4, 3, 1 }; invert = false; break;
                case 14: maskSlice = new int[] { 14, 12, 2, 1 }; invert = false; break;
                case 15: maskSlice = new int[] { 15, 14 }; invert = true; break;
                case 16: maskSlice = new int[] { 16, 12, 3, 1 }; invert = false; break;
                case 17: maskSlice = new int[] { 17, 3 }; invert = false; break;
                case 18: maskSlice = new int[] { 18, 7 }; invert = false; break;
                case 19: maskSlice = new int[] { 19, 5, 2, 1 }; invert = false; break;
                case 20:
                    if (caseIndex == 1)
                    {
                        maskSlice = new int[] { 20, 17 };
                        invert = false;
                    }
                    else
                    {
                        maskSlice = new int[] { 20, 3 };
                        invert = false;
                    }

                    break;
                case 21: maskSlice = new int[] { 21, 2 }; invert = false; break;
                case 22: maskSlice = new int[] { 22, 1 }; invert = false; break;
                case 23: maskSlice = new int[] { 23, 18 }; invert = true; break;
                case 24: maskSlice = new int[] { 24, 7, 2 }; invert = false; break;
                case 25: maskSlice = new int[] { 25, 3 }; invert = false; break;
                case 26: maskSlice = new int[] { 26, 6, 2, 1 }; invert = false; break;
                case 27: maskSlice = new int[] { 27, 5, 2, 1 }; invert = false; break;
                case 28: maskSlice = new int[] { 28, 3 }; invert = false; break;
                case 29: maskSlice = new int[] { 29, 27 }; invert = true; break;
                case 30: maskSlice = new int[] { 30, 23, 2, 1 }; invert = false; break;
                case 31: maskSlice = new int[] { 31, 28 }; invert = true; break;
                default: n = 9; maskSlice = new int[] { 9, 5 }; invert = false; break;
            }

            int[] bitOff = new int[maskSlice.Length];
            for (i = 0; i < maskSlice.Length; i++)
            {
                // bitOff[k] = n − tap[k] is the distance from the oldest register bit. New bit i
                // is the XOR of outputBits[i − n + bitOff[k]] over all taps. For n = 3 with taps
                // {3, 1}, bitOff is {0, 2}, so bit[i] = bit[i−3] XOR bit[i−1].
                bitOff[i] = n - maskSlice[i];
            }

            byte[] outputBits = new byte[dataLength];
            // The seed fills the first n output positions and is emitted as part of the sequence.
            Array.Copy(seed, outputBits, n);

            // A positive shift advances the register. shift extra bits are generated after the
            // seed, then the n bits starting at index shift become the new seed, so the output
            // starts shift steps later. n + shift must fit within dataLength, and a shift of zero
            // or less leaves the seed unchanged.
            if (shift > 0)
            {
                for (i = n; i < n + shift; i++)
                {
                    byte bit = 0;
                    foreach (int item in bitOff)
                    {
                        bit = (byte)(bit ^ outputBits[item + i - n]);
                    }

                    outputBits[i] = bit;
                }

                // Example with n = 3, an all-ones seed and shift = 2: bits 3 and 4 become 0 and 1,
                // and the seed becomes 1,0,1. The output is 1,0,1,0,0,1,1, which is the unshifted
                // 1,1,1,0,1,0,0 rotated left by two.
                for (i = 0; i < n; i++)
                {
                    outputBits[i] = outputBits[i + shift];
                }
            }

            // The main loop regenerates everything after the seed, overwriting the bits written
            // while shifting. With n = 3 and the all-ones seed: bit3 = b0^b2 = 0, bit4 = b1^b3 =
            // 1, bit5 = b2^b4 = 0 and bit6 = b3^b5 = 0, giving 1,1,1,0,1,0,0.
            for (i = n; i < dataLength; i++)
            {
                byte bit = 0;
                foreach (int item in bitOff)
                {
                    bit ^= outputBits[item + i - n];
                }

                outputBits[i] = bit;
            }

            // The caller's userInvert is XORed with the table's flag, so requesting inversion for
            // an order whose flag is already set cancels it out. When the XOR is true, every bit
            // is flipped.
            if (userInvert ^ invert)
            {
                for (i = 0; i < outputBits.Length; i++)
                {
                    outputBits[i] = (byte)(outputBits[i] ^ 1);
                }
            }

            return outputBits;
        }


        /// <summary>
        /// Random seguence generator
        /// </summary>
        /// <param name="length">the sequence output length</param>
        /// <param name="numberOfStates">the number of states, should not greater than 256</param>
        /// <param name="seed">optional</param>
        /// <returns></returns>
        public static byte[] RandByte(int length, int numberOfStates, int seed = 0)
        {
            // Values come from Random.Next(numberOfStates), from 0 to numberOfStates − 1, and must
            // fit in a byte. A negative count makes Random.Next throw ArgumentOutOfRangeException,
            // and 0 gives all zeros.
            if (numberOfStates > 256) throw new ArgumentOutOfRangeException("numberOfStates");

            System.Random rnd;
            // A seed of 0 selects an unseeded Random, so results differ between runs. Any other
            // seed gives a repeatable sequence.
            if (seed == 0)
            {
                rnd = new System.Random();
            }
            else
            {
                rnd = new System.Random(seed);
            }

            byte[] output = new byte[length];
            for (int i = 0; i < length; i++)
            {
                output[i] = (byte)rnd.Next(numberOfStates);
            }

            return output;
        }


        /// <summary>
        /// Random seguence generator
        /// </summary>
        /// <param name="length">the sequence output length</param>
        /// <param name="numberOfStates">the number of states, should not greater than int.MaxValue</param>
        /// <param name="seed">optional</param>
        /// <returns></returns>
        public static int[] RandInt32(int length, int numberOfStates, int seed = 0)
        {
            // Follows the same seeding rule as RandByte, where 0 means unseeded and any other
            // value is repeatable. Values run from 0 to numberOfStates − 1.
            System.Random rnd;
            if (seed == 0)
            {
                rnd = new System.Random();
            }
            else
            {
                rnd = new System.Random(seed);
            }

            int[] output = new int[length];
            for (int i = 0; i < length; i++)
            {
                output[i] = rnd.Next(numberOfStates);
            }

            return output;
        }


        /// <summary>
        /// Random seguence generator
        /// </summary>
        /// <param name="length">the sequence output length</param>
        /// <param name="seed">optional</param>
        /// <returns></returns>
        public static ulong[] RandUInt64(int length, int seed)
        {
            // The cap of 128 × 1024 × 1024 values keeps length × 8 bytes at no more than 1 GiB,
            // within int range for the byte request.
            if (length > (1024 * 1024 * 128)) throw new ArgumentOutOfRangeException("length");

            // Eight random bytes per value are drawn with all 256 states. BlockCopy then packs
            // them into ulongs in the machine's byte order, and a seed of 0 again means unseeded.
            byte[] bytes = RandByte(length * 8, 256, seed);
            ulong[] output = new ulong[length];
            Buffer.BlockCopy(bytes, 0, output, 0, bytes.Length);

            return output;
        }


        /// <summary>
        /// Random seguence generator
        /// </summary>
        /// <param name="length">the sequence output length</param>
        /// <param name="factor">the scaling of each value</param>
        /// <param name="seed">optional</param>
        /// <returns></returns>
        public static double[] RandDouble(int length, double factor, int seed = 0)
        {
            System.Random rnd;
            if (seed == 0)
            {
                rnd = new System.Random();
            }
            else
            {
                rnd = new System.Random(seed);
            }

            double[] output = new double[length];
            for (int i = 0; i < length; i++)
            {
                // NextDouble lies in [0, 1), so each value falls in [0, factor) for a positive
                // factor; a negative factor mirrors the range.
                output[i] = factor * rnd.NextDouble();
            }

            return output;
        }


        /// <summary>
        /// Random seguence generator
        /// </summary>
        /// <param name="length">the sequence output length</param>
        /// <param name="amplitude">the scaling of each value</param>
        /// <param name="seed">optional</param>
        /// <returns></returns>
        public static Complex[] RandComplex(int length, double amplitude, int seed = 0)
        {
            System.Random rnd;
            if (seed == 0)
            {
                rnd = new System.Random();
            }
            else
            {
                rnd = new System.Random(seed);
            }

            Complex[] output = new Complex[length];
            for (int i = 0; i < length; i++)
            {
                // Subtracting 0.5 centres each draw on zero, so both real and imaginary parts lie
                // in [−amplitude/2, amplitude/2).
                output[i].Real = amplitude * (rnd.NextDouble() - 0.5);
                output[i].Imaginary = amplitude * (rnd.NextDouble() - 0.5);
            }

            return output;
        }


        /// <summary>
        /// 长度为length，具有一定分布的噪声数据，使用Random.Next，在length>1024时已经开始表现为一定规律性
        /// </summary>
        /// <param name="length"></param>
        /// <param name="seed"></param>
        /// <returns></returns>
        public static Complex[] RandNoise(int length, int seed)
        {
            // The seed is always used here, so equal seeds give equal noise.
            if (length < 0) throw new ArgumentOutOfRangeException("length");

            System.Random rnd = new System.Random(seed);
            Complex[] output = new Complex[length];
            for (int i = 0; i < length; i++)
            {
                // A radius of sqrt(−ln U) with a uniform phase is the polar Box–Muller form. r² is
                // exponential with mean 1, so each part is Gaussian with variance 1/2 and the
                // average power |z|² is 1.
                double r = Math.Sqrt(-Math.Log(rnd.NextDouble()));
                double Φ = rnd.NextDouble() * System.Math.PI * 2;

                output[i].Real = r * Math.Cos(Φ);
                output[i].Imaginary = r * Math.Sin(Φ);
            }

            return output;
        }


        #endregion


        /// <summary>
        /// set bit for each byte in data, with specified array and position
        /// </summary>
        public static void SetBitsInArray(byte[] byteData, int position, byte[] bits)
        {
            if (byteData == null) throw new ArgumentNullException("byteData");
            if (bits == null) throw new ArgumentNullException("bits");
            // byteData and bits must have the same length, and bit i goes into byteData[i].
            if (byteData.Length != bits.Length) throw new ArgumentOutOfRangeException("bits");

            for (int i = 0; i < byteData.Length; i++)
            {
                // Only the low bit of bits[i] is used, and it is ORed in, so a bit can be set but
                // never cleared. 0x00 with position 3 and bit 1 becomes 0x08, and a bit already
                // set stays set.
                byteData[i] |= (byte)((bits[i] & 1) << position);
            }
        }


        /// <summary>
        /// 比较两段byte数组，见有几个数字对不上
        /// similar to InterProduct
        /// </summary>
        /// <param name="left"></param>
        /// <param name="indexOfLeft"></param>
        /// <param name="right"></param>
        /// <param name="indexOfRight"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static int[] Compare(Array left, int indexOfLeft, Array right, int indexOfRight, int length)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");
            if ((left.Length - indexOfLeft + 1) < length) throw new ArgumentOutOfRangeException("length");
            if ((right.Length - indexOfRight + 1) < length) throw new ArgumentOutOfRangeException("length");
            if (length < 0) throw new ArgumentOutOfRangeException("length");

            // errors is sized for the worst case, where every element differs, and is trimmed to
            // numberOfErrors afterwards.
            int[] errors = new int[length];
            int numberOfErrors = 0;

            int i;
            for (i = 0; i < length; i++)
            {
                // Elements are compared as boxed objects through Equals, so values of different
                // types never match even when numerically equal: an int 1 and a long 1 differ. The
                // recorded position i is relative to the start offsets, not an index into either
                // array.
                if (!left.GetValue(indexOfLeft++).Equals(right.GetValue(indexOfRight++)))
                {
                    errors[numberOfErrors++] = i;//记录错误点在字节组中的位置
                }
            }

            int[] result = new int[numberOfErrors];
            Array.Copy(errors, 0, result, 0, numberOfErrors);

            // A summary line goes to the console on every call. Example: {1,2,3} against {1,5,3}
            // returns {1} and prints that 1 error was found.
            Console.WriteLine("errs {0} in {1}  and {2}  (length = {3})", result.Length, left.Length, right.Length, length);
            return result;
        }


        /// <summary>
        /// 比较两段byte数组，见有几个数字对不上
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static int[] Compare(Array left, Array right)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");

            // Compares from each array's lower bound over the shorter length, so trailing elements
            // of the longer array are not counted as differences.
            return Compare(
                left,
                left.GetLowerBound(0),
                right,
                right.GetLowerBound(0),
                Math.Min(left.Length, right.Length));
        }


        /// <summary>
        /// 在data数组中找table数组，来确定两个数组相同的部分  
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <param name="numberOfDifferences"></param>
        /// <returns></returns>
        public static int[] BinaryFind(byte[] data, byte[] key, int numberOfDifferences)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (key == null) throw new ArgumentNullException("key");

            // Searches the whole of data, starting at index 0.
            return FindPatternBits(data, 0, key, numberOfDifferences);
        }


        /// <summary>
        /// data中找pattern从index开始(位的二进制模式)
        /// </summary>
        /// <param name="data">the raw data</param>
        /// <param name="index">Start position for searching data</param>
        /// <param name="patternBits">the data pattern</param>
        /// <param name="numberOfDifferences">find pattern with some Differences</param>
        /// <returns></returns>
        public static int[] FindPatternBits(byte[] data, int index, byte[] patternBits, int numberOfDifferences)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (patternBits == null) throw new ArgumentNullException("patternBits");
            // A pattern longer than the data is rejected up front. An empty pattern matches at
            // every start position from index to data.Length.
            if (patternBits.Length > data.Length)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "data length too short.");
                throw new ArgumentOutOfRangeException("data", msg);
            }

            ArrayList indices = new ArrayList();
            // Every start position from index to data.Length − patternBits.Length is tested, so
            // overlapping matches are all reported, in ascending order.
            for (int i = index; i <= (data.Length - patternBits.Length); i++)
            {
                int delta = 0;
                for (int j = 0; j < patternBits.Length; j++)
                {
                    // delta adds up the XOR of each element pair. For 0/1 arrays this is the
                    // Hamming distance; for general bytes it sums XOR values rather than counting
                    // bits. Example: data {0,1,1,0,1} and pattern {1,1} match only at 1 with 0
                    // differences, while allowing 1 difference accepts 0, 1, 2 and 3.
                    delta += (data[i + j] ^ patternBits[j]);
                }

                if (delta <= numberOfDifferences)
                {
                    indices.Add(i);
                }
            }
            int[] location = new int[indices.Count];
            indices.CopyTo(location);

            return location;
        }


        /// <summary>
        /// most quick
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public static void CircularShift(Array data, int offset)
        {
            if (data == null) throw new ArgumentNullException("data");

            // Offsets longer than the array are reduced modulo its length. An offset of exactly
            // ±Length is left unchanged and rotates the array onto itself.
            if (Math.Abs(offset) > data.Length)
            {
                offset %= data.Length;
            }

            // Nothing moves for a zero offset or an empty array.
            if ((offset == 0) || (data.Length == 0))
            {
                return;
            }

            // The scratch array takes its element type from the runtime type of data[0]. It holds
            // only the |offset| elements that wrap around.
            Array tmp = Array.CreateInstance(data.GetValue(0).GetType(), Math.Abs(offset));

            int previous;
            int length;
            int i;
            // A positive offset rotates toward higher indices. The last offset elements are saved,
            // the rest move up, and the saved ones go to the front, so {1,2,3,4,5} with 2 becomes
            // {4,5,1,2,3}.
            if (offset > 0)
            {
                previous = data.Length - offset;
                length = offset;
                Array.Copy(data, previous, tmp, 0, length);
                // Moving from the top down reads each element before its slot is overwritten,
                // because every destination lies above its source.
                for (i = previous - 1; i >= 0; i--)
                {
                    data.SetValue(data.GetValue(i), i + length);
                }
                Array.Copy(tmp, 0, data, 0, length);
            }
            else
            {
                // A negative offset rotates toward lower indices: {1,2,3,4,5} with −2 becomes
                // {3,4,5,1,2}. Here the loop runs upward for the same reason.
                length = -offset;
                previous = data.Length - length;
                Array.Copy(data, 0, tmp, 0, length);
                for (i = 0; i < previous; i++)
                {
                    data.SetValue(data.GetValue(i + length), i);
                }
                Array.Copy(tmp, 0, data, previous, length);
            }
        }


        /// <summary>
        /// 数据组移位 quickly
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public static void CircularShift(byte[] data, int offset)
        {
            if (data == null) throw new ArgumentNullException("data");

            if (Math.Abs(offset) > data.Length)
            {
                offset %= data.Length;
            }

            if ((offset == 0) || (data.Length == 0))
            {
                return;
            }

            // Uses the same algorithm as the Array overload, but with typed indexing instead of
            // GetValue/SetValue, so byte values are not boxed.
            byte[] temp = new byte[Math.Abs(offset)];
            int previous;
            int length;
            if (offset > 0)
            {
                previous = data.Length - offset;
                length = offset;
                Array.Copy(data, previous, temp, 0, length);
                for (int i = previous - 1; i >= 0; i--)
                {
                    data[i + length] = data[i];
                }
                Array.Copy(temp, 0, data, 0, length);
            }
            else
            {
                length = -offset;
                previous = data.Length - length;
                Array.Copy(data, 0, temp, 0, length);
                for (int i = 0; i < previous; i++)
                {
                    data[i] = data[i + length];
                }
                Array.Copy(temp, 0, data, previous, length);
            }
        }


        /// <summary>
        /// 快速开平方，property cost, 结果偏大一点
        /// </summary>
        public static float Sqrt1(float f)
        {
            if (f == 0) return 0; // bug fix for / divide zero
            // FloatIntUnion overlays an int on the float, so the integer steps below act on the
            // IEEE-754 bit pattern. Halving that pattern roughly halves the base-2 logarithm,
            // which gives an approximate square root without any division.
            FloatIntUnion u;
            u.tmp = 0;
            u.f = f;
            u.tmp -= 1 << 23; /* Remove IEEE bias from exponent (-2^23)      */
            u.tmp >>= 1; /* Divide exponent by two */
            u.tmp += 1 << 29; /* Add 127/2 to exponent (+127-127/2)         */
            // Reading f reinterprets the adjusted bits as a float. The result is an estimate, not
            // the exact root.
            return u.f;
        }


        /// <summary>
        /// for maximum performance, no numeric bounds check.
        /// http://www.codeproject.com/KB/recipes/221capturesquare.aspx
        /// </summary>
        public static float Sqrt2(float f)
        {
            if (f == 0) return 0; // bug fix for / divide zero
            FloatIntUnion u;
            u.tmp = 0;
            const float f1dot5 = 1.5f;
            float xHalf = 0.5f * f;
            u.f = f;
            // The integer step on the bit pattern gives a first estimate of 1/sqrt(f). The next
            // line refines it with one Newton step, y = y(1.5 − 0.5·f·y²).
            u.tmp = 0x5f375a86 - (u.tmp >> 1);
            u.f = u.f * (f1dot5 - xHalf * u.f * u.f);
            // Multiplying the inverse root by f gives sqrt(f), because f / sqrt(f) = sqrt(f).
            return u.f * f;
        }


        /// <summary>
        /// struct for fast sqrt
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            /// <summary>
            /// Both fields start at byte 0 under explicit layout. Writing f and reading tmp, or the
            /// reverse, reinterprets the same four bytes instead of converting the value.
            /// </summary>
            [FieldOffset(0)]
            public float f;
            [FieldOffset(0)]
            public int tmp;
        }


        public static int Gcd(int a, int b)
        {
            // Euclid's algorithm: (a, b) becomes (b, a % b) until b is 0. Gcd(12, 18) passes
            // through (18, 12), (12, 6) and (6, 0) and returns 6. Gcd(a, 0) returns a, and because
            // % keeps the dividend's sign, negative inputs can give a negative result.
            while (b != 0)
            {
                int temp = a % b;
                a = b;
                b = temp;
            }

            return a;
        }


        public static int Lcm(int a, int b)
        {
            // The product a * b is formed in int before dividing, so it must fit in int: Lcm(4, 6)
            // = 24 / 2 = 12. If both arguments are 0, Gcd returns 0 and the division throws
            // DivideByZeroException.
            return (a * b) / Gcd(a, b); // a*b = gcd(a,b) * lcm(a,b)
        }


        public static Tuple<int, int> Simplify(Tuple<int, int> input)
        {
            // Pairs with either value at 1 or below, including zero and negatives, are returned
            // unchanged.
            if (input.Item1 <= 1 || input.Item2 <= 1)
            {
                return input;
            }

            int gcd = Gcd(input.Item1, input.Item2);
            if (gcd == 1)
            {
                return input;
            }

            // Dividing by the gcd once already leaves coprime values, so the recursive call
            // returns at its gcd == 1 check: (6, 4) becomes (3, 2).
            return Simplify(new Tuple<int, int>(input.Item1 / gcd, input.Item2 / gcd));
        }


        /// <summary>
        /// reverse to DoubleToContinuedFractions
        /// </summary>
        public static double ContinuedFractionsToDouble(int[] a, int offset = 0)
        {
            // Evaluates a[offset] + 1/(a[offset+1] + 1/(...)) from the inside out, and the last
            // term ends the recursion. {2, 4} gives 2 + 1/4 = 2.25, and {1, 2, 2} gives 1 + 1/(2 +
            // 1/2) = 1.4.
            if (offset >= (a.Length - 1))
            {
                return a[a.Length - 1];
            }

            return a[offset] + 1.0 / ContinuedFractionsToDouble(a, offset + 1); // reverse to ContinuedFractions
        }


        public static int[] DoubleToContinuedFractions(double value, int maxSize)
        {
            // The list starts with capacity for at least 10 terms. The expansion can add up to
            // maxSize + 1 terms, because the recursion stops only after maxSize reaches 0.
            var list = new List<int>(Math.Max(10, maxSize));
            Function.ContinuedFractions(value, list, maxSize);

            return list.ToArray();
        }


        private static void ContinuedFractions(double value, List<int> list, int maxSize)
        {
            // The integer part is taken by truncation and added only when it is not negative, so a
            // negative value contributes nothing. For −1.5, −1 is skipped and the fraction −0.5
            // ends the expansion, giving an empty array.
            int a = (int)value;
            if (a >= 0)
            {
                list.Add(a);
            }

            double frac = value - a;
            // A fractional part of 1e-6 or less counts as exact and ends the expansion, so
            // floating residue does not produce huge extra terms.
            if (frac <= 0.000001)
            {
                return;
            }

            if (maxSize == 0) return;

            // Inverting the fraction yields the next term. 2.25 gives 2, then 1/0.25 = 4 gives 4
            // with no remainder, so the result is {2, 4}.
            double v = 1.0 / (frac); // reverse to ContinuedFractionsToDouble
            ContinuedFractions(v, list, maxSize - 1);
        }


        /// <summary>
        /// 从理论上获得input最简的近差分数
        /// </summary>
        public static Tuple<int, int> RationalApproximate(double input, double tol = 0.000000001)
        {
            double value = input;
            int count = 0;
            // a holds the last two convergents as columns, numerators in row 0 and denominators in
            // row 1. It starts as the identity so the first step yields iv/1.
            int[,] a = new int[,] { { 1, 0 }, { 0, 1 } };
            while (true)
            {
                count++;
                // Rounding to the nearest integer instead of flooring builds a nearest-integer
                // continued fraction. Terms can be negative, and the remainder lies in [−0.5,
                // 0.5).
                int iv = (int)Math.Floor(value + 0.5);
                value -= iv;
                int t1 = a[0, 0] * iv + a[0, 1];
                int t2 = a[1, 0] * iv + a[1, 1];
                int nh1 = a[0, 0];
                int nk1 = a[1, 0];
                a[0, 0] = t1;
                a[1, 0] = t2;
                a[0, 1] = nh1;
                a[1, 1] = nk1;
                // The loop stops on an exact remainder or when the current convergent is within
                // tol of input. For 0.75: iv = 1, remainder −0.25, convergent 1/1; then value =
                // −4, iv = −4, remainder 0, convergent −3/−4.
                if (value == 0 || (Math.Abs((double)a[0, 0] / (double)a[1, 0] - input) <= tol)) break;
                value = 1 / value;
            }

            int n = a[0, 0];
            int m = a[1, 0];
            // Signs are moved so the first item is not negative, so −3/−4 comes back as (3, 4). An
            // input of 0 gives (0, 1) on the first pass.
            if (n < 0)
            {
                n = -n;
                m = -m;
            }

            return new Tuple<int, int>(n, m);
        }


        public static IEnumerable<int> Factorize(int n)
        {
            // The body is an iterator and runs lazily. The n < 2 exception is therefore thrown
            // when enumeration starts, not when Factorize is called.
            if (n < 2) throw new ArgumentOutOfRangeException("n");

            for (int i = 2; i <= n; ++i) // n会不断变化，所以循环终止条件是比较i和n的大小
            {
                // Each factor is divided out completely before i moves on, so only primes are
                // yielded, ascending and with repeats: 12 yields 2, 2, 3 and 13 yields 13.
                while (n % i == 0)
                {
                    yield return i;
                    n /= i;
                }
            }
        }


        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns>p=x-n*y, where n is an integer</returns>
        public static double Mod(double x, double y)
        {
            // Floored modulo, where the result takes the sign of y; C#'s % follows x instead.
            // Mod(−1, 3) gives −1 − (−1)·3 = 2, whereas −1 % 3 gives −1. y = 0 gives NaN.
            double n = Math.Floor(x / y);
            double p = x - n * y;

            return p;
        }


        /// <summary>
        /// 对相位函数进行Unwrap
        /// </summary>
        /// <param name="angle">原始相位序列</param>
        /// <param name="cutoff">跳跃值</param>
        /// <returns></returns>
        public static double[] Unwrap(double[] angle, double cutoff = Math.PI)
        {
            // A new array is returned and angle is left unchanged; an empty input gives an empty
            // result.
            double[] angle2 = new double[angle.Length];
            if (angle.Length == 0)
            {
                return angle2;
            }

            angle2[0] = angle[0];
            double offset = 0.0;
            for (int i = 1; i < angle.Length; ++i)
            {
                double diff = angle[i] - angle[i - 1];
                // Mod maps the step into [−π, π). The check below moves an exact −π that came from
                // a positive step back to +π, so a jump of exactly +π keeps its sign.
                double wrap = Mod(diff + Math.PI, 2 * Math.PI) - Math.PI;
                if (wrap == -Math.PI && diff > 0)
                {
                    wrap = Math.PI;
                }

                // increment = wrap − diff is the multiple of 2π that turns the raw step into its
                // wrapped size.
                double increment = wrap - diff; // 相邻角度差值的wrap与现在的差值
                // Steps smaller than cutoff in magnitude are treated as real changes and left
                // alone; only larger jumps are corrected.
                if (Math.Abs(diff) < cutoff)
                {
                    increment = 0.0;
                }

                // offset accumulates every correction, so all later samples move as well. Example
                // {3.0, −3.0}: diff = −6, wrap ≈ 0.283 and increment ≈ 2π, giving {3.0, ≈3.283}.
                offset = offset + increment;
                angle2[i] = angle[i] + offset;
            }

            return angle2;
        }


        public static double Sinc(double value)
        {
            // Normalized sinc, sin(πx)/(πx). Inputs within 1e-13 of zero return the limit 1
            // instead of dividing 0 by 0. Sinc(0.5) = 2/π ≈ 0.6366, and at any non-zero integer
            // the result is numerically close to 0.
            if (Math.Abs(value) < 1E-13)
            {
                return 1.0;
            }

            return Math.Sin(Math.PI * value) / (Math.PI * value);
        }


        public static Complex SincInterpolate(Complex[] input, int index, int length, double offset)
        {
            // offset is measured from input[index]. When it is within 1e-12 of its truncated
            // integer part, that sample is returned directly, so offset 2.0 returns input[index +
            // 2] without summing.
            int iv = (int)offset;
            if (Math.Abs(iv - offset) < 1E-12)
            {
                return input[index + iv];
            }

            Complex outValue = new Complex(0.0, 0.0);
            // Otherwise the window input[index .. index + length − 1] is weighted by Sinc(offset −
            // i), and index + length must not exceed input.Length. With length 2 and offset 0.5
            // both weights are ≈0.6366, so the result is ≈0.6366 × (x0 + x1).
            for (int i = 0; i < length; i++)
            {
                int si = i + index;
                outValue = outValue + input[si] * Sinc(offset - i);
            }

            return outValue;
        }


        public static double SincInterpolate(double[] input, int index, int length, double offset)
        {
            // The real-valued twin of the complex overload, with the same exact-sample shortcut
            // and the same window.
            int iv = (int)offset;
            if (Math.Abs(iv - offset) < 1E-12)
            {
                return input[index + iv];
            }

            double outValue = 0.0;
            for (int i = 0; i < length; i++)
            {
                int si = i + index;
                outValue = outValue + input[si] * Sinc(offset - i);
            }

            return outValue;
        }


        public static Complex LagrangeInterpolate(Complex[] input, int index, int length, double offset)
        {
            // Uses the same exact-sample shortcut as SincInterpolate.
            int iv = (int)offset;
            if (Math.Abs(iv - offset) < 1E-12)
            {
                return input[index + iv];
            }

            Complex outValue = new Complex(0.0, 0.0);
            for (int i = 0; i < length; i++)
            {
                // fv is the Lagrange basis weight for node i: the product of (offset − j)/(i − j)
                // over every other node j in the window. With length 3 and offset 0.5 the weights
                // are 0.375, 0.75 and −0.125, which sum to 1.
                double fv = 1.0;
                for (int j = 0; j < i; j++)
                {
                    fv = fv * (offset - j);
                    fv = fv / (i - j);
                }

                for (int j = i + 1; j < length; j++)
                {
                    fv = fv * (offset - j);
                    fv = fv / (i - j);
                }

                int si = i + index;
                outValue = outValue + input[si] * fv;
            }

            return outValue;
        }


        /// <summary>
        /// 拉格朗日插值方程
        /// </summary>
        /// <param name="input"></param>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static double LagrangeInterpolate(double[] input, int index, int length, double offset)
        {
            // The real-valued twin of the complex overload. With length 2 it reduces to linear
            // interpolation, so offset 0.5 weights both samples by 0.5.
            int iv = (int)offset;
            if (Math.Abs(iv - offset) < 1E-12)
            {
                return input[index + iv];
            }

            double outValue = 0.0;
            for (int i = 0; i < length; i++)
            {
                double fv = 1.0;
                for (int j = 0; j < i; j++)
                {
                    fv = fv * (offset - j);
                    fv = fv / (i - j);
                }

                for (int j = i + 1; j < length; j++)
                {
                    fv = fv * (offset - j);
                    fv = fv / (i - j);
                }

                int si = i + index;
                outValue = outValue + input[si] * fv;
            }

            return outValue;
        }


        /// <summary>
        /// 进行分段线性插值
        /// xList为已知的参考数组，yList为xList对应的数组，t为给定的一个参数
        /// </summary>
        public static double LinearInterpolate(double[] x, double[] y, double t)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (y == null) throw new ArgumentNullException("y");
            // At least two points with matching lengths are needed. x must be ascending, because
            // only its first and last elements bound the range.
            if ((x.Length < 2) || (x.Length != y.Length)) throw new ArgumentOutOfRangeException();

            double minT = x[0];                      //先读出参考数组中最小的元素及最后的元素
            double maxT = x[x.Length - 1];
            int n = -1;                                 //定义一个输出值n
            // Outside the range the end segments are extended: t below x[0] uses segment 0, and t
            // above the last x uses the last segment. Values are therefore extrapolated, not
            // clamped.
            if (t <= minT)                              //如果要插值的数t比最小值小或等，则取其索引为0
            {
                n = 0;
            }
            else if (t >= maxT)                         //如果大于最大值，则取其索引为 x.length-2
            {
                n = x.Length - 2;
            }
            else                                        //否则先比较要插值的数与数组中每一项的大小，直到发现第一个比要插值的数大的项。
            {
                n = 0;
                // The scan leaves n at the last index with x[n] < t, while an exact match returns
                // y[i] at once.
                for (int i = 0; i < x.Length; i++)
                {
                    if (t < x[i])
                    {
                        break;
                    }
                    else if (t == x[i])
                    {
                        return y[i];
                    }

                    n = i;
                }
            }

            double minX = x[n];                      //取得第一个比插值数大的两个数，实际上即为与线条某段相交的两个点的x值
            double maxX = x[n + 1];
            double minY = y[n];                      //及y值
            double maxY = y[n + 1];
            if (minX == maxX)                           //虽然理论上不会发生主元相同的情况，但保险起见，判断是否相同。相同则返回第一个数
            {
                return minY;
            }

            // Example: x {0,1,2}, y {0,10,40} and t = 1.5 give n = 1 and 10 + 0.5 × 30 = 25; t =
            // −1 extrapolates to −10.
            double outValue = ((t - minX) * (maxY - minY) / (maxX - minX)) + minY;      //求插值结果。
            return outValue;
        }


        /// <summary>
        /// 进行分段线性插值
        /// xList为已知的参考数组，yList为xList对应的数组，t为给定的一个参数
        /// if x and y not ascending oder, will be sorted first
        /// </summary>
        public static double[] LinearInterpolate(double[] x, double[] y, double[] input)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (y == null) throw new ArgumentNullException("y");
            if ((x.Length < 2) || (x.Length != y.Length)) throw new ArgumentOutOfRangeException();
            if (input == null) throw new ArgumentNullException("input");

            double[] output = new double[input.Length];

            // Points are paired and sorted by x with a stable sort, and the local x and y are
            // rebound to the sorted copies, so the caller's arrays keep their order. The query is
            // deferred, so each Select reruns the sort; both runs produce the same order.
            IOrderedEnumerable<KeyValuePair<double, double>> sortedPointPair = x.Zip(y, (xItem, yItem) => new KeyValuePair<double, double>(xItem, yItem)).OrderBy(kvp => kvp.Key);
            x = sortedPointPair.Select(kvp => kvp.Key).ToArray();
            y = sortedPointPair.Select(kvp => kvp.Value).ToArray();

            // BuildGrid maps each of x.Length equal-width bins to the first point index at or
            // above the bin's start. Each lookup can then start scanning near the right segment
            // instead of at 0.
            int[] slot = BuildGrid(x);  //建立映射表
            double minT = x[0];                      //先读出参考数组中最小的元素及最后的元素
            double maxT = x[x.Length - 1];
            double dX = (maxT - minT) / x.Length;

            for (int i = 0; i < input.Length; i++)
            {
                double t = input[i];
                // tIndex is the bin that t falls into. It is computed for every input but used
                // only when t lies strictly inside the range.
                int tIndex = (int)((t - minT) / dX);

                int n = -1;                                 //定义一个输出值n
                if (t <= minT)                              //如果要插值的数t比最小值小或等，则取其索引为0
                {
                    n = 0;
                }
                else if (t >= maxT)                         //如果大于最大值，则取其索引为 x.length-2
                {
                    n = x.Length - 2;
                }
                else                                        //否则先比较要插值的数与数组中每一项的大小，直到发现第一个比要插值的数大的项。
                {
                    n = 0;
                    // slot[tIndex] is the first point at or above the bin's start, and it may
                    // already lie above t. The scan therefore begins one point earlier and leaves
                    // n at the last index with x[j] ≤ t; an exact hit makes minX equal t and
                    // returns y[n].
                    for (int j = Math.Max(0, slot[tIndex] - 1); j < x.Length; j++)
                    {
                        if (t < x[j])
                        {
                            break;
                        }

                        n = j;
                    }
                }

                double minX = x[n];                      //取得第一个比插值数大的两个数，实际上即为与线条某段相交的两个点的x值
                double maxX = x[n + 1];
                double minY = y[n];                      //及y值
                double maxY = y[n + 1];

                // The same formula as the single-value overload, with the equal-x guard inlined.
                // Example: x {2,0,1}, y {40,0,10} and input {1.5} sort to x {0,1,2}, y {0,10,40}
                // and give {25}.
                output[i] = minX == maxX ? minY : ((t - minX) * (maxY - minY) / (maxX - minX)) + minY;      //求插值结果。
            }

            return output;
        }


        /// <summary>
        /// 映射表的构建，该表将t增长方向分为x.Length份（在前面已经做过排序处理，所以这里y不是必须的），每一份中记录插值结果为落在哪两个索引之间，
        /// 即映射表input元素值对应于t增长方向的等分段位置，每一等分段中记录对应到输出的区间.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        internal static int[] BuildGrid(double[] x)
        {
            double minX = x[0];
            double maxX = x[x.Length - 1];

            // The range [minX, maxX] is split into x.Length bins of width delta, and x must be
            // ascending.
            double delta = (maxX - minX) / x.Length;
            int[] slot = new int[x.Length];                  //建立一个等长度的映射表

            int k = 0;                                      //当前计数器
            int i = 0;
            // k only moves forward, so one linear pass fills the table. slot[i] becomes the first
            // k with x[k] ≥ minX + delta × i; for x {0,1,2}, delta = 2/3 and slot = {0, 1, 2}.
            while (i < slot.Length)                          //对映射表进行更新
            {
                if (minX + (delta * i) > x[k])               //如果t增长方向相同二分段对应的增长位置的值在slot[i]中，即增长方向大于当前位置，则增加k
                {
                    k++;
                }
                else
                {
                    slot[i] = k;                            //否则映射表中第input个元素的值为k
                    i++;
                }
            }

            return slot;
        }


        /// <summary>
        /// executes cosine windowing on the complex array 'data'
        /// </summary>
        /// <param name="data">complex array to 'sic'</param>
        /// <param name="raised">true for raised cos, false for full cos</param>
        public static void ApplyCosWindow(Complex[] data, bool raised)
        {
            if (data == null) throw new ArgumentNullException("data");
            // An empty array is returned untouched, which also avoids the π/0 step.
            if (data.Length == 0) return;

            // temp = π/N, and the weight at position i is 0.5 − 0.5·cos((i + 0.5)·π/N). This
            // raised-cosine ramp rises from near 0 at the first sample to near 1 at the last; for
            // N = 2 the weights are ≈0.146 and ≈0.854.
            double temp = Math.PI / data.Length;

            // With raised true the ramp is applied as is, fading the data in. With false the same
            // weights are applied from the end backwards, fading the data out.
            if (raised == true)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    double x = 0.5 - 0.5 * Math.Cos((i + 1 - 0.5) * temp);
                    data[i] *= x;
                }
            }
            else
            {
                for (int i = 0; i < data.Length; i++)
                {
                    double x = 0.5 - 0.5 * Math.Cos((i + 1 - 0.5) * temp);
                    data[data.Length - i - 1] *= x;
                }
            }
        }


        /// <summary>
        /// 查找数组中的最大值的下标
        /// </summary>
        /// <param name="data">ref array</param>
        /// <returns>index with max value</returns>
        public static int MaxIndex(double[] data)
        {
            int index = 0;

            // data must not be empty, because data[0] seeds the search. The strict < keeps the
            // first of several equal maxima, so {1, 5, 5} gives 1.
            double max = data[0];
            for (int i = 0; i < data.Length; i++)
            {
                if (max < data[i])
                {
                    max = data[i];
                    index = i;
                }
            }

            return index;
        }


        public static double MaxValue(double[] data)
        {
            // Runs the same scan as MaxIndex but returns the value, and likewise does not accept
            // an empty array.
            double max = data[0];
            for (int i = 0; i < data.Length; i++)
            {
                if (max < data[i])
                {
                    max = data[i];
                }
            }

            return max;
        }


        /// <summary>
        /// normalized rms value
        /// </summary>
        /// <param name="waveform"></param>
        /// <param name="marker"></param>
        /// <param name="markerIndex"></param>
        /// <param name="thresholdOfNumberOfZeros"></param>
        /// <returns></returns>
        public static double CalculateRms(byte[] waveform, byte[] marker, int markerIndex, int thresholdOfNumberOfZeros = 10)
        {
            if (waveform == null) throw new ArgumentNullException("waveform");
            // The waveform is a series of 4-byte records, each holding two 16-bit values read
            // HighByte then LowByte through Int16Sample. When a marker array is given, it has one
            // byte per record.
            if ((waveform.Length & 3) != 0) throw new ArgumentOutOfRangeException("waveform", "The length should be divided by 4 exactly.");
            if (marker != null && waveform.Length != marker.Length * 4) throw new ArgumentOutOfRangeException("waveform", string.Format(CultureInfo.InvariantCulture, "Length doesn't match."));

            int length = waveform.Length >> 2;
            double square = 0.0;
            Int16Sample iqSample = new Int16Sample();
            int size = 0;
            // There are three modes. With no usable marker (null, or an index outside 0–3), every
            // record counts, either plainly or with long silent runs excluded. With a marker, only
            // records whose marker bit is set count.
            if (marker == null || (markerIndex < 0) || (markerIndex > 3))
            {
                // A threshold of 2 or less turns off silence detection and averages over all
                // records.
                if (thresholdOfNumberOfZeros <= 2)
                {
                    int offset = 0;

                    for (int i = 0; i < length; i++)
                    {
                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int qSample = iqSample.Value;

                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int iSample = iqSample.Value;

                        square += (double)(qSample * qSample) + (double)(iSample * iSample);
                    }

                    size = length;
                }
                else
                {
                    int offset = 0;
                    int numberOfZeros = 0;

                    // A record counts as silent when I² + Q² < 2. That means both values are 0, or
                    // one is ±1 and the other is 0.
                    double threshold = 2.0;

                    for (int i = 0; i < length; i++)
                    {
                        // 通过将sample转换为Int16类型来避免sample区间越界
                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int qSample = iqSample.Value;

                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int iSample = iqSample.Value;

                        double abs = (double)(qSample * qSample) + (double)(iSample * iSample);

                        if (abs < threshold)
                        {
                            numberOfZeros++;
                        }
                        else
                        {
                            // When a silent run of at least thresholdOfNumberOfZeros records ends,
                            // its length is taken back out of size, so long gaps do not dilute the
                            // average; shorter runs stay counted. Silent records are never added
                            // to square in either case.
                            if (numberOfZeros >= thresholdOfNumberOfZeros) // 当最近数据段起始数据大于至少10个连续零值数据时，排除这段数据的影响
                            {
                                size -= numberOfZeros;
                            }

                            numberOfZeros = 0;
                            square += abs;
                        }

                        size++;
                    }
                    // A silent run at the very end is never closed by a non-silent record, so it
                    // is checked here.
                    if (numberOfZeros >= thresholdOfNumberOfZeros)
                    {
                        size -= numberOfZeros;
                    }
                }
            }
            else
            {
                // markerMask selects bit markerIndex of each marker byte. Unmarked records are
                // skipped by advancing offset by 4, which keeps the reader aligned with the next
                // record.
                int markerMask = (1 << markerIndex);
                byte temp;
                int offset = 0;
                for (int i = 0; i < length; i++)
                {
                    temp = marker[i];
                    if ((temp & markerMask) != 0)
                    {
                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int qSample = iqSample.Value;

                        iqSample.HighByte = waveform[offset++];
                        iqSample.LowByte = waveform[offset++];
                        int iSample = iqSample.Value;

                        square += (double)(qSample * qSample) + (double)(iSample * iSample);
                        size++;
                    }
                    else
                    {
                        offset += 4;
                    }
                }
            }

            // A zero count, such as when all records are silent or unmarked, is raised to 1 so the
            // division gives 0 instead of NaN.
            if (size <= 0)
            {
                size = 1;
            }

            // Dividing by 32767 normalizes to full scale, so a constant record of I = 32767, Q = 0
            // gives 1.0. With the default threshold, 20 zero records followed by 80 records of
            // (16384, 16384) give size 80 and ≈0.7071.
            double rms = Math.Sqrt(square / size) / 32767;

            return rms;
        }


        /// <summary>
        /// normalized rms value
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static double CalculateRms(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            // The record count comes from stream.Length, but reading starts at the current
            // Position, so the stream should be at its start. No silence or marker handling
            // happens here.
            long number = stream.Length >> 2;
            double square = 0.0;

            Int16Sample iqSample = new Int16Sample();
            long size = 0;

            for (int i = 0; i < number; i++)
            {
                iqSample.HighByte = (byte)stream.ReadByte();
                iqSample.LowByte = (byte)stream.ReadByte();
                int qSample = iqSample.Value;
                iqSample.HighByte = (byte)stream.ReadByte();
                iqSample.LowByte = (byte)stream.ReadByte();
                int iSample = iqSample.Value;
                square += (qSample * qSample) + (iSample * iSample);
            }
            size = number;

            // An empty stream gives 0/0, which is NaN. Otherwise the scaling matches the
            // byte-array overload.
            return Math.Sqrt(square / size) / 32767;
        }


        /// <summary>
        /// 将整个IQ信号的所有IQ值低于threshold的值置为0
        /// </summary>
        /// <param name="iqArray">IQ array</param>
        /// <param name="markerArray">marker array</param>
        /// <param name="markerIndex">marker index</param>
        /// <param name="threshold">maximum value</param>
        public static void BuildMarkers(Complex[] iqArray, byte[] markerArray, int markerIndex, double threshold)
        {
            // A negative markerIndex turns the pass off and leaves markerArray untouched.
            if (markerIndex < 0) return;

            // The marker bit is first set to 1 across the whole array. Only long low-power runs
            // are cleared afterwards.
            ArrayExtensions.SetBits(markerArray, markerIndex, 0, markerArray.Length, 1);
            // Comparing squared magnitudes against threshold² avoids a square root per sample.
            double minAbs = threshold * threshold;

            int maxForeZeroCounter = 5;
            int zeroCounter = 0;

            for (int i = 0; i < iqArray.Length; i++)
            {
                Complex value = iqArray[i];
                double abs = value.Real * value.Real + value.Imaginary * value.Imaginary;

                if (abs < minAbs)
                {
                    zeroCounter++;
                }
                else
                {
                    // A low-power run of at least maxForeZeroCounter (5) samples gets its marker
                    // bit set to 0 across the whole run, counting back from the sample just before
                    // i; shorter runs stay marked. Example: 6 quiet samples followed by signal
                    // clear bits 0–5.
                    if (zeroCounter >= maxForeZeroCounter)
                    {
                        for (int j = 0; j < zeroCounter; j++)
                        {
                            ArrayExtensions.SetBit(markerArray, markerIndex, i - j - 1, 0);
                        }
                    }

                    zeroCounter = 0;
                }
            }

            // A run still open at the end of the data is cleared here, counting back from the last
            // sample.
            if (zeroCounter >= maxForeZeroCounter)
            {
                for (int j = 0; j < zeroCounter; j++)
                {
                    ArrayExtensions.SetBit(markerArray, markerIndex, iqArray.Length - j - 1, 0);
                }
            }
        }


        /// <summary>
        /// 判断两个double数组是否相同，偏移量为precision
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="precision">比较的精度</param>
        /// <returns>positive integer, if not same, then return first different index, if same, return -1</returns>
        public static int AreEqual(double[] first, double[] second, double precision)
        {
            // Lengths must match. The scan returns the first index whose absolute difference
            // exceeds precision, or −1 if every pair is within it: {1.0, 2.0} against {1.0, 2.05}
            // gives −1 with precision 0.1 and 1 with 0.01.
            if (first.Length != second.Length)
                throw new ArgumentOutOfRangeException("first", string.Format(CultureInfo.InvariantCulture, "Length doesn't match a.Length = {0} b.Length = {1}", first.Length, second.Length));

            for (int i = 0; i < first.Length; i++)
            {
                if (Math.Abs(first[i] - second[i]) > precision)
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// 判断两个Complex数组是否相同，偏移量为precision的平方
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="precision">比较的精度</param>
        /// <returns>positive integer, if not same, then return first different index, if same, return -1</returns>
        public static int Compare(IList<Complex> first, IList<Complex> second, double precision)
        {
            if (first.Count != second.Count)
                throw new ArgumentOutOfRangeException("first", string.Format(CultureInfo.InvariantCulture, "Count doesn't match first.Count = {0} second.Count = {1}", first.Count, second.Count));

            // Comparing squared magnitude with precision² measures the distance between complex
            // points. With precision 0.1, a difference of (0.03, 0.04) gives 0.0025 and counts as
            // equal, while (0.1, 0.1) gives 0.02 and does not.
            double eps = precision * precision;
            for (int i = 0; i < first.Count; i++)
            {
                if ((first[i] - second[i]).MagnitudeSquared > eps)
                {
                    return i;
                }
            }

            return -1;
        }


        /// <summary>
        /// 判断两个Complex是否相同，偏移量为precision的平方
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="precision">比较的精度</param>
        /// <returns>true if same</returns>
        public static bool AreEqual(Complex first, Complex second, double precision)
        {
            // The single-value form of the list comparison. The boundary is inclusive, so a
            // difference exactly at precision still counts as equal.
            double eps = precision * precision;
            if ((first - second).MagnitudeSquared > eps)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 消DC
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static void RemoveDC(Complex[] array)
        {
            if (array == null) throw new ArgumentNullException("array");

            // Works in two passes: the first sums all samples to find the mean, the second
            // subtracts it from each in place, so the array's average becomes zero. {(1,1), (3,1)}
            // has mean (2,1) and becomes {(−1,0), (1,0)}.
            Complex avg = new Complex(0, 0);

            int i;
            for (i = 0; i < array.Length; i++)
            {
                avg += array[i];
            }

            Complex dcValue = avg / array.Length;

            for (i = 0; i < array.Length; i++)
            {
                array[i] -= dcValue;
            }
        }


        /// <summary>
        /// 数组相加求和
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Complex[] Add(params Complex[][] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // At least one array is required, none may be null, and all must match data[0]'s
            // length.
            if (data.Length == 0) throw new ArgumentOutOfRangeException("data", "the length of data can not be zero");

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == null) throw new ArgumentNullException("data", "one or more array in data is null reference");
            }

            int length = data[0].Length;

            for (int i = 1; i < data.Length; i++)
            {
                if (length != data[i].Length) throw new ArgumentOutOfRangeException("data", "the array's length are not equal");
            }

            // Sums are accumulated into a new array one input at a time, and the inputs are not
            // modified.
            Complex[] outValue = new Complex[length];
            for (int i = 0; i < data.Length; i++)
            {
                for (int j = 0; j < length; j++)
                {
                    outValue[j] += data[i][j];
                }
            }

            return outValue;
        }


        /// <summary>
        /// 截取数组中的一段
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Complex[] SubArray(Complex[] data, int offset, int length)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            // offset and length must be non-negative and end within data. The result is a new
            // array of length elements starting at offset.
            if (data.Length < (offset + length)) throw new ArgumentOutOfRangeException("data");

            Complex[] output = new Complex[length];
            Array.Copy(data, offset, output, 0, output.Length);

            return output;
        }


        /// <summary>
        /// 截取数组中的一段
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static double[] SubArray(double[] data, int offset, int length)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            // Uses the same checks and copy as the complex overload.
            if (data.Length < (offset + length)) throw new ArgumentOutOfRangeException("data");
            double[] output = new double[length];
            Array.Copy(data, offset, output, 0, output.Length);

            return output;
        }


        /// <summary>
        /// 截取数组中的一段
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] SubArray(byte[] data, int offset, int length)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            // Uses the same checks and copy as the complex overload.
            if (data.Length < (offset + length)) throw new ArgumentOutOfRangeException("data");

            byte[] output = new byte[length];
            Array.Copy(data, offset, output, 0, output.Length);

            return output;
        }


        /// <summary>
        /// 截取数组中的一段
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Array SubArray(Array data, int offset, int length)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            if (data.Length < (offset + length)) throw new ArgumentOutOfRangeException("data");


            // The result has the same array type as data. It is created by passing length to that
            // type's constructor through CreateInstance.
            Array output = Function.CreateInstance(data.GetType(), new object[] { length }) as Array;
            Array.Copy(data, offset, output, 0, output.Length);

            return output;
        }


        /// <summary>
        /// returns data, when the data within a specified range.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static T Clip<T>(T data, T min, T max) where T : IComparable<T>
        {
            // min is applied before max, so when min exceeds max the result is max. Clip(5, 0, 3)
            // gives 3, Clip(−1, 0, 3) gives 0, and Clip(1, 3, 0) gives 0.
            data = data.CompareTo(min) < 0 ? min : data;
            return data.CompareTo(max) <= 0 ? data : max;
        }


        /// <summary>
        /// 数据对numbers中的元素进行取模运算，直到不能为止
        /// </summary>
        /// <param name="data"></param>
        /// <param name="numbers"></param>
        /// <returns></returns>
        public static int Divide(int data, IEnumerable<int> numbers)
        {
            int result = data;

            // Each item is divided out as many times as it divides result: Divide(360, {2, 3})
            // removes 2 three times (45), then 3 twice, and returns 5. Items must be greater than
            // 1 and data non-zero, since the while loop ends only when result stops being
            // divisible; an item of 0 throws DivideByZeroException.
            foreach (int item in numbers)
            {
                while (result % item == 0)
                {
                    result = result / item;
                }
            }

            return result;
        }


        /// <summary>
        /// Calculate the coefficient of signal referenced referenceSignal,  referenceSignal must some part of signal, Return value: the coefficient of signal for counterSignal
        /// </summary>
        /// <param name="signal"></param>
        /// <param name="referenceSignal"></param>
        /// <returns></returns>
        public static Complex CalculateCoefficient(Complex[] signal, Complex[] referenceSignal)
        {
            Complex coef;
            Complex tmp1 = Complex.Zero;
            Complex tmp2 = Complex.Zero;

            // Only the first referenceSignal.Length samples of signal are used, so signal must be
            // at least that long.
            for (int i = 0; i < referenceSignal.Length; i++)
            {
                tmp1 += signal[i] * referenceSignal[i].Conjugate;
                tmp2 += referenceSignal[i] * referenceSignal[i].Conjugate;
            }

            // coef = Σ signal·conj(ref) / Σ |ref|² is the least-squares complex gain mapping the
            // reference onto the signal. If signal equals 2·ref, the result is 2.
            coef = tmp1 / tmp2;
            return coef;
        }


        /// <summary>
        /// 计算参考信号与解调信号的Delta EVM值
        /// </summary>
        /// <param name="referenceSignal">参考信号，传入一个经过了归一化处理的正余弦复数组</param>
        /// <param name="capturedSignal">解调信号，传入一个解调后的正余弦复数组</param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static double CalculateDeltaEvm(Complex[] referenceSignal, Complex[] capturedSignal, int offset = 0)
        {
            if (((referenceSignal == null) || capturedSignal == null) || (referenceSignal.Length != capturedSignal.Length))
            {
                throw new ArgumentException("Input arguments are wrong!");
            }

            // offset trims that many samples from each end and may be at most half the length.
            if (offset > (referenceSignal.Length / 2))
            {
                throw new ArgumentOutOfRangeException("Offset is out of range!");
            }

            double up = 0.0;
            double down = 0.0;

            // The loop covers indices offset through Length − offset − 1. Example: reference {1,
            // 1} and captured {1.1, 0.9} give up = 0.02 and down = 2, so the result is
            // 100·sqrt(0.01) = 10 percent.
            for (int i = offset; i < referenceSignal.Length - offset; i++)
            {
                down += (referenceSignal[i].Real * referenceSignal[i].Real) + (referenceSignal[i].Imaginary * referenceSignal[i].Imaginary);

                up += ((referenceSignal[i].Real - capturedSignal[i].Real) * (referenceSignal[i].Real - capturedSignal[i].Real))
                    + ((referenceSignal[i].Imaginary - capturedSignal[i].Imaginary) * (referenceSignal[i].Imaginary - capturedSignal[i].Imaginary));
            }

            // The result is 100 times the square root of error power over reference power. With an
            // even length and an offset of exactly half, no sample is summed and the result is
            // NaN.
            double result = Math.Sqrt(up / down) * 100;
            return result;
        }


        /// <summary>
        /// sourceArray
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset">byte unit</param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="sourceLength"></param>
        /// <param name="scaling"></param>
        public static void ConvertToWaveform(Complex[] sourceArray, int sourceOffset, byte[] destinationArray, int destinationOffset, int sourceLength, double scaling)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            // destinationOffset must fall on a 4-byte record boundary. sourceLength is not checked
            // here, so the source range and the 4 × sourceLength destination bytes must both fit.
            if (destinationOffset < 0 || (destinationOffset % 4 != 0)) throw new ArgumentOutOfRangeException("destinationOffset");
            if (sourceOffset < 0) throw new ArgumentOutOfRangeException("sourceOffset");

            Int16Sample iqSample = new Int16Sample();

            int o = destinationOffset;
            int upper = sourceOffset + sourceLength;
            for (int i = sourceOffset; i < upper; i++)
            {
                // Each part is scaled by scaling × 32767 and cast to short, which truncates toward
                // zero: 0.5 at scaling 1 becomes 16383. The cast does not clamp, so |value ×
                // scaling| must stay at or below 1.
                iqSample.Value = (short)(sourceArray[i].Real * scaling * short.MaxValue);  // I
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;

                iqSample.Value = (short)(sourceArray[i].Imaginary * scaling * short.MaxValue); // Q
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;
            }
        }


        /// <summary>
        /// 将ArrayRecord格式的信号转换为波形文件的格式,src中的IQ值必须经过normalized
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="normalizationScaling">归一化系数</param>
        public static void ConvertToWaveform(Complex[] sourceArray, byte[] destinationArray, int destinationOffset, double normalizationScaling)
        {
            // Converts the whole source array, starting at sample 0.
            ConvertToWaveform(sourceArray, 0, destinationArray, destinationOffset, sourceArray.Length, normalizationScaling);
        }


        /// <summary>
        /// 波形文件转换为ArrayRecord格式的文件
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset">byte index</param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="destinationLength"></param>
        public static void ConvertToArray(byte[] sourceArray, int sourceOffset, Complex[] destinationArray, int destinationOffset, int destinationLength)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            // sourceOffset is a byte position and must start a 4-byte record.
            if (sourceOffset % 4 != 0) throw new ArgumentOutOfRangeException("sourceOffset");
            if (sourceOffset < 0) throw new ArgumentOutOfRangeException("sourceOffset");
            if (destinationOffset < 0 || destinationOffset >= destinationArray.Length) throw new ArgumentOutOfRangeException("destinationOffset");

            // The destination range is checked, but the source must hold 4 × destinationLength
            // bytes from sourceOffset.
            int upper = destinationOffset + destinationLength;
            if (upper > destinationArray.Length)
            {
                throw new ArgumentOutOfRangeException("destinationLength");
            }

            Int16Sample iqSample = new Int16Sample();

            int pos = sourceOffset;
            for (int i = destinationOffset; i < upper; i++)
            {
                iqSample.HighByte = sourceArray[pos++];
                iqSample.LowByte = sourceArray[pos++];
                // Values are stored as raw 16-bit integers from −32768 to 32767. Nothing divides
                // by 32767 to undo ConvertToWaveform's scaling, so 16383 comes back as 16383.0.
                destinationArray[i].Real = iqSample.Value;

                iqSample.HighByte = sourceArray[pos++];
                iqSample.LowByte = sourceArray[pos++];
                destinationArray[i].Imaginary = iqSample.Value;
            }
        }


        /// <summary>
        /// 波形文件转换为ArrayRecord格式的文件
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset"></param>
        /// <param name="destinationArray"></param>
        public static void ConvertToArray(byte[] sourceArray, int sourceOffset, Complex[] destinationArray)
        {
            // Fills the entire destination array, starting at sourceOffset.
            ConvertToArray(sourceArray, sourceOffset, destinationArray, 0, destinationArray.Length);
        }


        /// <summary>
        /// sourceArray
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset">byte unit</param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="sourceLength"></param>
        /// <param name="normalizationScaling"></param>
        public static void ConvertToWaveform(ComplexF[] sourceArray, int sourceOffset, byte[] destinationArray, int destinationOffset, int sourceLength, float normalizationScaling)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            if (destinationOffset % 4 != 0) throw new ArgumentOutOfRangeException("destinationOffset");
            if (sourceOffset < 0) throw new ArgumentOutOfRangeException("sourceOffset");
            if (destinationOffset < 0) throw new ArgumentOutOfRangeException("destinationOffset");

            Int16Sample iqSample = new Int16Sample();

            int o = destinationOffset;
            int upper = sourceOffset + sourceLength;
            for (int i = sourceOffset; i < upper; i++)
            {
                // The float version of the complex encoder, with the same record layout, 32767f as
                // full scale and the same truncation: 0.25 at scaling 1 becomes 8191.
                iqSample.Value = (short)(sourceArray[i].Real * normalizationScaling * 32767f);  // I
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;

                iqSample.Value = (short)(sourceArray[i].Imaginary * normalizationScaling * 32767f); // Q
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;
            }
        }


        /// <summary>
        /// 将ArrayRecord格式的信号转换为波形文件的格式,src中的IQ值必须经过normalized
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="normalizationScaling">归一化系数</param>
        public static void ConvertToWaveform(ComplexF[] sourceArray, byte[] destinationArray, int destinationOffset, float normalizationScaling)
        {
            // Converts the whole ComplexF array, starting at sample 0.
            ConvertToWaveform(sourceArray, 0, destinationArray, destinationOffset, sourceArray.Length, normalizationScaling);
        }


        /// <summary>
        /// 波形文件转换为ArrayRecord格式的文件
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset">byte index</param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="destinationLength"></param>
        public static void ConvertToArray(byte[] sourceArray, int sourceOffset, ComplexF[] destinationArray, int destinationOffset, int destinationLength)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            if ((sourceOffset % 4) != 0) throw new ArgumentOutOfRangeException("sourceOffset");

            Int16Sample iqSample = new Int16Sample();

            // Only the alignment of sourceOffset is checked, so both ranges must fit. Values are
            // raw 16-bit integers, as in the Complex overload.
            int s = sourceOffset;
            int upper = destinationOffset + destinationLength;
            for (int i = destinationOffset; i < upper; i++)
            {
                iqSample.HighByte = sourceArray[s++];
                iqSample.LowByte = sourceArray[s++];
                destinationArray[i].Real = iqSample.Value;

                iqSample.HighByte = sourceArray[s++];
                iqSample.LowByte = sourceArray[s++];
                destinationArray[i].Imaginary = iqSample.Value;
            }
        }


        /// <summary>
        /// 波形文件转换为ArrayRecord格式的文件
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="sourceOffset"></param>
        /// <param name="destinationArray"></param>
        public static void ConvertToArray(byte[] sourceArray, int sourceOffset, ComplexF[] destinationArray)
        {
            // Fills the entire ComplexF destination.
            ConvertToArray(sourceArray, sourceOffset, destinationArray, 0, destinationArray.Length);
        }


        /// <summary>
        /// src中的IQ值必须经过normalized
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="normalizationScaling">归一化系数</param>
        public static void ConvertToWaveform(double[] sourceArray, byte[] destinationArray, int destinationOffset, double normalizationScaling = -1)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            if (destinationOffset % 4 != 0) throw new ArgumentOutOfRangeException("destinationOffset");

            // A negative normalizationScaling (the default −1) requests automatic scaling of 1 /
            // max|x|, so the largest magnitude maps to 32767. {0.5, −2} gets scaling 0.5 and
            // writes 8191 and −32767. An empty array makes Max throw InvalidOperationException.
            if (normalizationScaling < 0)
            {
                double max = sourceArray.Max(x => Math.Abs(x));
                normalizationScaling = max > 0 ? 1 / max : 0;
                // All-zero input is reported through Trace and nothing is written.
                if (normalizationScaling == 0)
                {
                    Trace.WriteLine("All values are zeros in the waveform.");
                    return;
                }
            }

            Int16Sample iqSample = new Int16Sample();

            int o = destinationOffset;
            double ns = normalizationScaling * short.MaxValue;
            // Each double becomes one 16-bit value (2 bytes), unlike the complex overloads' 4
            // bytes. A full record therefore needs an I, Q pair of doubles.
            for (int i = 0; i < sourceArray.Length; i++)
            {
                iqSample.Value = (short)(sourceArray[i] * ns);
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;
            }
        }


        /// <summary>
        /// src中的IQ值必须经过normalized
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="destinationArray"></param>
        /// <param name="destinationOffset"></param>
        /// <param name="normalizationScaling">归一化系数</param>
        public static double ConvertToWaveform(float[] sourceArray, byte[] destinationArray, int destinationOffset, double normalizationScaling = -1)
        {
            if (sourceArray == null) throw new ArgumentNullException("sourceArray");
            if (destinationArray == null) throw new ArgumentNullException("destinationArray");
            if (destinationOffset % 4 != 0) throw new ArgumentOutOfRangeException("destinationOffset");

            if (normalizationScaling < 0)
            {
                float max = sourceArray.Max(x => Math.Abs(x));
                normalizationScaling = max > 0 ? 1.0 / max : 0;
                if (normalizationScaling == 0)
                {
                    Trace.WriteLine("All values are zeros in the waveform.");
                    // Returns 1 when the input is all zeros and nothing has been written.
                    return 1;
                }
            }

            Int16Sample iqSample = new Int16Sample();

            int o = destinationOffset;
            // The returned value is the combined factor scaling × 32767 actually applied, not
            // normalizationScaling itself: for {0.5, −2} it is 16383.5.
            float ns = (float)normalizationScaling * 32767f;
            for (int i = 0; i < sourceArray.Length; i++)
            {
                iqSample.Value = (short)(sourceArray[i] * ns);
                destinationArray[o++] = iqSample.HighByte;
                destinationArray[o++] = iqSample.LowByte;
            }

            return ns;
        }


        /// <summary>
        /// 合并最多4个markers成单个，若多于4个，则抛出异常
        /// </summary>
        /// <param name="markerBits"></param>
        /// <returns></returns>
        public static byte[] GetMarkers(params byte[][] markerBits)
        {
            if (markerBits == null) throw new ArgumentNullException("markerBits");
            // One to four marker streams are accepted, since each occupies one of the low four
            // bits of the marker byte.
            if (markerBits.Length == 0 || (markerBits.Length > 4)) throw new ArgumentOutOfRangeException("markerBits");

            int length = 0;
            // The output is as long as the longest non-null stream. Null entries are skipped but
            // keep their bit position.
            for (int i = 0; i < markerBits.Length; i++)
            {
                byte[] item = markerBits[i];
                if (item != null)
                {
                    length = Math.Max(length, item.Length);
                }
            }

            byte[] output = new byte[length];
            BuildMarkers(output, markerBits);

            return output;
        }


        public static void BuildMarkers(byte[] markers, params byte[][] markerBits)
        {
            if (markerBits == null) throw new ArgumentNullException("markerBits");
            if (markerBits.Length == 0 || (markerBits.Length > 4)) throw new ArgumentOutOfRangeException("markerBits");
            if (markers == null) throw new ArgumentNullException("markers");

            // markers is cleared first so the result reflects only markerBits. It must be at least
            // as long as every stream.
            Array.Clear(markers, 0, markers.Length);
            for (int j = 0; j < markerBits.Length; j++)
            {
                byte[] item = markerBits[j];
                if (item != null)
                {
                    for (int i = 0; i < item.Length; i++)
                    {
                        int temp = markers[i];
                        // Stream j supplies bit j of each byte, using only its low bit: streams
                        // {1,0} and {1,1} give {3, 2}.
                        temp |= (byte)((item[i] & 1) << j);
                        markers[i] = (byte)temp;
                    }
                }
            }
        }


        /// <summary>
        /// 频谱搬移，等价于中心频率为0的250MHz的移动
        /// </summary>
        /// <param name="waveform"></param>
        /// <returns></returns>
        public static void MirrorSpectrum(byte[] waveform)
        {
            if (waveform == null) throw new ArgumentNullException("waveform");
            // The length must be a whole number of 4-byte records.
            if ((waveform.Length & 3) != 0) throw new ArgumentOutOfRangeException("waveform");

            Int16Sample iqSample = new Int16Sample();

            // 只取波形文件的Q序列
            for (int i = 2; i < waveform.Length; i += 4)
            {
                // Starting at byte 2 and stepping by 4 visits only the second 16-bit value of each
                // record, which is Q in ConvertToWaveform's layout. Negating Q conjugates each
                // sample, which mirrors the spectrum about 0 Hz.
                iqSample.HighByte = waveform[i];
                iqSample.LowByte = waveform[i + 1];

                // −32768 has no positive counterpart in a short, so it maps to 32767. Every other
                // value is negated exactly, e.g. −100 becomes 100.
                if (iqSample.Value == short.MinValue) // 防止-Int16.MaxValue溢出
                {
                    iqSample.Value = short.MaxValue;
                }
                else
                {
                    iqSample.Value = (short)-iqSample.Value;
                }

                waveform[i] = iqSample.HighByte;
                waveform[i + 1] = iqSample.LowByte;
            }
        }


        /// <summary>
        /// Reverses the byte order of every float in place. fixed pins the array so the pointer
        /// stays valid while the bytes are swapped.
        /// </summary>
        public static unsafe void SwapBytes(float[] array)
        {
            if (array == null) throw new ArgumentNullException("array");

            fixed (float* src = array)
            {
                InternalSwapBytes((byte*)src, array.Length * 4);
            }
        }


        /// <summary>
        /// Reverses each complete 4-byte group in place. A trailing group shorter than 4 bytes is
        /// left untouched.
        /// </summary>
        public static unsafe void SwapBytes(byte[] array)
        {
            if (array == null) throw new ArgumentNullException("array");

            fixed (byte* src = array)
            {
                InternalSwapBytes(src, array.Length);
            }
        }


        /// <summary>
        /// Rounds byteLength down to a multiple of 4, then swaps bytes 0↔3 and 1↔2 in each group,
        /// so {1,2,3,4,5} becomes {4,3,2,1,5}. No bounds are checked, so byteLength must fit the
        /// pinned buffer.
        /// </summary>
        internal static unsafe void InternalSwapBytes(byte* p, int byteLength)
        {
            byteLength = byteLength - (byteLength % 4);
            for (int i = 0; i < byteLength; i = i + 4)
            {
                byte item = p[i];
                p[i] = p[i + 3];
                p[i + 3] = item;

                item = p[i + 1];
                p[i + 1] = p[i + 2];
                p[i + 2] = item;
            }
        }


        /// <summary>
        /// 参数是具体类型的时候，用此方法
        /// pars : array of type := { typeof(int), typeof(string)...}
        /// </summary>
        public static object CreateInstance(Type type, object[] pars)
        {
            if (type == null) throw new ArgumentNullException("type");

            // pars are constructor arguments for Activator.CreateInstance, and null selects the
            // parameterless constructor. Concat and SubArray call this on array types, where the
            // single argument is the array length.
            if (pars == null) pars = new object[] { };
            object instance = null;
            instance = Activator.CreateInstance(type, pars);

            return instance;
        }


        /// <summary>
        /// 对象字段赋值
        /// instence : 实例
        /// fieldName : 字段名称
        /// value : 值
        /// refrence from <see cref="http://developer.51cto.com/art/201002/184900_1.htm"/>
        /// </summary>
        public static void SetField(object instance, string fieldName, object value)
        {
            if (instance == null) throw new ArgumentNullException("instance");

            // Looks the field up on the instance's runtime type.
            SetField(instance.GetType(), instance, fieldName, value);
        }


        /// <summary>
        /// 对象字段赋值
        /// instence : 实例
        /// fieldName : 字段名称
        /// value : 值
        /// refrence from <see cref="http://developer.51cto.com/art/201002/184900_1.htm"/>
        /// </summary>
        public static void SetField(Type type, object instance, string fieldName, object value)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (instance == null) throw new ArgumentOutOfRangeException("instance");
            // type must be the instance's own type or one of its bases. A null instance throws
            // ArgumentOutOfRangeException here, not ArgumentNullException.
            if (!type.IsAssignableFrom(instance.GetType())) throw new ArgumentOutOfRangeException("instance", "The type doesn't match.");
            if (fieldName == null) throw new ArgumentNullException("fieldName");
            if (fieldName.Length == 0) throw new ArgumentOutOfRangeException("fieldName");

            // Instance fields of any access level are searched on type. Private fields declared on
            // a base class of type are not found this way, so that base type has to be passed to
            // reach them.
            FieldInfo fieldInfo = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                throw new ArgumentOutOfRangeException("fieldName", "field not found");
            }

            fieldInfo.SetValue(instance, value);
        }


        /// <summary>
        /// 得到字段值
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="fieldName"></param>
        /// <returns>null if not found</returns>
        public static object GetField(object instance, string fieldName)
        {
            if (instance == null) throw new ArgumentNullException("instance");

            Type type = instance.GetType();
            // Tries the runtime type first, then walks the base types up to object and returns the
            // first non-null value. The walk is what reaches private fields declared on base
            // classes.
            object value = DoGetField(type, instance, fieldName);
            // A null result means either that no type has the field or that its value is null.
            // Both cases continue the walk and finally return null.
            if (value == null)
            {
                while (!type.Equals(typeof(object))) // 从子类找起，如果找不到，则沿着继承树继续找
                {
                    type = type.BaseType;
                    value = DoGetField(type, instance, fieldName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return value;
        }


        /// <summary>
        /// Returns null for a missing field instead of throwing, which lets GetField keep walking
        /// the base types.
        /// </summary>
        private static object DoGetField(Type type, object instance, string fieldName)
        {
            FieldInfo fieldInfo = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                return null;
            }

            return fieldInfo.GetValue(instance);
        }


        /// <summary>
        /// 得到字段值
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static object GetField(Type type, object instance, string fieldName)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (instance == null) throw new ArgumentNullException("instance");
            if (!type.IsAssignableFrom(instance.GetType())) throw new ArgumentOutOfRangeException("instance", "The type doesn't match");
            if (fieldName == null) throw new ArgumentNullException("fieldName");
            if (fieldName.Length == 0) throw new ArgumentOutOfRangeException("fieldName");

            // Unlike the instance-only overload, a missing field throws, and no base types are
            // searched beyond what this lookup on type reaches.
            FieldInfo fieldInfo = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                throw new ArgumentOutOfRangeException("fieldName", "FieldInfo not found");
            }

            return fieldInfo.GetValue(instance);
        }


        /// <summary>
        /// 得到指定对象的属性值
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="propertyName"></param>
        public static object GetProperty(object instance, string propertyName)
        {
            if (instance == null) throw new ArgumentNullException("instance");
            if (propertyName == null) throw new ArgumentNullException("propertyName");
            if (propertyName.Length == 0) throw new ArgumentOutOfRangeException("propertyName");

            Type type = instance.GetType();

            // DeclaredOnly is tried first, so a property declared on the runtime type itself wins
            // over same-named ones from base types. The second lookup then also covers inherited
            // properties.
            PropertyInfo pInfo = type.GetProperty(propertyName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pInfo == null)
            {
                pInfo = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (pInfo == null)
            {
                throw new ArgumentOutOfRangeException("propertyName", "PropertyInfo not found");
            }

            // Properties are read with no index arguments, so indexers are not supported.
            return pInfo.GetValue(instance, null);
        }


        /// <summary>
        /// 设置指定对象的属性值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static void SetProperty(object instance, string propertyName, object value)
        {
            if (instance == null) throw new ArgumentNullException("instance");
            if (propertyName == null) throw new ArgumentNullException("propertyName");
            if (propertyName.Length == 0) throw new ArgumentOutOfRangeException("propertyName");

            Type type = instance.GetType();

            PropertyInfo pInfo = type.GetProperty(propertyName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pInfo == null)
            {
                pInfo = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (pInfo == null)
            {
                throw new ArgumentOutOfRangeException("propertyName", "PropertyInfo not found");
            }

            // A string assigned to an enum property is parsed by name, case-sensitively. If
            // parsing or assignment fails, the exception is swallowed and the property keeps its
            // old value.
            string strValue = value as string;
            if (strValue != null && pInfo.PropertyType.IsEnum)
            {
                try
                {
                    object o = Enum.Parse(pInfo.PropertyType, strValue, false);
                    pInfo.SetValue(instance, o, null);
                }
                catch { }
            }
            else
            {
                // Any other value is assigned as is, and a value of the wrong type makes SetValue
                // throw.
                pInfo.SetValue(instance, value, null);
            }
        }


        /// <summary>
        /// just an implementation of #PropertyInfo.GetPropertyInfo# for Silverlight.
        /// return property info.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="propertyName"></param>
        public static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            // Uses the same two-step lookup as GetProperty, but returns null instead of throwing
            // when nothing is found.
            PropertyInfo pInfo = type.GetProperty(propertyName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pInfo == null)
            {
                pInfo = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            return pInfo;
        }


        /// <summary>
        /// 获取一个类的自定义类型成员
        /// obsolete: Use PropertyInfo.CustomAttribute(), PropertyInfo.CustomAttribute<> instead.
        /// </summary>
        [Obsolete("Use PropertyInfo.CustomAttribute() and PropertyInfo.CustomAttribute<>() instead.")]
        public static object[] FindPropertyCustomAttributes(PropertyInfo propertyInfo, Type attributeType)
        {
            if (propertyInfo == null) throw new ArgumentNullException("propertyInfo");
            if (attributeType == null) throw new ArgumentNullException("attributeType");

            // PropertyInfo.GetCustomAttributes ignores its inherit flag. So when nothing is found
            // on the given property, the loop looks up the same public property name on each base
            // type, stopping when one carries the attribute, the name is missing, or object is
            // reached.
            object[] attrs = propertyInfo.GetCustomAttributes(attributeType, true);
            if (attrs.Length == 0) // 未在子类中找到，则按照子类的继承树找
            {
                Type type = propertyInfo.DeclaringType.BaseType;
                while (type != typeof(object))
                {
                    PropertyInfo piOfBase = type.GetProperty(propertyInfo.Name);
                    if (piOfBase == null)
                    {
                        break;
                    }

                    attrs = piOfBase.GetCustomAttributes(attributeType, true);
                    if (attrs.Length != 0) break;

                    type = type.BaseType;
                }
            }

            return attrs;
        }


        /// <summary>
        /// Resolves methods against the runtime type of value and its base types.
        /// </summary>
        public static object Invoke(object value, string methodName, object[] parameters)
        {
            if (value == null) throw new ArgumentNullException("value");

            return Invoke(value.GetType(), value, methodName, parameters);
        }


        /// <summary>
        /// type的优先级由高到底～支持byRef，但是不支持参数名后添加&符号
        /// Limitation: 不支持bool方法参数的大小写赋值，e.g. false/FALSE/False...
        /// 形式bool即可
        /// </summary>
        /// <param name="value"></param>
        /// <param name="methodName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private static object Invoke(Type t, object value, string methodName, object[] parameters)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (methodName == null) throw new ArgumentNullException("methodName");
            if (methodName.Length == 0) throw new ArgumentOutOfRangeException("methodName");
            if (t == null) throw new ArgumentNullException("t");

            // With no arguments, only an exact parameterless instance method is looked up. A
            // missing method returns null, the same result as a method that returns null or
            // nothing.
            if (parameters == null || parameters.Length == 0)
            {
                MethodInfo method = t.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[0],
                    null);

                if (method == null)
                {
                    return null;
                }

                return method.Invoke(value, new object[0]);
            }

            // NOTE : 一定要按照参数进行查找，因为这里支持带有同意方法名的多参数类型。
            MethodInfo[] miArray = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Overloads are tried in the order GetMethods returns them, and the first whose
            // parameters pass AreParametersMatch is invoked. When several overloads accept the
            // arguments, the choice depends on that order.
            foreach (MethodInfo mi in miArray)
            {
                if (mi.Name.Equals(methodName))
                {
                    ParameterInfo[] piArray = mi.GetParameters();
                    bool match = AreParametersMatch(parameters, piArray);
                    if (match)
                    {
                        // Arguments are converted into a separate array. After the call,
                        // AssignByRefParameters copies ref and out results back into the caller's
                        // parameters array.
                        object[] outArgs = ConvertParameters(parameters, piArray);
                        object res = mi.Invoke(value, outArgs);
                        AssignByRefParameters(parameters, piArray, outArgs);

                        return res;
                    }
                }
            }

            // 在所有方法中没有找到，则在基类中继续找
            if (t != typeof(object) && (t.BaseType != typeof(object)))
            {
                // If nothing on t matches, the search continues on the base type. Recursion stops
                // once t's direct base is object, and null is returned.
                return Invoke(t.BaseType, value, methodName, parameters);
            }

            return null;
        }


        private static bool AreParametersMatch(object[] parameters, ParameterInfo[] pi)
        {
            // The counts must agree first. Each argument is then checked against its parameter
            // type, and the verdict is kept in one flag that every argument's checks update in
            // turn.
            if (pi.Length != parameters.Length)
            {
                return false;
            }

            bool match = true;
            for (int j = 0; j < pi.Length; j++)
            {
                Type type = pi[j].ParameterType;
                // A null argument fits any reference type but not a value type.
                if (parameters[j] == null)
                {
                    if (type.IsValueType)
                    {
                        match = false;
                        break;
                    }
                    continue;
                }

                Type argType = parameters[j].GetType();
                if (!type.IsAssignableFrom(argType))
                {
                    match = false;
                    if (type.IsByRef)
                    {
                        // For a ref parameter, the element type is recovered by trimming '&' from
                        // the type name and resolving it with Type.GetType, which looks up an
                        // unqualified name in the calling assembly and the core library.
                        Type byRefElementType = Type.GetType(type.ToString().Trim('&'));
                        if ((byRefElementType != null) && byRefElementType.IsAssignableFrom(argType))
                        {
                            match = true;
                        }
                    }

                    // A string is accepted for an enum parameter when it equals one of the enum's
                    // names, ignoring case. It is accepted for int, float, double or their ref
                    // forms whatever its content, because ConvertParameters does the actual
                    // conversion.
                    string actualText = parameters[j] as string;
                    if (actualText != null)
                    {
                        if (type.IsEnum && GetEnumValues(type).Any(x => x.ToString().Equals(actualText, StringComparison.OrdinalIgnoreCase)))
                        {
                            match = true;
                        }

                        if ((type == typeof(int)) || (type == typeof(float)) || (type == typeof(double)))
                        {
                            match = true;
                        }

                        if ((type == Type.GetType("System.Int32&")) || (type == Type.GetType("System.Single&")) || (type == Type.GetType("System.Double&")))
                        {
                            match = true;
                        }
                    }
                }

                // 10,1 -------> true,false
                if (type == typeof(bool) && parameters[j] is int)
                {
                    // An int is accepted for a bool parameter, and ConvertParameters turns any
                    // non-zero value into true.
                    match = true;
                }
            }

            return match;
        }


        private static object[] ConvertParameters(object[] parameters, ParameterInfo[] pi)
        {
            // Builds the array that is actually passed to Invoke. Null arguments stay null, and
            // arguments needing no conversion pass through unchanged.
            object[] outArr = new object[parameters.Length];
            for (int j = 0; j < pi.Length; j++)
            {
                if (parameters[j] != null)
                {
                    outArr[j] = parameters[j];
                    Type type = pi[j].ParameterType;
                    string s = parameters[j] as string;
                    if (s != null)
                    {
                        if (type.IsEnum)
                        {
                            // EnumConverter parses the text into the enum value.
                            EnumConverter ec = new EnumConverter(type); // NOTE : 支持大小写敏感
                            object val = ec.ConvertFromString(s);
                            outArr[j] = val;
                        }
                        else if ((type == typeof(int)) || (type == Type.GetType("System.Int32&")))
                        {
                            outArr[j] = s.ToInt32(0);
                        }
                        else if ((type == typeof(float)) || (type == Type.GetType("System.Single&")))
                        {
                            outArr[j] = (float)s.ToDouble(0.0);
                        }
                        else if ((type == typeof(double)) || (type == Type.GetType("System.Double&")))
                        {
                            outArr[j] = s.ToDouble(0.0);
                        }
                        else if (type == typeof(bool))
                        {
                            // For bool, only the exact text "1" gives true, so "true", "True" or
                            // "0" all give false.
                            outArr[j] = s == "1";
                        }
                    }
                    else if (type == typeof(bool))
                    {
                        if (parameters[j] is int)
                        {
                            // A boxed int becomes a bool through Convert.ToBoolean, so 0 is false
                            // and any other value is true.
                            outArr[j] = Convert.ToBoolean(parameters[j]);
                        }
                    }
                    else
                    {
                        outArr[j] = parameters[j];
                    }
                }
            }

            return outArr;
        }


        private static void AssignByRefParameters(object[] parameters, ParameterInfo[] pi, object[] args)
        {
            // MethodInfo.Invoke stores ref and out results in the argument array it was given.
            // That array is the converted copy, so the values are copied back here, position by
            // position, into the caller's array.
            for (int j = 0; j < pi.Length; j++)
            {
                if (pi[j].ParameterType.IsByRef)
                {
                    parameters[j] = args[j];
                }
            }
        }


        /// <summary>
        /// 在类中对静态方法调用
        /// </summary>
        /// <param name="type"></param>
        /// <param name="methodName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object StaticInvoke(Type type, string methodName, object[] parameters)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (methodName == null) throw new ArgumentNullException("methodName");
            if (methodName.Length == 0) throw new ArgumentOutOfRangeException("methodName");

            // Applies the same matching rules as the instance Invoke, but to static methods of
            // type only. There is no base-type walk, and a missing method returns null.
            if (parameters == null || parameters.Length == 0)
            {
                MethodInfo method = type.GetMethod(
                    methodName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new System.Type[] { },
                    new ParameterModifier[] { });

                if (method == null)
                {
                    return null;
                }

                return method.Invoke(null, new object[] { });
            }

            //NOTE : 一定要按照参数进行查找，因为这里支持带有同意方法名的多参数类型。
            MethodInfo[] miArray = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo mi in miArray)
            {
                if (mi.Name.Equals(methodName))
                {
                    ParameterInfo[] piArray = mi.GetParameters();
                    bool match = AreParametersMatch(parameters, piArray);
                    if (match)
                    {
                        object[] outArgs = ConvertParameters(parameters, piArray);
                        object res = mi.Invoke(null, outArgs);
                        AssignByRefParameters(parameters, piArray, outArgs);

                        return res;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// 枚举类型 - 得到所有值
        /// </summary>
        /// <param name="enumType"></param>
        /// <returns></returns>
        public static Enum[] GetEnumValues(Type enumType)
        {
            // An enum's named values are its public static fields, so reading each one with
            // GetValue(null) yields every member boxed as Enum. Two names with the same number
            // each appear once.
            FieldInfo[] fi = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            Enum[] enumArray = new Enum[fi.Length];
            for (int i = 0; i < fi.Length; i++)
            {
                enumArray[i] = (Enum)fi[i].GetValue(null);
            }

            return enumArray;
        }


        /// <summary>
        /// 强制垃圾回收
        /// </summary>
        public static void GC()
        {
            // Collects each generation, then waits for finalizers so objects they release can be
            // reclaimed. GetTotalMemory(true) lets the runtime collect again before returning, and
            // its memory figure is discarded.
            System.GC.Collect(0);
            System.GC.Collect(1);
            System.GC.Collect(2);
            System.GC.WaitForPendingFinalizers();

            System.GC.GetTotalMemory(true);
        }


        /// <summary>
        /// Copies numberOfBytes raw bytes from the complex array to the byte array. sourceOffset
        /// counts Complex elements (pointer arithmetic on Complex*), while destinationOffset counts
        /// bytes. No bounds are checked, so both ranges must fit.
        /// </summary>
        public static unsafe void Copy(Complex[] sourceArray, int sourceOffset, byte[] destinationArray, int destinationOffset, int numberOfBytes)
        {
            fixed (Complex* src = sourceArray)
            {
                fixed (byte* dst = destinationArray)
                {
                    InternalMemCopy((byte*)(src + sourceOffset), dst + destinationOffset, numberOfBytes);
                }
            }
        }


        /// <summary>
        /// The reverse direction: sourceOffset counts bytes and destinationOffset counts Complex
        /// elements.
        /// </summary>
        public static unsafe void Copy(byte[] sourceArray, int sourceOffset, Complex[] destinationArray, int destinationOffset, int numberOfBytes)
        {
            fixed (byte* src = sourceArray)
            {
                fixed (Complex* dst = destinationArray)
                {
                    InternalMemCopy(src + sourceOffset, (byte*)(dst + destinationOffset), numberOfBytes);
                }
            }
        }


        /// <summary>
        /// The ComplexF form of the complex-to-byte Copy, with the source offset in ComplexF
        /// elements and the destination offset in bytes.
        /// </summary>
        public static unsafe void Copy(ComplexF[] sourceArray, int sourceOffset, byte[] destinationArray, int destinationOffset, int numberOfBytes)
        {
            fixed (ComplexF* src = sourceArray)
            {
                fixed (byte* dst = destinationArray)
                {
                    InternalMemCopy((byte*)(src + sourceOffset), dst + destinationOffset, numberOfBytes);
                }
            }
        }


        /// <summary>
        /// The ComplexF form of the byte-to-complex Copy.
        /// </summary>
        public static unsafe void Copy(byte[] sourceArray, int sourceOffset, ComplexF[] destinationArray, int destinationOffset, int numberOfBytes)
        {
            fixed (byte* src = sourceArray)
            {
                fixed (ComplexF* dst = destinationArray)
                {
                    InternalMemCopy(src + sourceOffset, (byte*)(dst + destinationOffset), numberOfBytes);
                }
            }
        }


        /// <param name="length">only in byte unit.</param>
        internal static unsafe void InternalMemCopy(byte* sourcePointer, byte* destinationPointer, int length)
        {
            // Copies 16 bytes per iteration as four int moves. The while condition subtracts 16
            // each time, so afterwards length holds the remainder below 16.
            if (length >= 16)
            {
                do
                {
                    *((int*)destinationPointer) = *((int*)sourcePointer);
                    *((int*)(destinationPointer + 4)) = *((int*)(sourcePointer + 4));
                    *((int*)(destinationPointer + 8)) = *((int*)(sourcePointer + 8));
                    *((int*)(destinationPointer + 12)) = *((int*)(sourcePointer + 12));
                    destinationPointer += 16;
                    sourcePointer += 16;
                }
                while ((length -= 16) >= 16);
            }

            // The remainder is finished by testing its binary digits for 8, 4, 2 and 1 bytes, so
            // any tail takes at most four moves. Example: 27 bytes copy one 16-byte block and then
            // 8, 2 and 1.
            if (length > 0)
            {
                if ((length & 8) != 0)
                {
                    *((int*)destinationPointer) = *((int*)sourcePointer);
                    *((int*)(destinationPointer + 4)) = *((int*)(sourcePointer + 4));
                    destinationPointer += 8;
                    sourcePointer += 8;
                }

                if ((length & 4) != 0)
                {
                    *((int*)destinationPointer) = *((int*)sourcePointer);
                    destinationPointer += 4;
                    sourcePointer += 4;
                }

                if ((length & 2) != 0)
                {
                    *((short*)destinationPointer) = *((short*)sourcePointer);
                    destinationPointer += 2;
                    sourcePointer += 2;
                }

                if ((length & 1) != 0)
                {
                    *destinationPointer = *sourcePointer;
                    ++destinationPointer;
                    ++sourcePointer;
                }
            }
        }


        public static byte[] Compress(byte[] array)
        {
            // The GZipStream is created with leaveOpen false and closes the MemoryStream when
            // disposed. The gzip trailer is complete only after that dispose, and
            // MemoryStream.ToArray still works on a closed stream, so the bytes must be read after
            // the using block.
            MemoryStream outputStream = new MemoryStream();
            using (System.IO.Compression.GZipStream compressStream = new System.IO.Compression.GZipStream(
                   outputStream,
                   System.IO.Compression.CompressionMode.Compress, false))
            {
                compressStream.Write(array, 0, array.Length);
            }

            return outputStream.ToArray();
        }


        public static byte[] Decompress(byte[] array)
        {
            byte[] buffer = new byte[0];

            // Decompresses in 4096-byte chunks until Read returns 0. Disposing the GZipStream also
            // closes inputStream.
            MemoryStream inputStream = new MemoryStream(array);
            using (MemoryStream outputStream = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream compressStream = new System.IO.Compression.GZipStream(
                    inputStream,
                    System.IO.Compression.CompressionMode.Decompress, false))
                {
                    byte[] temp = new byte[4096];
                    int numberOfBytesRead;

                    while ((numberOfBytesRead = compressStream.Read(temp, 0, temp.Length)) != 0)
                    {
                        outputStream.Write(temp, 0, numberOfBytesRead);
                    }

                    buffer = outputStream.ToArray();
                }
            }

            return buffer;
        }


        public static void Compress(Stream inputStream, Stream outputStream)
        {
            // Defaults to rewinding both streams.
            Compress(inputStream, outputStream, true);
        }


        public static void Compress(Stream inputStream, Stream outputStream, bool zeroPositions)
        {
            // With zeroPositions set, the input is read from its start and the output is rewound
            // afterwards, which requires seekable streams. Otherwise both streams are used from
            // their current positions.
            if (zeroPositions)
            {
                inputStream.Position = 0;
            }

            // leaveOpen true keeps outputStream usable after the GZipStream is disposed. The
            // dispose at the end of the using block writes the gzip trailer, so the flush and
            // rewind must come after it.
            using (System.IO.Compression.GZipStream compressStream = new System.IO.Compression.GZipStream(
                outputStream,
                System.IO.Compression.CompressionMode.Compress,
                true))
            {
                byte[] temp = new byte[4096];
                int numberOfBytesRead;

                while ((numberOfBytesRead = inputStream.Read(temp, 0, temp.Length)) != 0)
                {
                    compressStream.Write(temp, 0, numberOfBytesRead);
                }
            }

            outputStream.Flush();

            if (zeroPositions)
            {
                outputStream.Position = 0;
            }
        }


        public static void Decompress(Stream inputStream, Stream outputStream)
        {
            // Defaults to rewinding both streams.
            Decompress(inputStream, outputStream, true);
        }


        public static void Decompress(Stream inputStream, Stream outputStream, bool zeroPositions)
        {
            // Mirrors Compress: the input is rewound first and the output rewound at the end, so
            // the caller can read the plain data immediately. leaveOpen true keeps inputStream
            // open.
            if (zeroPositions)
            {
                inputStream.Position = 0;
            }

            using (System.IO.Compression.GZipStream CompressStream = new System.IO.Compression.GZipStream(
                inputStream,
                System.IO.Compression.CompressionMode.Decompress,
                true))
            {
                byte[] temp = new byte[4096];
                int numberOfBytesRead;

                while ((numberOfBytesRead = CompressStream.Read(temp, 0, temp.Length)) != 0)
                {
                    outputStream.Write(temp, 0, numberOfBytesRead);
                }
            }

            outputStream.Flush();

            if (zeroPositions)
            {
                outputStream.Position = 0;
            }
        }


        public static void Compress(XDocument document, Stream outputStream)
        {
            // The document is written to memory first. Compress then rewinds that buffer, since
            // zeroPositions defaults to true, so it is read from the beginning, and it rewinds
            // outputStream too.
            using (MemoryStream memStremp = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memStremp))
                {
                    document.Save(writer);
                }

                // The XmlWriter's using block has ended by this point, so its buffered output has
                // been flushed into memStremp.
                Compress(memStremp, outputStream);
            }
        }


        public static XDocument Decompress(Stream inputStream)
        {
            XDocument result = null;

            using (Stream memoryStream = new MemoryStream())
            {
                // Decompress rewinds memoryStream to 0, which lets XmlReader read the XML from the
                // start.
                Decompress(inputStream, memoryStream);

                using (XmlReader xmlReader = XmlReader.Create(memoryStream))
                {
                    result = XDocument.Load(xmlReader);
                }
            }

            return result;
        }


        public static void Compress(XmlSerializer serializer, object settings, Stream outputStream)
        {
            using (MemoryStream xmlStream = new MemoryStream())
            {
                serializer.Serialize(xmlStream, settings);
                // The serialized XML is compressed from position 0, because Compress rewinds
                // xmlStream.
                Compress(xmlStream, outputStream);
            }
        }


        public static object Decompress(XmlSerializer serializer, Stream inputStream)
        {
            object settings = null;

            using (MemoryStream xmlStream = new MemoryStream())
            {
                // Decompress rewinds the decompressed stream before Deserialize reads it.
                Decompress(inputStream, xmlStream);
                settings = serializer.Deserialize(xmlStream);
            }

            return settings;
        }


        public static byte[] ToJson(object target, IEnumerable<Type> knownTypes = null)
        {
            // A null target yields an empty array rather than JSON text such as null.
            if (target == null)
            {
                return new byte[0];
            }

            // The serializer is built for target's runtime type, so members of a derived type are
            // written. knownTypes lists further types the data contract may contain.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(target.GetType(), knownTypes);
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, target);
                ms.Flush();
                // ToArray copies the whole buffer regardless of position, so the bytes are
                // complete even though writing left the position at the end.
                return ms.ToArray();
            }
        }


        /// <summary>
        /// 对data进行byte序列化，在byteOffset指定的偏移位置处开始序列化4个byte
        /// </summary>
        /// <param name="data"></param>
        /// <param name="byteOffset"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static unsafe int UnsafeWrite(byte[] data, int byteOffset, int value)
        {
            // The check keeps the four-byte write inside data.
            if (data == null || byteOffset < 0 || byteOffset + 4 > data.Length) throw new InvalidOperationException();

            // Reading the int through a byte pointer copies its bytes in the machine's own byte
            // order. The returned offset, byteOffset + 4, is where the next value can go, so 0
            // returns 4.
            byte* p = (byte*)(&value);
            for (int i = 0; i < 4; i++)
            {
                data[byteOffset + i] = *(p + i);
            }

            return byteOffset + 4;
        }


        /// <summary>
        /// The inverse of ToJson for a type known at compile time. The same knownTypes must be
        /// supplied when the data contains types not visible from T.
        /// </summary>
        public static T ParseJson<T>(byte[] bytes, IEnumerable<Type> knownTypes = null)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T), knownTypes);
                T result = (T)serializer.ReadObject(ms);
                return result;
            }
        }


        /// <summary>
        /// The non-generic form of ParseJson&lt;T&gt;, for a type chosen at run time; the caller
        /// casts the result.
        /// </summary>
        public static object ParseJson(byte[] bytes, Type type, IEnumerable<Type> knownTypes = null)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(type, knownTypes);
                object result = serializer.ReadObject(ms);
                return result;
            }
        }


        /// <summary>
        /// Points on the axes get fixed answers: (0,0) gives 0, ±imaginary gives ±90, negative real
        /// gives 180 and positive real gives 0. A negative real with an imaginary part of −0.0
        /// therefore also gives 180, where Atan2 would give −180.
        /// </summary>
        public static double ToPhaseInDegree(Complex value)
        {
            double angle;
            double dataReal = value.Real;
            double dataImag = value.Imaginary;

            if (dataReal == 0)
            {
                if (dataImag == 0)
                {
                    return 0;
                }
                if (dataImag < 0)
                {
                    return -90;
                }
                return 90;
            }
            else if (dataImag == 0)
            {
                if (dataReal < 0)
                    return 180;

                return 0;
            }
            else
            {
                // All other points use Atan2 converted to degrees, strictly between −180 and 180:
                // (1, 1) gives 45 and (−1, −1) gives −135.
                angle = ((System.Math.Atan2(dataImag, dataReal)) * 180.0 / System.Math.PI);
                return angle;
            }
        }


        /// <summary>
        /// Radian phase from the real and imaginary parts via Atan2(imag, real), within [−π, π];
        /// (0, 1) gives π/2.
        /// </summary>
        public static double ToPhaseInRad(double real, double imag)
        {
            return Math.Atan2(imag, real);
        }


        /// <summary>
        /// Adds or subtracts whole turns of 360 until the phase lies in (−180, 180]. 540 gives 180,
        /// and −180 also gives 180.
        /// </summary>
        public static double WrapPhase(double phase)
        {
            while (phase <= -180)
                phase += 360;
            while (phase > 180)
                phase -= 360;
            return phase;
        }


        /// <summary>
        /// Returns the magnitude sqrt(I² + Q²) of each sample, so (3, 4) gives 5. A null array
        /// gives an empty result instead of throwing.
        /// </summary>
        public static double[] GetPowerEnvelope(Complex[] IQ)
        {
            if (IQ == null) return new double[] { };

            int N = IQ.Length;
            double[] Env = new double[N];
            for (int i = 0; i < N; i++)
            {
                Env[i] = Math.Sqrt(IQ[i].Real * IQ[i].Real + IQ[i].Imaginary * IQ[i].Imaginary);
            }

            return Env;
        }
    }
}
