/*
 * Holds adjacent-channel power settings: a list of adjacent channels given by offset and
 * bandwidth, a reference bandwidth, offset and level offset, and a result object. From the channel
 * list it derives a total span and comma-separated text lists. The constructor creates the empty
 * channel list and a fresh AcpResult once, passing the service provider to the base engine.
 * AcpResult starts with ReferencePower -999, empty ratio lists and a zero-length trace, so a new
 * result has no null collections. ExtendedResults carries extra named values.
 */
using System;
using System.Collections.Generic;

namespace SignalStudio.Hardware.Capture
{
    public abstract class Acp : EngineBase
    {
        public double RefLevelOffset { get; set; }

        public double ReferenceBW { get; set; }

        public double ReferenceOffset { get; set; }

        public List<AdjacentChannel> AdjacentChannels { get; set; }

        public AcpResult Result { get; protected set; }

        /// <summary>
        /// Starts true until something sets it.
        /// </summary>
        private bool isResultValid = true;
        public bool IsResultValid
        {
            get { return isResultValid; }
            set { isResultValid = value; }
        }

        public Acp(IServiceProvider provider) : base(provider)
        { 
            AdjacentChannels = new List<AdjacentChannel>();
            Result = new AcpResult();
        }     

        /// <summary>
        /// Twice the farthest distance of any channel edge from centre. For example, offsets ±5
        /// with bandwidth 3.84 give (5 + 1.92) * 2 = 13.84. An empty list gives 0.
        /// </summary>
        public double GetSpan()
        {
           double span = 0;
           foreach (AdjacentChannel adjacent in AdjacentChannels)
           {
                if (span < Math.Abs(adjacent.Offset) + Math.Abs(adjacent.BW / 2))
              	    span = Math.Abs(adjacent.Offset) + Math.Abs(adjacent.BW / 2);
           }

            return span * 2;
        }

        /// <summary>
        /// Offsets joined with ", ". A null entry contributes "0", and the separator goes in
        /// whenever the text so far is not empty.
        /// </summary>
        public string GetOffsetFreq()
        {
            string adjacentsOffsets = "";
            foreach( AdjacentChannel adjacent in AdjacentChannels)
            {
                if (!string.IsNullOrEmpty(adjacentsOffsets))
                    adjacentsOffsets += ", "; 

                if (adjacent != null)
                    adjacentsOffsets += adjacent.Offset;
                else
                    adjacentsOffsets += "0";
            }

            return adjacentsOffsets;
        }
        public string GetOffsetBWs()
        {
            string adjacentBws = "";
            foreach (AdjacentChannel adjacent in AdjacentChannels)
            {
                if (!string.IsNullOrEmpty(adjacentBws))
                    adjacentBws += ", "; 

                if (adjacent != null)
                    adjacentBws += adjacent.BW;
                else
                    adjacentBws += "0";
            }

            return adjacentBws;
        }
        /// <summary>
        /// "1" for each channel and "0" for each null entry, joined with ", ". Then ",0" is added
        /// for each index from Count up to 6, so a list of two channels ends with seven states.
        /// </summary>
        public string GetOffsetStates()
        {
            string adjacentStates = "";
            foreach (AdjacentChannel adjacent in AdjacentChannels)
            {
                if (!string.IsNullOrEmpty(adjacentStates))
                    adjacentStates += ", "; 

                if (adjacent != null)
                    adjacentStates += "1";
                else
                    adjacentStates += "0";
            }

            for (int i = AdjacentChannels.Count; i <= 6; i++)
            {
                adjacentStates += ",0";
            }

            return adjacentStates;
        }
    }

    public class AdjacentChannel
    {
        public double Offset { get; set; }
        public double BW { get; set; }

        public AdjacentChannel()
        {

        }
    }

    public class AcpResult
    {
        public double ReferencePower { get; set; }

        public List<double> LowerRatio { get; set; }
        public List<double> UpperRatio { get; set; }
        public double[] Trace { get; set; }

        public AcpResult()
        {
            ReferencePower = -999;
            LowerRatio = new List<double>();
            UpperRatio = new List<double>();
            Trace = new double[0];
        }

        public ExtendedResults ExtendedResults { get; set; }
    }

    public class ExtendedResults
    {
        public double ACP_Span_result { get; set; }
        public string ACP_1_result { get; set; }
        public string ACP_2_result { get; set; }
        public string ACP_3_result { get; set; }
        public string ACP_4_result { get; set; }
        public string ACP_7_result { get; set; }
        public double RBW { get; set; }
        public double ACP_Ref_result { get; set; }
        public double ACP_CF_result { get; set; }
        public double ST { get; set; }
        public double VBW { get; set; }


        public ExtendedResults()
        {

        }
    }
}
