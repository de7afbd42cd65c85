/*
 * Applies memory-model digital predistortion to a waveform through the native
 * DpdNativeMethods.DPD_PreDistortion routine. It uses the model settings given to the constructor
 * and the Coefficients property. Run optionally normalizes and rescales the IQ samples, then
 * processes them in blocks of up to 20000 samples. Each block after the first is preceded in the
 * buffer by the m_MemoryOrder + 1 samples before it. The working buffers are instance fields kept
 * between runs and reallocated only when the block length changes. The result keeps the input's
 * markers and header.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SignalStudio.PATest.Models;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio;
using SignalStudio.PATest;
using SignalStudio.Models;

namespace SignalStudio.PATest.Engine
{   
    public class MemoryPredistorter : Predistorter
    {
        private DpdPAModelEnum m_ModelType;
        private int m_MemoryOrder;
        private int m_NonLinearOrder;
        private int m_CrossTermOrder;
        private int m_NonLinearOrderSelection;

        /// <summary>
        /// When positive, Run normalizes the waveform to a peak magnitude of 1 and then rescales it
        /// through Scale; zero or a negative value leaves the samples untouched.
        /// </summary>
        public double ScaleFactor { get; set; }
        /// <summary>
        /// Split into real and imaginary arrays on every native call in Run.
        /// </summary>
        public Complex[] Coefficients { get; set; }

        /// <summary>
        /// Buffers of length blockSize + m_MemoryOrder + 1 shared by all native calls in Run. The
        /// past-signal pair is passed to the native routine alongside the input and output.
        /// </summary>
        private double[] m_DPD_Output_I;
        private double[] m_DPD_Output_Q;
        private Complex[] m_DPD_Input;
        private double[] m_DPD_Input_I;
        private double[] m_DPD_Input_Q;
        private double[] m_PastSignal_I;
        private double[] m_PastSignal_Q;
        
        /// <summary>
        /// A Lut model type is replaced by MemoryPolynomial, and the orders are stored unchanged.
        /// ScaleFactor starts at 0, so Run skips rescaling until it is set.
        /// </summary>
        public MemoryPredistorter(IServiceProvider provider, DpdPAModelEnum modleType,
            int memoryOrder, int nonLinearOrder, int crossTermOrder, int nonLinearOrderSelection)
            : base(provider)
        {
            m_ModelType = modleType;
            if (modleType == DpdPAModelEnum.Lut)
            {
                m_ModelType = DpdPAModelEnum.MemoryPolynomial;
            }
            m_MemoryOrder = memoryOrder;
            m_NonLinearOrder = nonLinearOrder;
            m_CrossTermOrder = crossTermOrder;
            m_NonLinearOrderSelection = nonLinearOrderSelection;
            ScaleFactor = 0;
        }
        

        public override void Run(Connection connection = null)
        {
                Complex[] _iqArray = ((SmallWaveform)this.Input).IQArray();
                Complex[] _array1 = new Complex[_iqArray.Length];
                if (this.ScaleFactor > 0)
                {
                    double _maxV = _iqArray.MaxMagnitude();
                    // With a zero peak the normalized array stays all zeros and still goes through
                    // Scale.
                    if (_maxV > 0)
                    {
                        for (int i = 0; i < _iqArray.Length; i++)
                        {
                            _array1[i].Real = _iqArray[i].Real / _maxV;
                            _array1[i].Imaginary = _iqArray[i].Imaginary / _maxV;
                        }
                    }
                    _array1 = this.Scale(_array1);
                }
                else
                {
                    for (int i = 0; i < _iqArray.Length; i++)
                    {
                        _array1[i].Real = _iqArray[i].Real;
                        _array1[i].Imaginary = _iqArray[i].Imaginary;
                    }
                }
                int _iArrayLen = _array1.Length;
                // For example, 45000 samples give a block size of 20000, two full blocks and a
                // last block of 5000. Fewer than 20000 samples form a single block with no
                // remainder.
                int _blockSize = 20000;
                if (_iArrayLen < _blockSize)
                    _blockSize = _iArrayLen;
                int _blockNum = (int)Math.Floor((double)_iArrayLen / (double)_blockSize);
                int _lastBlockLen = _iArrayLen - _blockNum * _blockSize;
                
                if(_array1 == null)
                {
                    throw new ArgumentNullException();
                }
                // A later block's history starts blockSize - (m_MemoryOrder + 1) samples in, which
                // must not be negative.
                if(_blockSize < (this.m_MemoryOrder + 1))
                {
                    throw new ArgumentException();
                }
                Complex[] _output = new Complex[_iArrayLen];
                // Holds a block plus m_MemoryOrder + 1 slots. Later blocks use the extra slots at
                // the front for history, and the first block leaves them zeroed at the end.
                int _newLen = _blockSize + this.m_MemoryOrder + 1;
                // Reallocated only when the length changes, so the arrays and their contents carry
                // over between calls to Run.
                if ((m_DPD_Input == null) || (m_DPD_Input.Length != _newLen))
                {
                    m_DPD_Input = new Complex[_newLen];
                }
                if ((m_DPD_Input_I == null) || (m_DPD_Input_I.Length != _newLen))
                {
                    m_DPD_Input_I = new double[_newLen];
                }
                if ((m_DPD_Input_Q == null) || (m_DPD_Input_Q.Length != _newLen))
                {
                    m_DPD_Input_Q = new double[_newLen];
                }
                if ((m_DPD_Output_I == null) || (m_DPD_Output_I.Length != _newLen))
                {
                    m_DPD_Output_I = new double[_newLen];
                }
                if ((m_DPD_Output_Q == null) || (m_DPD_Output_Q.Length != _newLen))
                {
                    m_DPD_Output_Q = new double[_newLen];
                }
                if ((m_PastSignal_I == null) || (m_PastSignal_I.Length != _newLen))
                {
                    m_PastSignal_I = new double[_newLen]; 
                }
                if ((m_PastSignal_Q == null) || (m_PastSignal_Q.Length != _newLen))
                {
                    m_PastSignal_Q = new double[_newLen]; 
                }
                
                // The first block has no history: its samples sit at index 0, the trailing slots
                // are zeroed, and its outputs are read from index 0.
                Array.Copy(_array1, 0, m_DPD_Input, 0, _blockSize);
                Array.Clear(m_DPD_Input, _blockSize, _newLen - _blockSize);
                for (int i = 0; i < _newLen; i++)
                {
                    m_DPD_Input_I[i] = m_DPD_Input[i].Real;
                    m_DPD_Input_Q[i] = m_DPD_Input[i].Imaginary;
                }
                DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q,
                    m_DPD_Input_I, m_DPD_Input_Q, m_PastSignal_I,m_PastSignal_Q,
                    this.Coefficients.Real(),
                    this.Coefficients.Imaginary(),
                    null, null, null,
                    (int)m_ModelType,
                    this.m_MemoryOrder, this.m_NonLinearOrder,
                    this.m_CrossTermOrder, true, 0, _newLen, m_NonLinearOrderSelection);
                for (int i = 0; i < _blockSize; i++)
                {
                    _output[i].Real = m_DPD_Output_I[i];
                    _output[i].Imaginary = m_DPD_Output_Q[i];
                }
                int _startPointIn = 0;
                int _startPointOut = 0;
                int _tempMO = 0;
                // Take m_MemoryOrder 3 (tempMO 4) and kRound 1: samples 19996 to 39999 are copied,
                // and native outputs 4 to 20003 become output samples 20000 to 39999. The copy
                // ends at (kRound+1)*blockSize, which never passes the input length.
                for (int kRound = 1; kRound < _blockNum; kRound++)
                {
                    _tempMO = this.m_MemoryOrder + 1;
                    _startPointIn = kRound * _blockSize - _tempMO;
                    _startPointOut = kRound * _blockSize;
                    Array.Copy(_array1, _startPointIn, m_DPD_Input, 0, _newLen);
                    for (int i = 0; i < _newLen; i++)
                    {
                        m_DPD_Input_I[i] = m_DPD_Input[i].Real;
                        m_DPD_Input_Q[i] = m_DPD_Input[i].Imaginary;
                    }
                    
                    DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q,
                        m_DPD_Input_I, m_DPD_Input_Q, m_PastSignal_I, m_PastSignal_Q,
                        this.Coefficients.Real(),
                        this.Coefficients.Imaginary(),
                        null, null, null,                      
                        (int)m_ModelType,
                        this.m_MemoryOrder, this.m_NonLinearOrder,
                        this.m_CrossTermOrder, true, 0, _newLen, m_NonLinearOrderSelection);
                    for (int i = 0; i < _blockSize; i++)
                    {
                        _output[_startPointOut + i].Real = m_DPD_Output_I[_tempMO + i];
                        _output[_startPointOut + i].Imaginary = m_DPD_Output_Q[_tempMO + i];
                    }
                }
                // The remainder block copies its history and its samples, then fills the rest of
                // the buffer by wrapping to the start of the waveform, and keeps only the first
                // lastBlockLen results after the history. With 45000 samples and tempMO 4, samples
                // 39996 to 44999 are followed by samples 0 to 14999.
                if (_lastBlockLen != 0)
                {
                    _tempMO = this.m_MemoryOrder + 1;
                    _startPointIn = _blockNum * _blockSize - _tempMO;
                    _startPointOut = _blockNum * _blockSize;
                    Array.Copy(_array1, _startPointIn, m_DPD_Input, 0, _tempMO + _lastBlockLen);
                    Array.Copy(_array1, 0, m_DPD_Input, _tempMO + _lastBlockLen, _blockSize - _lastBlockLen);
                    for (int i = 0; i < _newLen; i++)
                    {
                        m_DPD_Input_I[i] = m_DPD_Input[i].Real;
                        m_DPD_Input_Q[i] = m_DPD_Input[i].Imaginary;
                    }
                    
                    DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q,
                        m_DPD_Input_I, m_DPD_Input_Q, m_PastSignal_I, m_PastSignal_Q,
                        this.Coefficients.Real(),
                        this.Coefficients.Imaginary(),
                        null, null, null,                        
                        (int)m_ModelType,
                        this.m_MemoryOrder, this.m_NonLinearOrder,
                        this.m_CrossTermOrder, true, 0, _newLen, m_NonLinearOrderSelection);
                    for (int i = 0; i < _lastBlockLen; i++)
                    {
                        _output[_startPointOut + i].Real = m_DPD_Output_I[_tempMO + i];
                        _output[_startPointOut + i].Imaginary = m_DPD_Output_Q[_tempMO + i];
                    }
                }
                this.Output = new SmallWaveform64(_output, ((SmallWaveform)this.Input).MarkerArray());
                this.Output.CopyHeaderFrom(this.Input);
        }

        /// <summary>
        /// Multiplies the samples by ScaleFactor divided by the value Average() returns for them;
        /// for example, 0.5 / 0.25 gives a factor of 2. A non-positive average leaves the factor at
        /// 1.
        /// </summary>
        private Complex[] Scale(Complex[] inputV)
        {            
            double _avgPower = inputV.Average();
            double _scaleFactor = 1;
            if (_avgPower > 0)
            {
                _scaleFactor = this.ScaleFactor / _avgPower;
            }
            Complex[] _result = inputV.Amplify(_scaleFactor, inputV.Length);            
            return _result;
        }
    }
}
