/*
 * Holds one adjacent channel power result: carrier powers, one channel entry, six offset entries
 * with lower and upper powers, a spectrum trace and the sweep settings, raising change
 * notifications on most properties. Results arrive three ways: ParseResult splits comma-separated
 * text replies into numbers and passes them to AcpChannelResult, AcpOffsetResult and
 * AcpTraceResult, while the two ParseFcpResult overloads decode binary buffers with BitConverter.
 * Copy moves another instance's values into this instance's existing channel and offset objects
 * instead of swapping the arrays, so subscribers to those objects keep receiving updates. Parsers
 * index into the arrays built by the constructor.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace SignalStudio.PATest.Measurement.ACP
{
    /// <summary>
    /// Adjacent Channel Power measurement result
    /// </summary>
    public class AcpMeasurmentResult : INotifyPropertyChanged
    {

        /// <summary>
        /// Sizes ChannelResult; with one entry, AcpChannelResult.ParseResult reads only elements 0
        /// and 1 of the second text reply, and the fast parsers write only ChannelResult[0].
        /// </summary>
        const int MaxChannelCount = 1;
        /// <summary>
        /// The max offset count of GSM
        /// </summary>
        const int MaxOffsetCount = 6;

        /// <summary>
        /// Implements INotifyPropertyChanged interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property Changed
        /// </summary>
        /// <param name="propertyName">the name of the changed property</param>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Pre-fills both arrays with default objects, whose powers start at 999, so every parse
        /// path and Copy can write into ChannelResult[i] and Offset[i] without null checks.
        /// </summary>
        public AcpMeasurmentResult()
        {
            ChannelResult = new AcpChannelResult[MaxChannelCount];
            Offset = new AcpOffsetResult[MaxOffsetCount];

            for (int i = 0; i < MaxChannelCount; i++)
            {
                ChannelResult[i] = new AcpChannelResult();
            }

            for (int i = 0; i < MaxOffsetCount; i++)
            {
                Offset[i] = new AcpOffsetResult();
            }
            IsNew = true;
        }

        /// <summary>
        /// cope results from measurement 
        /// </summary>
        /// <param name="src">source data</param>
        public void Copy(AcpMeasurmentResult src)
        {
            // A null source leaves every value and notification untouched.
            if(src == null)
            return;

            // The flags are taken from the source as they are, so a copy is only marked new if the
            // source was.
            IsResultsValid = src.IsResultsValid;
            AdcOverRange = src.AdcOverRange;
            IsNew = src.IsNew;
            CenterFreq = src.CenterFreq;
            Span = src.Span;
            Ref = src.Ref;
            CenterFreq = src.CenterFreq;
            RBW = src.RBW;
            VBW = src.VBW;
            SweepTime = src.SweepTime;


            TotalCarrierPower = src.TotalCarrierPower;
            ReferenceCarrierPower = src.ReferenceCarrierPower;

            //copy channel result
            for (int i = 0; i < src.ChannelResult.Length; i++)
            {
                // The loops run to the source's array lengths, so the source arrays must be no
                // longer than this instance's; two instances built by this constructor always
                // match (1 channel, 6 offsets).
                ChannelResult[i].ChannelAbsolutePower = src.ChannelResult[i].ChannelAbsolutePower;
                ChannelResult[i].ChannelRelativePower = src.ChannelResult[i].ChannelRelativePower;
            }
            //copy offsets results
            for (int i = 0; i < src.Offset.Length; i++)
            {
                // Each value goes through its property setter, so every copied field raises its
                // own PropertyChanged on the existing offset object.
                Offset[i].LowerOffsetAbsoluteLimitResult = src.Offset[i].LowerOffsetAbsoluteLimitResult;
                Offset[i].LowerOffsetAbsolutePower = src.Offset[i].LowerOffsetAbsolutePower;
                Offset[i].LowerOffsetRelativeLimitResult = src.Offset[i].LowerOffsetRelativeLimitResult;
                Offset[i].LowerOffsetRelativePower = src.Offset[i].LowerOffsetRelativePower;
                Offset[i].UpperOffsetAbsoluteLimitResult = src.Offset[i].UpperOffsetAbsoluteLimitResult;
                Offset[i].UpperOffsetAbsolutePower = src.Offset[i].UpperOffsetAbsolutePower;
                Offset[i].UpperOffsetRelativeLimitResult = src.Offset[i].UpperOffsetRelativeLimitResult;
                Offset[i].UpperOffsetRelativePower = src.Offset[i].UpperOffsetRelativePower;
            }

            //copy spectrum results
            SpectrumTrace.ValidTrace = src.SpectrumTrace.ValidTrace;
            // Data is copied only when the trace is flagged valid and has data; Count() enumerates
            // the source once, and Take then wraps that same sequence lazily.
            if (SpectrumTrace.ValidTrace && src.SpectrumTrace.TraceData != null)
            {
                SpectrumTrace.TraceData = src.SpectrumTrace.TraceData.Take(src.SpectrumTrace.TraceData.Count());
            }
            else
            {
                // An invalid or missing source trace leaves TraceData null while ValidTrace keeps
                // the copied flag.
                SpectrumTrace.TraceData = null;
            }
        }

        /// <summary>
        /// parse Result For GSM type
        /// </summary>
        /// <param name="ACP_1_result">the result or string  of ACP:Measure? command</param>
        /// <param name="ACP_2_result">the result or string of ACP:GSM:MScurve? command</param>
        /// <param name="ACP_3_result">the result or string of ACP:GSM:MScurve:SCheck? command</param>
        /// <param name="ACP_4_result">the result or string of ACP:SPECtrum:DATA? command</param>
        /// <param name="centerFreq">the center frequency</param>
        /// <param name="span">the span</param>
        public void ParseResult(string ACP_1_result, string ACP_2_result, string ACP_3_result, string ACP_4_result, string ACP_7_result, double centerFreq,
            double span, double refValue, double rbw, double vbw, double st)
        {
            // Only the first and third replies are checked here; a null second or seventh reply
            // fails at its Split call below.
            if (string.IsNullOrEmpty(ACP_1_result) || string.IsNullOrEmpty(ACP_3_result))
            {
                throw new ArgumentNullException("ACP result is not valid");
            }
            // Empty tokens are dropped, so a reply such as "1.5,,2" yields two values, not three.
            string[] strResults1 = ACP_1_result.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            string[] strResults2 = ACP_2_result.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            string[] strResults3 = ACP_3_result.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            string[] strResults7 = ACP_7_result.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (strResults1 == null  || strResults3 == null || strResults7 == null)
            {
                throw new ArgumentException("ACP result is not valid");
            }

            //first command result
            double[] doubleResults1 = new double[strResults1.Length];
            double[] doubleResults2 = new double[strResults2.Length];
            double[] doubleResults3 = new double[strResults3.Length];
            double[] doubleResults4 = new double[strResults7.Length];
            // Each token is parsed with the invariant culture, so '.' is the decimal mark on any
            // locale; a non-numeric token throws FormatException before any property has been
            // changed.
            int i = 0;
            foreach (string s in strResults1)
            {
                doubleResults1[i] = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                i++;
            }
            //second command result
            i = 0;
            foreach (string s in strResults2)
            {
                doubleResults2[i] = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                i++;
            }
            //third command result
            i = 0;
            foreach (string s in strResults3)
            {
                doubleResults3[i] = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                i++;
            }
            //forth command result
            i = 0;
            foreach (string s in strResults7)
            {
                doubleResults4[i] = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                i++;
            }

            //check whether omitting channel 
            if(doubleResults1.Length == 3)
            {
                // A three-value first reply sets both carrier powers to its first value; any other
                // length takes element 1 as total and element 3 as reference, e.g. "a,b,c,d" gives
                // total b and reference d, so a reply of one, two or four-minus values other than
                // three throws IndexOutOfRangeException.
                TotalCarrierPower = doubleResults1[0];
                ReferenceCarrierPower = doubleResults1[0];
            }
            else
            {
                TotalCarrierPower = doubleResults1[1];
                ReferenceCarrierPower = doubleResults1[3];
            }
         
            // Channel i reads elements 2i and 2i+1 of the second reply as relative then absolute
            // power.
            for (i = 0; i < MaxChannelCount; i++)
            {
                //refresh channel power
                ChannelResult[i].ParseResult(doubleResults2, i);
            }

            // Offset i reads elements 24+4i to 27+4i of the second reply and 4i to 4i+3 of the
            // third; for i = 5 that reaches element 47 and 23, so the replies need at least 48 and
            // 24 values.
            for (i = 0; i < MaxOffsetCount; i++)
            {
                //refresh offsets powers and limit results
                Offset[i].ParseResult(doubleResults2, i, doubleResults3);
            }
            //parse spectrum
            if (!string.IsNullOrEmpty(ACP_4_result))
            {
                // The text trace gets frequencies starting at 0 spaced span divided by point
                // count, e.g. span 1000000 over 100 points gives 0, 10000, ..., 990000.
                SpectrumTrace.ParseResult(ACP_4_result, centerFreq, span); 
            }
            else
            {
                // An empty spectrum reply swaps in a fresh trace with ValidTrace false and null
                // data, raising SpectrumTrace change.
                SpectrumTrace = new AcpTraceResult();
            }

            this.Span = span;
            this.Ref = refValue;
            this.CenterFreq = centerFreq;
            this.RBW = rbw;
            this.VBW = vbw;
            this.SweepTime = st;
            // results are valid
            this.IsResultsValid = true;
            // Marks the result as freshly parsed; nothing in this class clears the flag.
            this.IsNew = true;
        }

        /// <summary>
        /// Auto ACP Demo foe Peak Power or Rms Power Trigger
        /// </summary>
        public void ParseFcpResult(byte[] totalResult, bool includePowerSpectrum, double centerFreq)
        {
            // An empty buffer is rejected the same way as a null one.
            if (totalResult == null || totalResult.Length < 1)
            {
                throw new ArgumentNullException("Fast channel power result is invalid.");
            }

            if(!includePowerSpectrum)
            {
                // Without a spectrum the buffer is just a run of 4-byte floats; leftover bytes
                // past a multiple of 4 are ignored, and a 1 to 3 byte buffer gives zero powers and
                // throws.
                int startIndex = 0;
                int powerCount = totalResult.Length / 4;
                if (powerCount <= 0)
                {
                    throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                }
                float[] powers = new float[powerCount];
                for (int j = 0; j < powerCount; j++)
                {
                    // BitConverter reads in the machine's byte order.
                    powers[j] = BitConverter.ToSingle(totalResult, startIndex);
                    startIndex += 4;
                }
                // Powers are laid out farthest lower offset first, carrier in the middle, farthest
                // upper last. With 5 floats numOffset is 2: powers[2] is the carrier, powers[1]
                // and powers[0] go to Offset[0] and Offset[1] lower, powers[3] and powers[4] to
                // Offset[0] and Offset[1] upper. More than 13 floats would address beyond the six
                // offsets; with an even count the last float is unused.
                int numOffset = (powers.Length - 1) / 2;

                TotalCarrierPower = powers[numOffset];
                ChannelResult[0].ChannelAbsolutePower = powers[numOffset];

                for (int j = -numOffset; j <= numOffset; j++)
                {
                    if (j < 0)
                    {
                        Offset[-1 * j - 1].LowerOffsetAbsolutePower = powers[j + numOffset];
                        // Relative power is the offset's absolute power minus the carrier power
                        // just stored.
                        Offset[-1 * j - 1].LowerOffsetRelativePower =
                            powers[j + numOffset] - TotalCarrierPower;
                    }
                    else if (j > 0)
                    {
                        Offset[j - 1].UpperOffsetAbsolutePower = powers[j + numOffset];
                        Offset[j - 1].UpperOffsetRelativePower =
                            powers[j + numOffset] - TotalCarrierPower;
                    }
                }
                // Without a spectrum, Ref goes to 0 and Span back to its unset MinValue, and an
                // empty trace replaces the old one; RBW, VBW and SweepTime keep their previous
                // values.
                this.Ref = 0;
                this.CenterFreq = centerFreq;
                this.Span = double.MinValue;
                this.SpectrumTrace = new AcpTraceResult();
                this.IsResultsValid = true;
            }
            else
            {
                double[] traceData = null;
                double[] freqData = null;
                int tracePoints = 0;
                double intervalFreq = 0;
                int primeStartIndex = 0;
                // Spectrum buffer layout: int32 band count N, N floats of band power, int16
                // overrange flag, int32 point count M, double start frequency, double point
                // interval, then M floats of trace. For N = 3 and M = 100 that is 4+12+2+4+8+8+400
                // = 438 bytes.
                int primeSpecSize = BitConverter.ToInt32(totalResult, primeStartIndex);
                primeStartIndex += 4;
                if (primeSpecSize <= 0)
                {
                    throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                }
                float[] primeSpecPowers = new float[primeSpecSize];
                for (int j = 0; j < primeSpecSize; j++)
                {
                    primeSpecPowers[j] = BitConverter.ToSingle(totalResult, primeStartIndex);
                    primeStartIndex += 4;
                }

                //overrange
                Int16 adcOverRange = BitConverter.ToInt16(totalResult, primeStartIndex);
                primeStartIndex += 2;
                // Any positive flag value counts as overrange.
                this.AdcOverRange = adcOverRange > 0;

                //start freq
                int primeSpecCount = BitConverter.ToInt32(totalResult, primeStartIndex);
                primeStartIndex += 4;
                if (primeSpecCount <= 0)
                {
                    throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                }
                double tmpFreq = BitConverter.ToDouble(totalResult, primeStartIndex);
                primeStartIndex += 8;
                double tmpInterval = BitConverter.ToDouble(totalResult, primeStartIndex);
                primeStartIndex += 8;

                traceData = new double[primeSpecCount];
                freqData = new double[primeSpecCount];
                double maxPower = double.MinValue;
                for (int j = 0; j < primeSpecCount; j++)
                {
                    traceData[j] = BitConverter.ToSingle(totalResult, primeStartIndex);
                    // Frequencies start at intervalFreq, which is 0 here, so an interval of 1000
                    // gives 0, 1000, 2000 and so on.
                    freqData[j] = intervalFreq + tmpInterval * j;
                    // Tracks the peak trace value for Ref below.
                    if (traceData[j] > maxPower)
                        maxPower = traceData[j];
                    primeStartIndex += 4;
                }
                tracePoints += primeSpecCount;
                // After the loop intervalFreq is the covered width, e.g. 100 points at 1000 gives
                // 100000, which becomes Span.
                intervalFreq += tmpInterval * primeSpecCount;

                // Band powers map to carrier and offsets exactly as in the no-spectrum branch
                // above.
                int numOffset = (primeSpecPowers.Length - 1) / 2;

                TotalCarrierPower = primeSpecPowers[numOffset];
                ChannelResult[0].ChannelAbsolutePower = primeSpecPowers[numOffset];

                for (int j = -numOffset; j <= numOffset; j++)
                {
                    if (j < 0)
                    {
                        Offset[-1 * j - 1].LowerOffsetAbsolutePower = primeSpecPowers[j + numOffset];
                        Offset[-1 * j - 1].LowerOffsetRelativePower =
                            primeSpecPowers[j + numOffset] - TotalCarrierPower;
                    }
                    else if (j > 0)
                    {
                        Offset[j - 1].UpperOffsetAbsolutePower =  primeSpecPowers[j + numOffset];
                        Offset[j - 1].UpperOffsetRelativePower =
                            primeSpecPowers[j + numOffset] - TotalCarrierPower ;
                    }
                }
                // Ref sits 10 above the peak; maxPower stays MinValue only if no point compared
                // greater, such as all NaN, and then Ref is 0.
                double tmpRef = (maxPower == double.MinValue) ? 0 : (maxPower + 10);
                this.Ref = tmpRef;
                this.CenterFreq = centerFreq;
                this.Span = intervalFreq;
                //parse the prime spectrum
                this.SpectrumTrace.ParseResult(traceData, freqData);
                this.IsResultsValid = true;
            }
            this.IsNew = true;
        }

        /// <summary>
        /// Takes one buffer per channel ordered farthest lower offset first, carrier in the middle,
        /// farthest upper last; totalBands holds the bandwidth of each buffer in the same order.
        /// </summary>
        public void ParseFcpResult(byte[][] totalResult, bool includePowerSpectrum, double[] totalBands, double centerFreq)
        {
            if (totalResult == null || totalResult.Length < 1)
            {
                throw new ArgumentNullException("Fast channel power result is invalid.");
            }

            if (!includePowerSpectrum)
            {
                // With 5 buffers nCell is 2, so i runs from -2 to 2 and buffer i+2 is read; i = 0
                // is the carrier.
                int nCell = (totalResult.Length - 1) / 2;
                for (int i = -nCell; i <= nCell; i++)
                {
                    // The message names the failing buffer, e.g. i = -2 gives "Left 2Channel" and
                    // i = 0 gives "CarrierChannel".
                    if (totalResult[i + nCell] == null || totalResult[i + nCell].Length < 4)
                    {
                        string nCellStr = (i == 0) ? "Carrier" : ((i < 0) ? "Left " + (-i).ToString() :
                            "Right " + i.ToString());
                        nCellStr += "Channel";
                        throw new ArgumentNullException(string.Format("Fast channel power result is invalid in {0}.", nCellStr));
                    }

                    int startIndex = 0;
                    int powerCount = totalResult[i + nCell].Length / 4;
                    if (powerCount <= 0)
                    {
                        throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                    }
                    float[] powers = new float[powerCount];
                    for (int j = 0; j < powerCount; j++)
                    {
                        powers[j] = BitConverter.ToSingle(totalResult[i + nCell], startIndex);
                        startIndex += 4;
                    }
                    if (i < 0)
                    {
                        // Each buffer contributes only its middle float, powers[powerCount/2]:
                        // index 1 of 3 floats, index 2 of 4.
                        Offset[-1 * i - 1].LowerOffsetAbsolutePower = powers[powerCount / 2];
                    }
                    else if (i == 0)
                    {
                        TotalCarrierPower = powers[powerCount / 2];
                        ChannelResult[i].ChannelAbsolutePower = powers[powerCount / 2];
                    }
                    else
                    {
                        Offset[i - 1].UpperOffsetAbsolutePower = powers[powerCount / 2];
                    }
                }
                // Relative powers need a second pass because the lower buffers are read before the
                // carrier buffer; computing them in the first loop would subtract a stale
                // TotalCarrierPower.
                for (int i = -nCell; i <= nCell; i++)
                {
                    if (i < 0)
                    {
                        Offset[-1 * i - 1].LowerOffsetRelativePower =
                            Offset[-1 * i - 1].LowerOffsetAbsolutePower - TotalCarrierPower;
                    }
                    else if (i != 0)
                    {
                        Offset[i - 1].UpperOffsetRelativePower =
                            Offset[i - 1].UpperOffsetAbsolutePower - TotalCarrierPower;
                    }
                }
                //no prime spectrum valid
                    this.Ref = 0;
                    // Leaves the same no-spectrum state as the single-buffer overload.
                    this.CenterFreq = centerFreq;
                    this.Span = double.MinValue;
                    this.SpectrumTrace = new AcpTraceResult();
                    this.IsResultsValid = true;
            }
            else
            {
                // Overrange is ORed across all buffers, so one flagged buffer marks the whole
                // result.
                bool adcOverRange=false;
                int nCell = (totalResult.Length - 1) / 2;
                // Each buffer's trimmed trace is kept separately and joined in buffer order after
                // the loop.
                double[][] traceDatas = new double[totalResult.Length][];
                double[][] freqDatas = new double[totalResult.Length][];
                int tracePoints = 0;
                // Running frequency origin: each buffer's axis starts at the sum of the bandwidths
                // before it, and the final sum becomes Span.
                double intervalFreq = 0;
                double maxPower = double.MinValue;
                for (int i = -nCell; i <= nCell; i++)
                {
                    if (totalResult[i + nCell] == null || totalResult[i + nCell].Length < 4)
                    {
                        string nCellStr = (i == 0) ? "Carrier" : ((i < 0) ? "Left " + (-i).ToString() :
                            "Right " + i.ToString());
                        nCellStr += "Channel";
                        throw new ArgumentNullException(string.Format("Fast channel power result is invalid in {0}.", nCellStr));
                    }

                    //parse prime spectrum

                    int primeStartIndex = 0;
                    // Each buffer has the same header and trace layout as the single-buffer
                    // spectrum format.
                    int primeSpecSize = BitConverter.ToInt32(totalResult[i + nCell], primeStartIndex);
                    primeStartIndex += 4;
                    if (primeSpecSize <= 0)
                    {
                        throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                    }
                    float[] primeSpecPowers = new float[primeSpecSize];
                    for (int j = 0; j < primeSpecSize; j++)
                    {
                        primeSpecPowers[j] = BitConverter.ToSingle(totalResult[i + nCell], primeStartIndex);
                        primeStartIndex += 4;
                    }

                    //overrange
                    Int16 tmpOverRange = BitConverter.ToInt16(totalResult[i + nCell], primeStartIndex);
                    primeStartIndex += 2;
                    adcOverRange = adcOverRange || (tmpOverRange>0);

                    //start freq
                    int primeSpecCount = BitConverter.ToInt32(totalResult[i + nCell], primeStartIndex);
                    primeStartIndex += 4;
                    if (primeSpecCount <= 0)
                    {
                        throw new ArgumentNullException(string.Format("Fast channel power result parse error."));
                    }
                    double tmpFreq = BitConverter.ToDouble(totalResult[i + nCell], primeStartIndex);
                    primeStartIndex += 8;
                    double tmpInterval = BitConverter.ToDouble(totalResult[i + nCell], primeStartIndex);
                    primeStartIndex += 8;

                    // Trims trace points outside the band: trueStart = floor((|start| - BW/2) /
                    // ((M-1)*interval) * M) and trueEnd likewise from the last point's frequency.
                    // With M = 121, interval 1000, start -60000 and BW 100000, the step is 120000,
                    // the end is 60000, and both trims are floor(10000/120000*121) = 10.
                    int trueStart = 0, trueEnd = 0;
                    //channel bandwidth
                    double primeSpecBW = totalBands[i + nCell];
                    //acutal freq =  spec freq + leftoffset
                    double leftoffset = tmpFreq;
                    //freq Step
                    double freqstep = (primeSpecCount -1)* tmpInterval;
                    //+BW start freq
                    trueStart = (int)Math.Floor((Math.Abs(leftoffset) - primeSpecBW / 2) / freqstep * primeSpecCount);
                    //+BW end freq
                    trueEnd = (int)Math.Floor((Math.Abs(leftoffset + (primeSpecCount-1) *tmpInterval) - primeSpecBW / 2) / freqstep * primeSpecCount);
                    // Keeps M minus both trims points, 101 in the example above.
                    traceDatas[i + nCell] = new double[primeSpecCount - trueStart - trueEnd];
                    freqDatas[i + nCell] = new double[primeSpecCount - trueStart - trueEnd];
                    
                    //ignore false spec
                    primeStartIndex += 4 * trueStart;

                    // Reading starts after the trueStart skipped floats and stops before the
                    // trueEnd ones, which are stepped over afterwards.
                    for (int j = 0; j < primeSpecCount - trueEnd- trueStart; j++)
                    {
                        traceDatas[i + nCell][j] = BitConverter.ToSingle(totalResult[i + nCell], primeStartIndex);
                        // Frequencies continue from the previous bands at this buffer's own
                        // spacing; with 100000-wide bands the second buffer starts at 100000.
                        freqDatas[i + nCell][j] = intervalFreq + tmpInterval * j;
                        if (maxPower < traceDatas[i + nCell][j])
                            maxPower = traceDatas[i + nCell][j];
                        primeStartIndex += 4;
                    }

                    //ignore false spec
                    primeStartIndex += 4 * trueEnd;

                    // Counts kept points to size the joined arrays.
                    tracePoints += traceDatas[i + nCell].Length;
                    // Advances by the configured bandwidth, not by kept points times interval, so
                    // the axis stays aligned per band.
                    intervalFreq += primeSpecBW;

                    if (i < 0)
                    {
                        // Uses the middle band power, e.g. element 1 when three are sent.
                        Offset[-1 * i - 1].LowerOffsetAbsolutePower = primeSpecPowers[primeSpecSize / 2];
                    }
                    else if (i == 0)
                    {
                        TotalCarrierPower = primeSpecPowers[primeSpecSize / 2];
                        ChannelResult[i].ChannelAbsolutePower = primeSpecPowers[primeSpecSize / 2];
                    }
                    else
                    {
                        Offset[i - 1].UpperOffsetAbsolutePower = primeSpecPowers[primeSpecSize / 2];
                    }
                }
                // Second pass for the same reason as in the no-spectrum branch: the carrier is
                // known only after its buffer is read.
                for (int i = -nCell; i <= nCell; i++)
                {
                    if (i < 0)
                    {
                        Offset[-1 * i - 1].LowerOffsetRelativePower =
                            Offset[-1 * i - 1].LowerOffsetAbsolutePower - TotalCarrierPower;
                    }
                    else if (i != 0)
                    {
                        Offset[i - 1].UpperOffsetRelativePower =
                            Offset[i - 1].UpperOffsetAbsolutePower - TotalCarrierPower;
                    }
                }
                // Joins the per-buffer traces from farthest lower to farthest upper into one
                // continuous trace.
                double[] tmpTraceDatas = new double[tracePoints];
                double[] tmpFreqDatas = new double[tracePoints];
                int k = 0;
                for (int i = 0; i < traceDatas.Length; i++)
                {
                    Array.Copy(traceDatas[i], 0, tmpTraceDatas, k, traceDatas[i].Length);
                    Array.Copy(freqDatas[i], 0, tmpFreqDatas, k, freqDatas[i].Length);
                    k += traceDatas[i].Length;
                }

                this.AdcOverRange = adcOverRange;
                // Ref is 10 above the peak of all kept points, or 0 if none compared greater.
                double tmpRef = (maxPower == double.MinValue) ? 0 : (maxPower + 10);
                this.Ref = tmpRef;
                this.CenterFreq = centerFreq;
                // Span is the sum of all bandwidths, e.g. five bands of 100000 give 500000.
                this.Span = intervalFreq;

                // Updates the existing trace object in place, as in the single-buffer overload.
                this.SpectrumTrace.ParseResult(tmpTraceDatas, tmpFreqDatas);
            }
            // Both branches end with the result marked valid and new.
            this.IsResultsValid = true;
            this.IsNew = true;
        }

        //Flag of OverRange
        private bool adcOverrange;
        /// <summary>
        /// Set only by the fast spectrum parsers and Copy; the text parser leaves it unchanged.
        /// </summary>
        public bool AdcOverRange
        {
            get
            {
                return adcOverrange;
            }

            set
            {
                adcOverrange = value;
                OnPropertyChanged("AdcOverRange");
            }
        }

        /// <summary>
        /// MinValue marks an unset span; the fast parsers without a spectrum set it back to
        /// MinValue.
        /// </summary>
        private double span = Double.MinValue;
        /// <summary>
        /// the measurement span.
        /// </summary>
        public double Span
        {
            get { return span; }
            set { span = value; OnPropertyChanged("Span"); }
        }


        /// <summary>
        /// Defaults to 0 and is set to 0 by the fast parsers without a spectrum.
        /// </summary>
        private double refvalue;
        /// <summary>
        /// The top line of the measurement screen.
        /// </summary>
        public double Ref
        {
            get { return refvalue; }
            set { refvalue = value; OnPropertyChanged("Ref"); }
        }


        /// <summary>
        /// MinValue until a parser or Copy supplies the center frequency.
        /// </summary>
        private double centerFreq = Double.MinValue;
        /// <summary>
        /// the center frequency.
        /// </summary>
        public double CenterFreq
        {
            get { return centerFreq; }
            set { centerFreq = value; OnPropertyChanged("CenterFreq"); }
        }

        /// <summary>
        /// Set only by the text ParseResult and Copy; the fast parsers leave it as it was.
        /// </summary>
        private double rbw = Double.MinValue;
        /// <summary>
        /// resolution bandwidth
        /// </summary>
        public double RBW
        {
            get { return rbw; }
            set { rbw = value; OnPropertyChanged("RBW"); }
        }

        private double vbw = Double.MinValue;
        /// <summary>
        /// video bandwidth
        /// </summary>
        public double VBW
        {
            get { return vbw; }
            set { vbw = value; OnPropertyChanged("VBW"); }
        }

        private double sweepTime = Double.MinValue;
        /// <summary>
        /// sweep time
        /// </summary>
        public double SweepTime
        {
            get { return sweepTime; }
            set { sweepTime = value; OnPropertyChanged("SweepTime"); }
        }

        //Total carrier power
        private double  totalCarrierPower;
        /// <summary>
        /// Offset relative powers from the fast parsers are computed against this value.
        /// </summary>
        public double TotalCarrierPower
        {
            get { return totalCarrierPower; }
            set { totalCarrierPower = value; OnPropertyChanged("TotalCarrierPower"); }
        }

        //Reference carrier Power
        private double referenceCarrierPower;
        /// <summary>
        /// Set only by the text ParseResult and Copy.
        /// </summary>
        public double ReferenceCarrierPower
        {
            get { return referenceCarrierPower; }
            set { referenceCarrierPower = value; OnPropertyChanged("ReferenceCarrierPower"); }
        }
        
        // the channel result.
        public AcpChannelResult[] ChannelResult
        {
            // Parsers and Copy index this array assuming the constructor's size of 1.
            get;
            set;
        }

        
        // the offsets result.
        public AcpOffsetResult[] Offset
        {
            // Parsers and Copy index this array assuming the constructor's size of 6; Offset[k] is
            // k+1 steps from the carrier.
            get;
            set;
        }

        //the spectrum data
        private AcpTraceResult spectrumTrace = new AcpTraceResult();
        /// <summary>
        /// Replacing the trace raises SpectrumTrace change, while the fast spectrum parsers update
        /// the existing object instead.
        /// </summary>
        public AcpTraceResult SpectrumTrace 
        {
            get
            {
                return spectrumTrace;
            }
            set
            {
                spectrumTrace = value;
                OnPropertyChanged("SpectrumTrace");
            }
        }

        /// <summary>
        /// Raises no notification; every parser sets it true, and only Copy can set it false.
        /// </summary>
        public bool IsResultsValid
        {
            // the measurement result is valid or not
            get;
            set;
        }
        /// <summary>
        /// Raises no notification; set true by the constructor and every parser, and only Copy can
        /// set it false.
        /// </summary>
        public bool IsNew
        {
            get;
            set;
        }
    }
}
