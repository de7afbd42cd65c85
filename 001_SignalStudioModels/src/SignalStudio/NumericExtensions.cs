/*
 * Numeric helpers for formatting values and keeping them in range. To<T> can round a value to a
 * number of decimals, then formats it through a DoubleConverter subclass with the invariant
 * culture. Clip, Clip1 and Round clamp to [min, max] and can snap to a step, but each one rounds
 * and handles the bounds differently. ToSingle narrows a double to float within fixed magnitude
 * limits. The float overloads widen to double and delegate.
 */
using System;
using System.ComponentModel;

namespace SignalStudio
{
    public static class NumericExtensions
    {
        /// <summary>
        /// 测试表明：在.Net core中对于超过负的最小值的会导致格式变换出错。FLT_MAX/FLT_MIN是C中定义的常量。
        /// </summary>
        private const double MY_FLT_MAX = 1e38;
        /// <summary>
        /// 测试表明：在.Net core中对于比负的最大值的会导致格式变换出错。
        /// </summary>
        private const double MY_FLT_MIN = 1e-37;

        /// <summary>
        /// 根据指定的转换器类型转换为字符串，转换区域为Invariant
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="decimation">小数点的位数。如果设置为0，不会使最后的数字输出为0。如果设置为负值，就不处理。</param>
        /// <returns></returns>
        public static string To<T>(this double value, int decimation = -1) where T : DoubleConverter, new()
        {
            double v = value;
            if(decimation>=0)
            {
                double p = Math.Pow(10, decimation);
                // Adding 0.5 before Floor rounds halves toward +infinity. With decimation 0, 2.5
                // gives floor(3.0) = 3 and -2.5 gives floor(-2.0) = -2.
                v = Math.Floor(value * p + 0.5) / p;
            }

            T t = new T();
            return t.ConvertToInvariantString(v);
        }

        /// <summary>
        /// 根据指定的转换器类型转换为字符串。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="decimation">小数点的位数。如果设置为0，不会使最后的数字输出为0。如果设置为负值，就不处理。</param>
        /// <returns></returns>
        public static string To<T>(this float value, int decimation = -1) where T : DoubleConverter, new()
        {
            // Widening to double keeps the float's binary value, so decimation applies exactly as
            // in the double overload.
            return ((double)value).To<T>(decimation);
        }

        /// <summary>
        /// 把浮点数移动到最小值和最大值之间。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static float Clip(this float data, float min, float max)
        {
            return data < min ? min : data > max ? max : data;
        }

        /// <summary>
        /// 把数值移到最小值和最大值之间。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="step">大于0起作用，四舍五入为step的整倍数。</param>
        /// <returns></returns>
        public static double Clip(this double data, double min, double max, double step = 0.0)
        {
            if (data < min)
            {
                return min;
            }
            if (data > max)
            {
                return max;
            }

            double rv = data;

            // The grid is multiples of step counted from zero, not from min, so the snapped value
            // is clamped again. With min 1, max 10 and step 4, data 1.5 gives n = floor(0.375 +
            // 0.5) = 0, so rv is 0 and is then raised to 1.
            if (step > 0)
            {
                double n = Math.Floor(data / step + 0.5);
                rv = step * n;
                rv = rv < min ? min : rv;
                rv = rv > max ? max : rv;
            }

            return rv;
        }

        /// <summary>
        /// 把数值移到最小值和最大值之间。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static double Clip1(this double data, double min, double max, double step)
        {
            // A negative step, or a step wider than max - min, is rejected before any clamping.
            if (step < 0 || step > (max - min))
            {
                throw new ArgumentOutOfRangeException("step");
            }

            data = data < min ? min : data;
            data = data > max ? max : data;

            double rv = data;

            if (step > 0)
            {
                double n = Math.Floor(data / step + 0.5);
                rv = step * n;
                // Only an overshoot above max is pulled back by one step. A snapped value below
                // min is returned as it is: min 1, max 10, step 4 and data 1.5 give 0.
                if (rv > max)
                {
                    rv -= step;
                }
            }

            return rv;
        }

        /// <summary>
        /// 把数值移到最小值和最大值之间。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="step">大于0起作用，按照到最小值(min)的距离尽量向上取整为step的整倍数。</param>
        /// <returns></returns>
        public static int Clip(this int data, int min, int max, int step = 0)
        {
            // Same step check as Clip1. A step of 0 leaves the value only clamped.
            if (step < 0 || step > (max - min))
            {
                throw new ArgumentOutOfRangeException("step");
            }

            data = data < min ? min : data;
            data = data > max ? max : data;

            int rv = data;

            if (step > 0)
            {
                // This grid is anchored at min and rounds up. With min 2, max 20 and step 5, data
                // 9 gives 7 / 5 = 1 with remainder 2, so n becomes 2 and the result is 12.
                int n = (data - min) / step;
                if (((data - min) % step) != 0)
                {
                    n++;
                }
                rv = step * n + min;

                // Rounding up can pass max. With the same min, max and step, data 20 gives 18 / 5
                // = 3 with remainder 3, so n = 4 and rv = 22, which is stepped back to 17.
                if (rv > max)
                {
                    rv -= step;
                }
                return rv;
            }

            return rv;
        }

        /// <summary>
        /// 四舍五入为step的整倍数。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public static double Round(this double data, double min, double max, double step)
        {
            if (step < 0 || step > (max - min))
            {
                throw new ArgumentOutOfRangeException("step");
            }

            data = data < min ? min : data;
            data = data > max ? max : data;

            double rv = data;

            if (step > 0)
            {
                // 用数学里的Round相减可能为0.999999999999998。
                double n = Math.Round(data / step);
                // Math.Round without a MidpointRounding argument rounds halves to even, so with
                // step 1, data 2.5 gives 2 and data 3.5 gives 4. The grid again counts from zero,
                // and only an overshoot above max is corrected.
                rv = step * n;
                if (rv > max)
                {
                    rv -= step;
                }
            }

            return rv;
        }

        /// <summary>
        /// 确保double转换为IEEE 754 Single precision时不会出错。
        /// C# float 32 type is 4 bytes.
        /// C double 64 type is 8 bytes.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static float ToSingle(this double value)
        {
            // Zero takes this branch and returns 0 through the lower-limit test. Magnitudes above
            // 1e38 are set to ±1e38, and magnitudes below 1e-37 become 0. NaN fails every
            // comparison, so it reaches the final cast unchanged.
            if (value >= 0)
            {
                if (value > MY_FLT_MAX)
                {
                    return (float)MY_FLT_MAX;
                }
                if (value < MY_FLT_MIN)
                {
                    return 0;
                }
            }
            else
            {
                if (value < -MY_FLT_MAX)
                {
                    return (float)-MY_FLT_MAX;
                }

                if (value > -MY_FLT_MIN)
                {
                    return 0;
                }
            }
            return (float)value;
        }
    }
}
