namespace SignalStudio.Visa
{
    /// <summary>
    /// A session on a VISA instrument resource of a LAN instrument ("TCPIP0::host::INSTR", "TCPIP0::host::inst0::INSTR",
    /// "TCPIP0::host::hislip0::INSTR"). With no VISA library here, the instrument is reached on its SCPI socket port.
    /// </summary>
    public class VisaIOSession : LanIOSession
    {
        /// <summary>
        /// The port on which LAN instruments serve SCPI over a raw socket.
        /// </summary>
        internal const int ScpiSocketPort = 5025;

        string m_resourceName;

        /// <summary>
        /// The host comes from the resource name, but the port is always 5025, whatever device part
        /// the name carries, "hislip0" included.
        /// </summary>
        public VisaIOSession(string resourceName)
            : base(VisaServices.GetHostNameOrIP(resourceName), ScpiSocketPort)
        {
            m_resourceName = resourceName;
        }

        /// <summary>
        /// Reports the resource name as given, so CreateSession records the INSTR form rather than
        /// the socket form.
        /// </summary>
        public override string Address
        {
            get { return m_resourceName; }
        }
    }
}
