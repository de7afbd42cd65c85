/*
 * Runs an adjacent channel power measurement on the Vsa obtained from the connection and stores
 * the returned AcpResult in Result.
 */
using SignalStudio.Models;
using System;
using System.Windows;

namespace SignalStudio.Hardware.Capture
{
    public class VsaAcp : Acp
    {
        public VsaAcp(IServiceProvider provider) : base(provider)
        {
        }

        public override void Run(Connection connection = null)
        {
            var vsa = connection.Get<Vsa>();
            Result = vsa.MeasureAcp(ReferenceOffset, ReferenceBW, AdjacentChannels);
        }
    }
}
