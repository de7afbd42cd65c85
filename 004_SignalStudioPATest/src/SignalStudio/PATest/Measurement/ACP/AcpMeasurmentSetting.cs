/*
 * Holds the settings for an adjacent channel power measurement: a carrier setup (reference
 * carrier, power reference and one or more carriers) plus up to six offsets, each with its own
 * frequency, bandwidth, filter and limit values. AcpMeasurmentSetting owns the tree, builds six
 * default offsets on construction, and its Configure overloads push values down through
 * AcpCarrierSetupSetting into AcpCarrierSetting and AcpOffsetSetting. Its getters flatten the
 * offsets into comma-separated strings or arrays, either keeping only the offsets switched on or
 * listing all of them by position. Only the on/off state, offset frequency and integration
 * bandwidth of an offset raise PropertyChanged; every other value is a plain field and changes
 * silently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SignalStudio.PATest.Measurement.ACP
{
    /// <summary>
    /// One offset of the measurement: where it sits relative to the carrier, the bandwidth
    /// integrated there, receiver bandwidth and filter choices, and the absolute and relative
    /// limits it is judged against.
    /// </summary>
    public class AcpOffsetSetting : INotifyPropertyChanged
    {
        private ParameterOnOff offsetFreqState;
        private double integBW;
        private double offsetFreq;
        public string OffsetName;
        public int OffsetIndex;
        public ParameterAutoManual ResBWMode;
        public double ResBW = 220000; // Hz
        public FilterTypeSetting FilterType;
        public FilterBWSetting FilterBW;
        public ParameterAutoManual VideoBWMode;
        public double VideoBW = 22000; // Hz
        public double AbsLimit; // dBm
        public double RelLimitCar; // dBc
        public double RelLimitPsd; // dBc/Hz
        public CarrierOffsetMethod Method;
        /// <summary>
        /// The constructor always assigns FailMask from its mask argument, which defaults to
        /// Absolute, so this Relative initializer is replaced whenever an instance is built.
        /// </summary>
        public FailMask FailMask = FailMask.Relative;
        public OffsetSide OffsetSide = OffsetSide.Both;
        public OffsetFreqDefine OffsetFreqDefine = OffsetFreqDefine.CenterToCenter;
        public double FilterAlpha = 0.22;

        /// <summary>
        /// Name and index are set only here; neither Configure overload changes them. Assigning
        /// through the properties raises PropertyChanged for state, frequency and bandwidth, though
        /// no handler can be attached yet during construction.
        /// </summary>
        public AcpOffsetSetting(string name, int index, bool state, double offsetFreq, double integBW, double carRelLimit, double psdRelLimit, 
            double alimit = 0, FailMask mask = FailMask.Absolute, OffsetFreqDefine offsetFreqDefine = OffsetFreqDefine.CenterToCenter,
            OffsetSide offsetSide = OffsetSide.Both)
        {
            this.OffsetName = name;
            this.OffsetIndex = index;
            this.OffsetFreqState = state ? ParameterOnOff.On : ParameterOnOff.Off;
            this.OffsetFreq = offsetFreq;
            this.IntegBW = integBW;
            this.RelLimitCar = carRelLimit;
            this.RelLimitPsd = psdRelLimit;
            this.AbsLimit = alimit;
            this.FailMask = mask;
            this.OffsetFreqDefine = offsetFreqDefine;
            this.OffsetSide = offsetSide;
        }

        /// <summary>
        /// Resets position, bandwidth, limits, mask, frequency definition and side, but leaves the
        /// RBW/VBW modes and values, filter settings, Method and FilterAlpha as they were.
        /// </summary>
        public void Configure(bool state, double offsetFreq, double integBW, double carRelLimit, double psdRelLimit, 
            double alimit = 0, FailMask mask = FailMask.Absolute, OffsetFreqDefine offsetFreqDefine = OffsetFreqDefine.CenterToCenter,
            OffsetSide offsetSide = OffsetSide.Both)
        {
            this.OffsetFreqState = state ? ParameterOnOff.On : ParameterOnOff.Off;
            this.OffsetFreq = offsetFreq;
            this.IntegBW = integBW;
            this.RelLimitCar = carRelLimit;
            this.RelLimitPsd = psdRelLimit;
            this.AbsLimit = alimit;
            this.FailMask = mask;
            this.OffsetFreqDefine = offsetFreqDefine;
            this.OffsetSide = offsetSide;
        }

        /// <summary>
        /// Sets the receiver, filter and limit values but does not touch OffsetFreqState, so
        /// whether the offset is on stays as previously set. FilterAlpha is also left unchanged.
        /// </summary>
        public void Configure(double offsetFreq, double integBW, double alimit, double crlimit, double prlimit, FailMask mask, 
            ParameterAutoManual resBWMode, double rbw, FilterTypeSetting filterType, FilterBWSetting filterBW, 
            ParameterAutoManual videoBWMode, double vbw, OffsetSide offsetSide = OffsetSide.Both, 
            CarrierOffsetMethod method = CarrierOffsetMethod.IntegBW, 
            OffsetFreqDefine offsetFreqDefine = OffsetFreqDefine.CenterToCenter)
        {
            this.OffsetFreq = offsetFreq;
            this.IntegBW = integBW;
            this.ResBW = rbw;
            this.VideoBW = vbw;
            this.ResBWMode = resBWMode;
            this.VideoBWMode = videoBWMode;
            this.FilterBW = filterBW;
            this.FilterType = filterType;
            this.RelLimitCar = crlimit;
            this.RelLimitPsd = prlimit;
            this.AbsLimit = alimit;
            this.FailMask = mask;
            this.OffsetSide = offsetSide;
            this.Method = method;
            this.OffsetFreqDefine = offsetFreqDefine;
        }

        /// <summary>
        /// Read by every getter in AcpMeasurmentSetting that filters on state; only On counts, so
        /// any other value is treated as off.
        /// </summary>
        public ParameterOnOff OffsetFreqState
        {
            get { return offsetFreqState; }
            set { offsetFreqState = value; OnPropertyChanged("OffsetFreqState"); }
        }

        public double IntegBW
        {
            get { return integBW; }
            set { integBW = value; OnPropertyChanged("IntegBW"); }
        }

        public double OffsetFreq
        {
            get { return offsetFreq; }
            set { offsetFreq = value; OnPropertyChanged("OffsetFreq"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies nothing and checks for subscribers first, so raising with no handlers attached
        /// does nothing.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }

    /// <summary>
    /// Power reference values for the carrier setup. No member here calls OnPropertyChanged, so
    /// Configure and direct field writes raise no event.
    /// </summary>
    public class AcpPowerRefSetting : INotifyPropertyChanged
    {
        public MeasType MeasType;
        public ParameterAutoManual TotalPowerMode;
        public double TotalPower = 0;
        public ParameterAutoManual PsdMode;
        public double PSD = 0;

        public AcpPowerRefSetting()
        {
        }
        public void Configure(MeasType measType, ParameterAutoManual totalPowerMode, double totalPower, ParameterAutoManual psdMode, double psd)
        {
            this.MeasType = measType;
            this.TotalPowerMode = totalPowerMode;
            this.TotalPower = totalPower;
            this.PsdMode = psdMode;
            this.PSD = psd;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One carrier: its index, whether carrier power is present, spacing to the next carrier, the
    /// bandwidth measured and the filter alpha.
    /// </summary>
    public class AcpCarrierSetting : INotifyPropertyChanged
    {
        public int CarrierIndex = 1;
        public ParameterOnOff CarrierPowerPresent;
        public double CarrierSpacing = 5e6;
        public double MeasureBandwidth = 2e6;
        public CarrierOffsetMethod Method;
        public double FilterAlpha = 0.22;

        public AcpCarrierSetting()
        {
        }
        /// <summary>
        /// Overwrites every field; ConfigureCarriers passes the array position, so carriers it
        /// builds are numbered from 0, while the CarrierIndex initializer is 1.
        /// </summary>
        public void Configure(int carrierIndex, ParameterOnOff carrierPowerPresent, double carrierSpacing, double measureBandwidth, 
            CarrierOffsetMethod method, double alpha)
        {
            this.CarrierIndex = carrierIndex;
            this.CarrierPowerPresent = carrierPowerPresent;
            this.CarrierSpacing = carrierSpacing;
            this.MeasureBandwidth = measureBandwidth;  
            this.Method = method;
            this.FilterAlpha = alpha;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    /// <summary>
    /// Groups the power reference carrier choice with the array of carriers. Starts with one
    /// default carrier so Carriers[0] is present before any Configure call.
    /// </summary>
    public class AcpCarrierSetupSetting : INotifyPropertyChanged
    {
        // Power Ref Carrier
        public ParameterAutoManual RefCarrierMode;
        public int RefCarrier = 1;
        public ParameterAutoManual RefCarrierFreqMode;
        public double RefCarrierFreq = 1e6; // Hz
        public AcpPowerRefSetting PowerRef = new AcpPowerRefSetting();

        // Carrier
        public int CarrierCount = 1;
        public AcpCarrierSetting[] Carriers = new AcpCarrierSetting[] {
            new AcpCarrierSetting()
        };

        public AcpCarrierSetupSetting()
        {
        }

        /// <summary>
        /// Writes the reference carrier fields and forwards the power reference values. PowerRef is
        /// recreated if it has been set to null, so the forwarding call always has a target.
        /// </summary>
        public void ConfigureCommon(ParameterAutoManual  refCarrierMode, int refCarrier, ParameterAutoManual  refCarrierFreqMode, double refCarrierFreq,
            MeasType measType, ParameterAutoManual totalPowerMode, double totalPower, ParameterAutoManual psdMode, double psd)
        {
            this.RefCarrierMode = refCarrierMode;
            this.RefCarrier = refCarrier;
            this.RefCarrierFreqMode = refCarrierFreqMode;
            this.RefCarrierFreq = refCarrierFreq;

            if(this.PowerRef == null)
            {
                this.PowerRef = new AcpPowerRefSetting();
            }

            this.PowerRef.Configure(measType, totalPowerMode, totalPower, psdMode, psd);
        }

        /// <summary>
        /// Replaces Carriers with a fresh array of carCount elements, so earlier carrier objects
        /// are discarded and the null check below is true for each slot. Every carrier gets the
        /// same presence, spacing, bandwidth, method and alpha; only the index differs. A carCount
        /// of 0 leaves an empty array, and a negative count makes the array allocation throw.
        /// </summary>
        public void ConfigureCarriers(int carCount, ParameterOnOff carrierPowerPresent, double carrierSpacing, double measureBandwidth, 
            CarrierOffsetMethod method, double alpha)
        {
            this.CarrierCount = carCount;
            this.Carriers = new AcpCarrierSetting[carCount];

            for (int ci = 0; ci < carCount; ci++)
            {
                if(Carriers[ci] == null)
                {
                    Carriers[ci] = new AcpCarrierSetting();
                }

                Carriers[ci].Configure(ci, carrierPowerPresent, carrierSpacing, measureBandwidth, method, alpha);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Top-level ACP settings: averaging, limit test and noise correction switches, the carrier
    /// setup and the offset array that the getters below read.
    /// </summary>
    public class AcpMeasurmentSetting : INotifyPropertyChanged
    {
        /// <summary>
        /// Both Configure overloads loop to this count and index Offsets and OffsetName with it, so
        /// it must not exceed the length of either array; the constructor builds exactly six
        /// offsets and six names.
        /// </summary>
        public static int MaxOffsetCount = 6;

        public AvgOrHoldSetting AvgOrHoldNum = new AvgOrHoldSetting(ParameterOnOff.On, 10);
        public AverageMode AvgMode;
        public ParameterOnOff LimitTest = ParameterOnOff.Off;
        public ParameterOnOff NoiseCorrection = ParameterOnOff.Off;

        public AcpCarrierSetupSetting CarrierSetup = new AcpCarrierSetupSetting();
        public MeasType MeasType;
        public PSDRefUnit PSDRef;
        public AcpMeasMethod MeasMethod;
        
        /// <summary>
        /// Names for offsets rebuilt in a null slot by Configure, matched by position to the index.
        /// </summary>
        private static string[] OffsetName = { "A", "B", "C", "D", "E", "F" };

        public AcpOffsetSetting[] Offsets
        {
            get;
            set;
        }

        /// <summary>
        /// Default: only offset A is on, at 3 MHz with a 2 MHz integration bandwidth; B carries
        /// limits but is off, and C to F are off with zero frequency and limits.
        /// </summary>
        public AcpMeasurmentSetting()
        {
            Offsets = new AcpOffsetSetting[] {
                new AcpOffsetSetting("A", 0, true, 3e6, 2e6, -45.00, -28.87),
                new AcpOffsetSetting("B", 1, false, 0, 2e6, -60.00, -43.87 ),
                new AcpOffsetSetting("C", 2, false, 0, 2e6, 0, 0),
                new AcpOffsetSetting("D", 3, false, 0, 2e6, 0, 0),
                new AcpOffsetSetting("E", 4, false, 0, 2e6, 0, 0),
                new AcpOffsetSetting("F", 5, false, 0, 2e6, 0, 0),
            };
        }

        /// <summary>
        /// Resets the reference carrier to automatic mode with total-power reference, rebuilds the
        /// carriers and spaces the offsets at multiples of offsetFreq. Example: offsetCount 2,
        /// offsetFreq 3e6 gives A on at 3e6, B on at 6e6, and C to F off at 9e6 to 18e6. All limits
        /// are zeroed and the mask is set to Absolute, so earlier limit values are lost.
        /// </summary>
        public void Configure(int carrierCount, double measureBandwidth, double carrierSpace, 
            int offsetCount,
            double offsetFreq, double integBW)
        {
            if (CarrierSetup == null)
            {
                CarrierSetup = new AcpCarrierSetupSetting();
            }

            this.CarrierSetup.ConfigureCommon(ParameterAutoManual.Auto, 1, ParameterAutoManual.Auto, 0.0, 
                MeasType.TotalPowerRef, ParameterAutoManual.Auto, 0.0, ParameterAutoManual.Auto, 0.0);

            this.CarrierSetup.ConfigureCarriers(carrierCount, ParameterOnOff.On, carrierSpace, measureBandwidth, CarrierOffsetMethod.IntegBW, 0.22);

            for (int i = 0; i < MaxOffsetCount; i++)
            {
                // Offsets at positions below offsetCount are switched on and the rest off, so an
                // offsetCount above six simply turns all six on.
                bool state = i < offsetCount ? true : false;
                // A null slot is rebuilt with its default name; an existing offset keeps its name,
                // index and receiver settings.
                if (Offsets[i] == null)
                {
                    Offsets[i] = new AcpOffsetSetting(OffsetName[i], i, state, offsetFreq * (i+1), integBW, 0.0, 0.0, 0.0, FailMask.Absolute);
                }
                else
                {
                    this.Offsets[i].Configure(state, offsetFreq * (i + 1), integBW, 0.0, 0.0, 0.0, FailMask.Absolute);
                }
            }
        }

        /// <summary>
        /// Takes per-offset arrays, each of which must hold at least MaxOffsetCount entries. Unlike
        /// the other overload it does not call ConfigureCommon, so the reference carrier and power
        /// reference keep their current values. One offsetFreqDefine is applied to every offset,
        /// and limits are zeroed with the mask set to Absolute.
        /// </summary>
        public void Configure(int carrierCount, double measureBandwidth, double carrierSpace, 
            bool[] OffsetState, double[] offsetFreq, double[] integBW, OffsetFreqDefine offsetFreqDefine, OffsetSide[] offsetSides)
        {
            if (CarrierSetup == null)
            {
                CarrierSetup = new AcpCarrierSetupSetting();
            }

            this.CarrierSetup.ConfigureCarriers(carrierCount, ParameterOnOff.On, carrierSpace, measureBandwidth, CarrierOffsetMethod.IntegBW, 0.22);

            for (int i = 0; i < MaxOffsetCount; i++)
            {
                if (Offsets[i] == null)
                {
                    Offsets[i] = new AcpOffsetSetting(OffsetName[i], i, OffsetState[i], offsetFreq[i], integBW[i], 0.0, 0.0, 0.0, FailMask.Absolute, offsetFreqDefine, offsetSides[i]);
                }
                else
                {
                    this.Offsets[i].Configure(OffsetState[i], offsetFreq[i], integBW[i], 0.0, 0.0, 0.0, FailMask.Absolute, offsetFreqDefine, offsetSides[i]);
                }
            }
        }

        /// <summary>
        /// Builds one "1" or "0" per array slot, including null slots as "0", joined by ", "; the
        /// defaults give "1, 0, 0, 0, 0, 0". Each pass appends at least one character, so the
        /// emptiness test adds a separator before every entry except the first.
        /// </summary>
        public string GetOffsetStates()
        {
            string states = "";
            foreach (var offset in Offsets)
            {
                if (!string.IsNullOrEmpty(states))
                {
                    states += ", ";
                }
                if ((offset != null) && (offset.OffsetFreqState == ParameterOnOff.On))
                {
                    states += "1";
                }
                else
                {
                    states += "0";
                }
            }
            return states;
        }

        /// <summary>
        /// Same layout as GetOffsetStates, with the integration bandwidth written through the
        /// default double-to-string conversion for offsets that are on; the defaults give "2000000,
        /// 0, 0, 0, 0, 0".
        /// </summary>
        public string GetOffsetBWs()
        {
            string bws = "";
            foreach (var offset in Offsets)
            {
                if (!string.IsNullOrEmpty(bws))
                {
                    bws += ", ";
                }
                if ((offset != null) && (offset.OffsetFreqState == ParameterOnOff.On))
                {
                    bws += offset.IntegBW;
                }
                else
                {
                    bws += "0";
                }
            }
            return bws;
        }

        /// <summary>
        /// Same layout again, carrying offset frequency in Hz for offsets that are on and "0"
        /// otherwise.
        /// </summary>
        public string GetOffsetFreq()
        {
            string freq = "";
            foreach (var offset in Offsets)
            {
                if (!string.IsNullOrEmpty(freq))
                {
                    freq += ", ";
                }
                if ((offset != null) && (offset.OffsetFreqState == ParameterOnOff.On))
                {
                    freq += offset.OffsetFreq;
                }
                else
                {
                    freq += "0";
                }
            }
            return freq;
        }

        /// <summary>
        /// Unlike the string getters, returns only the offsets that are on, packed without gaps, so
        /// array positions no longer match offset indices. Returns null rather than an empty array
        /// when no offset is on.
        /// </summary>
        public double[] GetOffsetsFreqs()
        {
            var offsets = GetOnOffsets();

            // GetOnOffsets returns a deferred query, so Count() and the foreach below each walk
            // the Offsets array again.
            if ((offsets == null) || (offsets.Count() == 0))
            {
                return null;
            }
            double[] freqs = new double[offsets.Count()];
            int i=0;
            foreach (var offset in offsets)
            {
                freqs[i++] = offset.OffsetFreq;
            }
            return freqs;
        }

        /// <summary>
        /// Bandwidth counterpart of GetOffsetsFreqs, with the same packing and the same null result
        /// when nothing is on.
        /// </summary>
        public double[] GetOffsetsBWs()
        {
            var offsets = GetOnOffsets();
            if ((offsets == null) || (offsets.Count() == 0))
            {
                return null;
            }
            double[] bws = new double[offsets.Count()];
            int i = 0;
            foreach (var offset in offsets)
            {
                bws[i++] = offset.IntegBW;
            }
            return bws;
        }

        /// <summary>
        /// The X getters list every slot in array order whatever its state, so position i always
        /// matches offset i. They read each element directly and therefore require every slot to be
        /// non-null; only an empty Offsets array yields null.
        /// </summary>
        public double[] GetOffsetsFreqsX()
        {
            if (Offsets.Length == 0)
            {
                return null;
            }
            double[] freqs = new double[Offsets.Length];
            int i = 0;
            foreach (var offset in Offsets)
            {
                freqs[i] = offset.OffsetFreq;
                i++;
            }
            return freqs;
        }
        
        public double[] GetOffsetsBWsX()
        {
            if (Offsets.Length == 0)
            {
                return null;
            }
            double[] bws = new double[Offsets.Length];
            int i = 0;
            foreach (var offset in Offsets)
            {
                bws[i] = offset.IntegBW;
                i++;
            }
            return bws;
        }

        /// <summary>
        /// Companion to the X getters for frequency and bandwidth, giving the on/off flag for the
        /// same positions.
        /// </summary>
        public ParameterOnOff[] GetOffsetsStatesX()
        {
            if (Offsets.Length == 0)
            {
                return null;
            }
            ParameterOnOff[] states = new ParameterOnOff[Offsets.Length];
            int i = 0;
            foreach (var offset in Offsets)
            {
                states[i] = offset.OffsetFreqState;
                i++;
            }
            return states;
        }

        public OffsetSide[] GetOffsetSidesX()
        {
            if (Offsets.Length == 0)
            {
                return null;
            }
            OffsetSide[] sides = new OffsetSide[Offsets.Length];
            int i = 0;
            foreach (var offset in Offsets)
            {
                sides[i] = offset.OffsetSide;
                i++;
            }
            return sides;
        }

        public OffsetFreqDefine[] GetOffsetFreqDefinesX()
        {
            if (Offsets.Length == 0)
            {
                return null;
            }
            OffsetFreqDefine[] offsetFreqDefines = new OffsetFreqDefine[Offsets.Length];
            int i = 0;
            foreach (var offset in Offsets)
            {
                offsetFreqDefines[i] = offset.OffsetFreqDefine;
                i++;
            }
            return offsetFreqDefines;
        }

        /// <summary>
        /// Reads only the first carrier, so it assumes at least one carrier exists;
        /// ConfigureCarriers gives all carriers the same bandwidth, so one value stands for them
        /// all.
        /// </summary>
        public double GetCarriersBW()
        {
            return this.CarrierSetup.Carriers[0].MeasureBandwidth;
        }

        /// <summary>
        /// Keeps offsets that are non-null and On, in array order. The query is deferred: nothing
        /// is read until it is enumerated, and each enumeration sees the current array and states.
        /// It never returns null; with nothing on it yields an empty sequence.
        /// </summary>
        public IEnumerable<AcpOffsetSetting> GetOnOffsets()
        {
            var offsets = from j in Enumerable.Range(0, this.Offsets.Length)
                          let result = (Offsets[j] == null) ? null 
                                : ((Offsets[j].OffsetFreqState != ParameterOnOff.On) ? null : Offsets[j])
                          where result != null
                          select result;
            return offsets;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
