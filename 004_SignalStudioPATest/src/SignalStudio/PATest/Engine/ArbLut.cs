/*
 * Applies AM/AM and AM/PM lookup-table predistortion to a waveform. Run picks a lookup scale,
 * then, depending on LutApplyMode, calls ApplyAMPredistortion, ApplyPMPredistortion, or both in a
 * set order. It writes a SmallWaveform64 that carries the input's markers and header. Each Apply
 * method copies its mapping collection into a two-column array, sorts it by AMIn with m_SortTable,
 * and reads a value for every sample through Shape. Shape is a piecewise-linear interpolation that
 * holds the end values outside the table's range.
 */
using System;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio.PATest.Models;
using SignalStudio.Models;

namespace SignalStudio.PATest.Engine
{
    public class ArbLutPredistorter : LutPredistorter
    {
        
        public ArbLutPredistorter(IServiceProvider provider, LutTypeEnum lutType, LutApplyModeEnum lutApplyMode, IQLookUpTableModel table, double paInputPower)
            : base(provider, lutType, lutApplyMode, table, paInputPower)
        {
        }

        public override void Run(Connection connection = null)
        {
            // A scale of 1 leaves sample magnitudes unchanged for table lookup; only Absolute
            // tables rescale them.
            double _scale = 1;
            if (LutType == LutTypeEnum.Absolute)
            {
                // For Absolute tables the scale is a voltage derived from PAInputPower, multiplied
                // by the ratio of the waveform's peak magnitude to the square root of its Power().
                double _refAmount = Math.Sqrt(((SmallWaveform)this.Input).IQArray().Power());
                double _maxAmount = ((SmallWaveform)this.Input).IQArray().MaxMagnitude();
                double _relAmount = _maxAmount / _refAmount;
                // Treats PAInputPower as dBm. Dividing 10^(dBm/10) by 1000 gives watts, and
                // multiplying by 50 ohms and by 2 under the root gives sqrt(2PR), the peak
                // amplitude of a sine at that power. For 0 dBm this is sqrt(0.001*100) ≈ 0.316.
                double _tVRMS = Math.Sqrt(Math.Pow(10, PAInputPower / 10.0) / 1000.0 * 50 * 2);
                _scale = _tVRMS * _relAmount;
            }
            var _amAm = this.Table.AmAm;
            var _amPm = this.Table.AmPm;
            var _wfmIn = ((SmallWaveform)this.Input).IQArray();
            Complex[] _wfmOut = null;
            if (LutApplyMode == LutApplyModeEnum.AmamOnly)
            {
                _wfmOut = this.ApplyAMPredistortion(_wfmIn, _amAm, _scale);
            }
            else if (LutApplyMode == LutApplyModeEnum.AmpmOnly)
            {
                _wfmOut = this.ApplyPMPredistortion(_wfmIn, _amPm, _scale);
            }
            else if (LutApplyMode == LutApplyModeEnum.AmamThenAmpm)
            {
                // In the Absolute case the AM/AM result is rescaled to a peak magnitude of 1
                // before the AM/PM pass, which then looks up with scale 1. A zero peak skips the
                // division.
                var _wfmTmp = this.ApplyAMPredistortion(_wfmIn, _amAm, _scale);
                if (LutType == LutTypeEnum.Absolute)
                {
                    double _max = _wfmTmp.MaxMagnitude();
                    if (_max > 0)
                    {
                        for (int i = 0; i < _wfmTmp.Length; i++)
                        {
                            _wfmTmp[i].Real /= _max;
                            _wfmTmp[i].Imaginary /= _max;
                        }
                    }
                }
                _wfmOut = this.ApplyPMPredistortion(_wfmTmp, _amPm, 1);
            }
            else if (LutApplyMode == LutApplyModeEnum.AmpmThenAmam)
            {
                // The AM/PM pass only rotates phase and keeps magnitudes, so the AM/AM pass looks
                // up the same scaled magnitudes.
                var _wfmTmp = this.ApplyPMPredistortion(_wfmIn, _amPm, _scale);
                _wfmOut = this.ApplyAMPredistortion(_wfmTmp, _amAm, _scale);
            }
            this.Output = new SmallWaveform64(_wfmOut, ((SmallWaveform)this.Input).MarkerArray());
            this.Output.CopyHeaderFrom(this.Input);
        }

        /// <summary>
        /// Rebuilds each sample with magnitude Shape(|s|*scale) from the AM/AM table and its
        /// original phase. A null or empty input or table throws ArgumentNullException.
        /// </summary>
        private Complex[] ApplyAMPredistortion(Complex[] src,
            ModelCollection<AmamMapping> lutTable, double scale)
            
        {
            if ((src == null) || (src.Length == 0))
            {
                throw new ArgumentNullException();
            }            
            if ((lutTable == null) || (lutTable.Count == 0))
            {
                throw new ArgumentNullException();
            }
            Complex[] _output = new Complex[src.Length];
            double[,] _table;
            int _length = lutTable.Count;
            _table = new double[_length, 2];
            for (int i = 0; i < _length; i++)
            {
                _table[i, 0] = lutTable[i].AMIn;
                _table[i, 1] = lutTable[i].AMOut;
            }
            m_SortTable(ref _table);

            // After sorting, the last row holds the largest AMIn, and scale is capped at it; for
            // example, scale 3 with a top AMIn of 1.2 becomes 1.2.
            double _max = _table[_length - 1, 0];
            if (scale > _max)
            {
                scale = _max;
            }
            for (int i = 0; i < src.Length; i++)
            {
                double _thisFact = Shape(src[i].Magnitude * scale, _table);
                double _thisPhase = src[i].Phase;
                _output[i].Real = _thisFact * Math.Cos(_thisPhase);
                _output[i].Imaginary = _thisFact * Math.Sin(_thisPhase);
            }
            return _output;
        }

        /// <summary>
        /// Keeps each sample's magnitude and adds the AM/PM phase interpolated at |s|*scale. PMOut
        /// is taken in degrees and converted to radians, and here the scale is not capped.
        /// </summary>
        private Complex[] ApplyPMPredistortion(Complex[] src,
            ModelCollection<AmpmMapping> lutTable, double scale)
        {
            if ((src == null) || (src.Length == 0))
            {
                throw new ArgumentNullException();
            }
            if ((lutTable == null) || (lutTable.Count == 0))
            {
                throw new ArgumentNullException();
            }
            Complex[] _output = new Complex[src.Length];
            double[,] _table;
            int _length = lutTable.Count;
            double _d2r = Math.PI / 180.0;
            _table = new double[_length, 2];
            for (int i = 0; i < _length; i++)
            {
                _table[i, 0] = lutTable[i].AMIn;
                _table[i, 1] = lutTable[i].PMOut * _d2r;
            }
            m_SortTable(ref _table);

            for (int i = 0; i < src.Length; i++)
            {
                double _thisFact = src[i].Magnitude;
                double _thisPhase = src[i].Phase + Shape(_thisFact * scale, _table);
                _output[i].Real = _thisFact * Math.Cos(_thisPhase);
                _output[i].Imaginary = _thisFact * Math.Sin(_thisPhase);
            }
            return _output;
        }
        
        /// <summary>
        /// Sorts rows ascending by column 0, moving both columns together. Each swap of an
        /// out-of-order neighbour pair restarts the scan from the top, and _done records that a
        /// swap happened. The loop ends after a pass with no swaps. Equal keys are never swapped,
        /// so rows with duplicate AMIn keep their order.
        /// </summary>
        private static void m_SortTable(ref double[,] table)
        {
            bool _done = true;
            int _length = table.GetLength(0);
            while (_done)
            {
                _done = false;
                for (int idx = 0; idx < _length - 1; idx++)
                {
                    if (table[idx, 0] > table[idx + 1, 0])
                    {
                        double _tmpX = table[idx, 0];
                        double _tmpY = table[idx, 1];
                        table[idx, 0] = table[idx + 1, 0];
                        table[idx, 1] = table[idx + 1, 1];
                        table[idx + 1, 0] = _tmpX;
                        table[idx + 1, 1] = _tmpY;
                        _done = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the column-1 value at x by linear interpolation over a table sorted by column 0.
        /// An x at or above the last key returns the last row's output, and one below the first key
        /// returns the first row's output. With rows (0,0), (0.5,0.4), (1,1) and x = 0.75, the walk
        /// stops at row 1 and gives 0.4 + 0.25*0.6/0.5 = 0.7.
        /// </summary>
        private double Shape(double x, double[,] table)
        {
            
            int _pos = table.GetLength(0) - 1;
            bool _flag = false;
            double y = table[_pos, 1];
            if (x < table[_pos, 0])
            {
                // Walking down from the top, every earlier step had x below _xtop, so when x > _x
                // the bracket _x < x < _xtop holds and the divisor is positive.
                while (_pos > 0 && (!_flag))
                {
                    try
                    {
                        _pos--;
                        double _x = table[_pos, 0];
                        if (x == _x)
                        {
                            y = table[_pos, 1];
                            _flag = true;
                        }
                        else if (x > _x)
                        {
                            double _xtop = table[_pos + 1, 0];
                            double _ybot = table[_pos, 1];
                            double _ytop = table[_pos + 1, 1];
                            y = _ybot + ((x - _x) * (_ytop - _ybot) / (_xtop - _x));
                            _flag = true;
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        y = table[0, 1];
                    }

                }
                if (!_flag)
                {
                    y = table[0, 1];
                }
            }
            return y;
        }
    }
}
