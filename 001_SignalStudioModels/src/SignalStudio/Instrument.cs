/*
 * Wraps one instrument I/O session and turns text commands into writes, reads and binary block
 * transfers, with helpers for identification, options, licenses and mass-memory file listings.
 * Each public send or query first calls CheckConnection, which opens a session from Address when
 * none exists. The call then sets the session timeout, does the I/O and, when AutoClose is set,
 * closes the session so the next call reopens it. Failures become InstrumentConnectionException
 * only when CanThrowException is true; otherwise they are swallowed and the call returns its
 * default result. Subclasses override the empty virtual hooks for model coupling, ranges and
 * capability checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

using SignalStudio.Visa;

namespace SignalStudio
{
    #region Instrument

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Instrument : MarshalByRefObject, IDisposable, ICloneable
    {
        #region Private Fields

        // private fields
        private InstrumentIOSession session;
        /// <summary>
        /// Timeout in milliseconds applied to the session before each operation; 20000 until
        /// changed through TimeoutInMS, which accepts only -1 or more.
        /// </summary>
        private int m_timeoutInMS = 20000;
        /// <summary>
        /// Holds the address: the Address property reads and writes through this object, so
        /// replacing it in Connect(HardwareResource) also replaces the address.
        /// </summary>
        private HardwareResource hardwareResource = new HardwareResource();
        /// <summary>
        /// Per-setting limits returned by Ranges and consulted by ClipValues; subclasses may
        /// override Ranges to supply a different object.
        /// </summary>
        private Ranges range = new Ranges();

        #endregion

        // public fields

        public LicenseChecker licenseChecker = new LicenseChecker("","");

        #region Constructors & Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Instrument()
        {
            // Only stores an empty address. No session is created, and CanThrowException keeps its
            // default of false, so I/O failures on an instance built this way are swallowed rather
            // than thrown.
            this.Address = "";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Instrument(string address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // Creates the session from the address straight away; unlike the parameterless
            // constructor, later failures are raised as exceptions.
            this.Connect(address);
            this.CanThrowException = true;
        }

        public Instrument(HardwareResource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            // Adopts the resource as HardwareResource and opens a session on its address.
            this.Connect(resource);
            this.CanThrowException = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Instrument(int gpibBoardNumber, int gpibAddress)
        {
            // Builds a GPIB resource string with invariant digits; for example board 0 and address
            // 19 give GPIB0::19::INSTR.
            string address = "GPIB" + gpibBoardNumber.ToString(CultureInfo.InvariantCulture) + "::" + gpibAddress.ToString(CultureInfo.InvariantCulture) + "::INSTR";

            this.Connect(address);
            this.CanThrowException = true;
        }

        public Instrument(InstrumentIOSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The given session is used as is and not reconnected; the address is copied from it
            // so later reconnects through CheckConnection target the same resource.
            this.session = session;
            this.Address = session.Address;
            this.CanThrowException = true;
        }

        public static void StartInteractiveIO(string address)
        {
            string interactiveIOPath = null;

            const string atr = @"SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion";
            // Looks up the base directory of an installed IO tool under the local-machine
            // registry; a missing key or value leaves the path null and the method returns without
            // doing anything.
            var key = Registry.LocalMachine.OpenSubKey(atr);

            if (key != null)
            {
                var path = key.GetValue("BaseDir");
                if (path != null)
                {
                    interactiveIOPath = System.IO.Path.Combine(path.ToString(), "InteractiveIO.exe");
                }
            }

            if ((interactiveIOPath != null) && File.Exists(interactiveIOPath))
            {
                // The address is normalized first, so a bare host name is passed on as a full
                // TCPIP resource string.
                string visaResourceName = MakeVisaResourceName(address);
                Process.Start(interactiveIOPath, visaResourceName);
            }
        }

        #endregion

        #region Public Properties

        public Log Log { get; set; }

        [Browsable(false)]
        public string Address
        {
            get
            {
                // The address lives on HardwareResource; with no resource the getter returns empty
                // and the setter is ignored.
                if (this.HardwareResource != null)
                {
                    return this.HardwareResource.Address;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                if (this.HardwareResource != null)
                {
                    this.HardwareResource.Address = value;
                }
            }
        }

        public int TimeoutInMS
        {
            get
            {
                return m_timeoutInMS;
            }
            set
            {
                // Values below -1 are silently ignored and the previous timeout is kept.
                if (value >= -1)
                {
                    m_timeoutInMS = value;
                }
            }
        }

        [Browsable(false)]
        public virtual HardwareResource HardwareResource
        {
            get
            {
                return this.hardwareResource;
            }
            set
            {
                this.hardwareResource = value;
            }
        }

        /// <summary>
        /// Gets its minimum, maximum and step size value for each Setting.
        /// </summary>
        public virtual Ranges Ranges
        {
            get
            {
                return this.range;
            }
        }

        /// <summary>
        /// Every constructor that takes an argument sets this to true; while it is false, I/O
        /// errors are swallowed and methods return empty, zero or null results.
        /// </summary>
        [Browsable(false)]
        public virtual bool CanThrowException { get; set; }


        /// <summary>
        /// When true, the Send, Query, block and array calls close the session in their finally
        /// blocks.
        /// </summary>
        [Browsable(false)]
        public virtual bool AutoClose { get; set; }

        #endregion

        #region Public Methods

        #region Connect Related

        /// <summary>
        /// Check if the instrument matches the given model.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="scpi"></param>
        /// <returns></returns>
        public virtual bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            // Tries to bring the resource up through UpdateConnection before matching; an
            // unconnected resource yields false.
            if (!scpi.HardwareResource.Connected)
            {
                scpi.HardwareResource.UpdateConnection(scpi);
                if (!scpi.HardwareResource.Connected)
                {
                    return false;
                }
            }

            return false;
        }

        public virtual object Clone()
        {
            // Creates a fresh instance of the same runtime type via TypeCache, so subclasses clone
            // as themselves. When connected, the copy shares the HardwareResource object but opens
            // its own session.
            Instrument scpi = TypeCache.GetItem(this.GetType()).CreateInstance() as Instrument;

            if (scpi != null)
            {
                if (this.HardwareResource.Connected)
                {
                    scpi.Connect(this.HardwareResource);
                }
                else
                {
                    // Without a live resource only the address string is carried over to the copy.
                    scpi.Connect(this.Address);
                }
            }

            return scpi;
        }

        #endregion

        /// <summary>
        /// Couple with a valid setting.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="currentSetting"></param>
        public virtual void Couple(InstrumentModel model, Setting currentSetting) { }

        /// <summary>
        /// Update InstrumentModel to Instrument connected.
        /// </summary>
        /// <param name="model"></param>
        public virtual void UpdateModelToInstrument(InstrumentModel model) { }

        /// <summary>
        /// Update Instrument to InstrumentModel.
        /// </summary>
        /// <param name="model"></param>
        public virtual void UpdateInstrumentToModel(InstrumentModel model) { }

        /// <summary>
        /// Initialize software range based on instrument hardware configuration.
        /// </summary>
        /// <param name="model"></param>
        public virtual void InitializeRanges(InstrumentModel model) { }

        /// <summary>
        /// Query hardware for its range.
        /// </summary>
        /// <param name="model"></param>
        public virtual void QueryRanges(InstrumentModel model, Instrument scpi) { }

        /// <summary>
        /// Clip the the value of the InstrumentModel to its range.
        /// </summary>
        /// <param name="model"></param>
        public virtual void ClipValues(InstrumentModel model)
        {
            if ((model == null) || (model.SettingList == null))
            {
                return;
            }

            // Only DoubleSetting entries are handled; settings with no range entry are left
            // unchanged, and for the rest the min, max and step of the range are all passed to
            // Clip.
            foreach (DoubleSetting setting in model.SettingList.OfType<DoubleSetting>())
            {
                RangeItem<double> range = this.Ranges[setting];
                if (range != null)
                {
                    setting.Value = setting.Value.Clip(range.Min, range.Max, range.Step);
                }
            }
        }

        public virtual void Connect(string instrumentAddress)
        {
            if (instrumentAddress == null)
            {
                throw new ArgumentNullException("instrumentAddress");
            }

            // The address is stored before the old session is closed, so Address already names the
            // new target even if session creation then fails.
            Address = instrumentAddress;


            // An open previous session is closed first so that one instance does not hold two
            // sessions.
            if (session != null && session.IsConnected)
            {
                session.Close();
            }

            if (instrumentAddress.Length == 0)
            {
                session = null;
            }

            // The address passes through MakeVisaResourceName, so a bare host name becomes a TCPIP
            // resource string before the session is created.
            session = VisaServices.CreateSession(MakeVisaResourceName(instrumentAddress));
        }

        public virtual void Connect(InstrumentIOSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            Address = session.Address;

            // The old session is closed only if it is a different object; reconnecting with the
            // current session keeps it open.
            if (this.session != null && this.session.IsConnected && !ReferenceEquals(this.session, session))
            {
                this.session.Close();
            }

            this.session = session;
        }

        public virtual void Connect(HardwareResource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            // Replacing HardwareResource also moves where Address is stored, so the following
            // Connect call writes the address onto the new resource.
            this.HardwareResource = resource;

            this.Connect(resource.Address);
        }

        public virtual void Connect(HardwareResource resource, Channel instrumentChannel)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            this.HardwareResource = resource;

            this.Connect(resource.Address);
        }

        public virtual void Connect()
        {
        }

        public virtual void Disconnect()
        {
        }

        public virtual InstrumentIOSession CurrentSession()
        {
            // Returns the live session object, or null after Close, after a Relay to another
            // instance, or before any connect.
            return session;
        }

        public virtual bool CheckConnection(string name, int timeoutInMS = -1)
        {
            // Starts as failed so that, with no session at all, the method reports false or
            // throws.
            bool errorFound = true;

            // Lazily recreates a session after Close or AutoClose, as long as an address is known.
            if (session == null && !String.IsNullOrEmpty(Address))
            {
                Connect(Address);
            }

            // An empty address always throws, whatever CanThrowException says.
            if (String.IsNullOrEmpty(Address))
            {
                throw new InstrumentConnectionException("The instrument address is empty.");
            }

            if (session != null)
            {
                // A positive timeout overrides the property, while 0 or -1 falls back to
                // TimeoutInMS. For example Query with timeout 5000 connects with 5000, but
                // QueryBlock passes none and connects with TimeoutInMS.
                session.TimeoutInMS = timeoutInMS > 0 ? timeoutInMS : TimeoutInMS;
                errorFound = !session.Connect();
            }

            // The name only appears in the error message; callers pass the command text.
            if (errorFound && CanThrowException)
            {
                throw new InstrumentConnectionException(String.Format("Failed to send SCPI {0} to {1}.", name, Address));
            }

            return !errorFound;
        }

        public virtual string CheckErrorQueue()
        {
            string result;

            // Reads the first error entry; a reply starting with "0," or "+0," means the queue is
            // empty.
            string e = Query(":SYST:ERR?");
            if (e.StartsWith("+0,", StringComparison.Ordinal) || e.StartsWith("0,", StringComparison.Ordinal))
            {
                result = String.Empty;
            }
            else
            {
                StringBuilder sb = new StringBuilder(e);
                int i = 0;
                // Reads up to 20 further entries, joining them with spaces, and stops at the first
                // no-error reply.
                for (i = 0; i < 20; i++)
                {
                    e = Query(":SYST:ERR?");
                    if (e.StartsWith("+0,", StringComparison.Ordinal) || e.StartsWith("0,", StringComparison.Ordinal))
                    {
                        break;
                    }

                    sb.Append(" ");
                    sb.Append(e);
                }

                // limit queue length.
                if (i >= 10)
                {
                    // When ten or more further entries were read, *CLS is sent to clear whatever
                    // remains in the queue.
                    this.Send("*CLS");
                }

                result = sb.ToString();
            }

            return result;
        }

        /// <summary>
        ///     Splits commands and queries which are concatenated by ';' and sends them separately.
        ///     Return the result of the last query.
        /// </summary>
        /// <param name="scpiText"></param>
        /// <returns></returns>
        public virtual string SendAndQuery(string scpiText)
        {
            if (String.IsNullOrEmpty(scpiText))
            {
                return null;
            }

            // The split respects quotes, so a ';' inside a quoted parameter does not start a new
            // part.
            var split = Split(scpiText);

            var query = String.Empty;

            foreach (string s in split)
            {
                // Each part is classed by where '?' sits relative to the first space. No '?' means
                // a command; '?' with no space, or '?' directly followed by the space, means a
                // query. A space before the '?' means the '?' is inside a parameter, so the part
                // is sent as a command.
                int q = s.IndexOf('?');
                int space = s.IndexOf(' ');

                if (q < 0)
                {
                    Send(s);
                }
                else if (space < 0)
                {
                    query = Query(s);
                }
                else if (space < q)
                {
                    Send(s);
                }
                else if (q + 1 == space)
                {
                    query = Query(s);
                }
            }

            // Returns the reply of the last query part, or empty when no part was a query.
            return query;
        }

        /// <summary>
        /// Split scpi query according to sematic. 
        /// </summary>
        /// <param name="scpiText">Scpi query string.</param>
        /// <returns>List of splited strings.</returns>
        private static List<string> Split(string scpiText)
        {
            // Pieces from the ';' split are joined back together while the running count of quote
            // characters is odd. For example MMEM:DEL "a;b";*OPC? splits into MMEM:DEL "a, then
            // b", then *OPC?. After the first piece the count is 1, so it is held; after the
            // second it is 2 and MMEM:DEL "a;b" is emitted; then *OPC? is emitted alone.
            string[] splitArray = scpiText.Split(new char[] { ';' });
            List<string> splitList = new List<string>(splitArray.Length);

            string temp = string.Empty;

            // The count is never reset; only its parity matters, and single and double quotes are
            // counted together.
            var countQuotation = 0;
            for (int i = 0; i < splitArray.Length; i++)
            {
                // Re-inserts the ';' removed by the split whenever a piece is appended to a held
                // fragment.
                temp = temp.Length == 0 ? splitArray[i] : string.Concat(temp, ";", splitArray[i]);

                for (int j = 0; j < splitArray[i].Length; j++)
                {
                    if (splitArray[i][j] == Constants.DOUBLE_QUOTATION_SYMBOL || splitArray[i][j] == Constants.SINGLE_QUOTATION_SYMBOL)
                    {
                        countQuotation++;
                    }
                }

                if (countQuotation % 2 == 0)
                {
                    splitList.Add(temp.Trim());
                    temp = string.Empty;
                }
            }

            return splitList;
        }

        public virtual void Send(string command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // Opens or reopens the session as needed; when that fails and CanThrowException is
            // false, the command is silently not sent.
            bool success = this.CheckConnection(command);

            
            if (success)
            {
                // Square brackets are stripped from the header so that optional nodes are sent in
                // full form.
                command = RemoveBrackets(command);

                try
                {
                    session.TimeoutInMS = TimeoutInMS;
                    session.WriteLine(command);

                    // if the command is a query, need to read out the message.
                    string[] s = command.Trim().Split(new char[] { ' ' });
                    // If the header itself is a query, its reply is read and discarded so it
                    // cannot be mistaken for the reply to a later Query.
                    if (s[0].EndsWith(Constants.QUERY_SYMBOL, StringComparison.Ordinal))
                    {
                        session.ReadLine();
                    }
                    
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown with the command text appended, or dropped when
                    // CanThrowException is false.
                    if (this.CanThrowException)
                    {
                        throw new InstrumentConnectionException(ex.Message + "(" + command + ")", ex);
                    }
                }
                finally
                {
                    // With AutoClose each call ends with the session closed, and CheckConnection
                    // reopens it on the next call.
                    if (this.AutoClose)
                    {
                        this.Close();
                    }
                }
            }
        }

        private static string RemoveBrackets(string command)
        {
            // Removes '[' and ']' only before the first space, leaving parameters untouched. For
            // example :OUTP[:STAT] ON becomes :OUTP:STAT ON, while MMEM:DEL "x[1]" is returned
            // unchanged because its first '[' comes after the space.
            int li = command.IndexOf('[');
            if (li >= 0)
            {
                int si = command.IndexOf(' ');
                if (li < si || si < 0)
                {
                    // The capacity is only a hint; at least one bracket is removed, so the result
                    // is shorter than the input.
                    StringBuilder sb = new StringBuilder(command.Length - 1);
                    int end = (si < 0) ? command.Length : si;
                    for (int j = 0; j < command.Length; j++)
                    {
                        if (j < end)
                        {
                            if (command[j] != '[' && command[j] != ']')
                            {
                                sb.Append(command[j]);
                            }
                        }
                        else
                        {
                            sb.Append(command[j]);
                        }
                    }

                    command = sb.ToString();
                }
            }

            return command;
        }

        public virtual string Query(string command)
        {
            string response = string.Empty;
            // Uses the current TimeoutInMS as the read timeout.
            response = Query(command, this.TimeoutInMS);
            return response;
        }

        public virtual string Query(string command, int timeout)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            // -1 is allowed and goes to the session unchanged; anything lower is rejected before
            // any I/O.
            if (timeout < -1)//Starting from .Net 4, the minimum is -1
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            string result = string.Empty;

            // The timeout is passed on, so a positive value also governs the connect step.
            bool success = this.CheckConnection(command, timeout);

            if (success)
            {
                command = RemoveBrackets(command);

                try
                {
                    session.TimeoutInMS = timeout;
                    session.WriteLine(command);
                    // Exactly one line is read as the reply; line feeds at either end are then
                    // stripped.
                    string response = session.ReadLine();
                    result = RemoveTrailingLineFeed(response);
                }
                catch (IOException ex)
                {
                    if (this.CanThrowException)
                    {
                        // Read errors get a message naming the address and the command; other
                        // failures keep their original message with the command appended.
                        throw new InstrumentConnectionException(string.Format(CultureInfo.CurrentCulture, "Unable to read data from connection {0} for SCPI {1}", this.Address, command), ex);
                    }
                }
                catch (Exception ex)
                {
                    if (this.CanThrowException)
                    {
                        throw new InstrumentConnectionException(ex.Message + "(" + command + ")", ex);
                    }
                }
                finally
                {
                    if (this.AutoClose)
                    {
                        this.Close();
                    }
                }
            }

            return result;
        }
    

        public virtual void SendBlock(string cmd, byte[] data, int blockSize = 81920)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The block size is raised to at least 4096 bytes, the size of the chunks used below.
            blockSize = Math.Max(4096, blockSize);
            string trimed = cmd.Trim();
            // The data follows the header as a parameter. A command that already has parameters
            // gets a trailing comma, and a bare header gets a space. For example TRAC becomes
            // "TRAC ", and MMEM:DATA "f" becomes MMEM:DATA "f",.
            if (trimed.Contains(" "))
            {
                if (!trimed.EndsWith(",", StringComparison.Ordinal))
                {
                    cmd = trimed + ",";
                }
            }
            else
            {
                cmd = trimed + " ";
            }

            bool success = this.CheckConnection(cmd);

            if (success)
            {
                try
                {
                    session.TimeoutInMS = this.TimeoutInMS;

                    // VisaIOSession sessions, and any data no larger than blockSize, are written
                    // in one call; other sessions receive larger data in 4096-byte chunks.
                    if (session is VisaIOSession || data.Length <= blockSize)
                    {
                        session.WriteBlock(cmd, data);
                    }
                    else
                    {
                        byte[] buffer = new byte[4096];
                        int i = 0;
                        if (data.Length <= buffer.Length)
                        {
                            session.WriteBlock(cmd, data);
                            i += data.Length;
                        }
                        else
                        {
                            // The first chunk is handed to WriteManyBlocksStart together with the
                            // command and the total data length.
                            Buffer.BlockCopy(data, i, buffer, 0, buffer.Length);
                            session.WriteManyBlocksStart(cmd, buffer, data.Length);
                            i += buffer.Length;

                            // Writes each further full chunk. For example 10000 bytes with
                            // blockSize 4096 go out as 4096 at the start, 4096 here, then 1808 as
                            // the remainder.
                            for (; i + buffer.Length <= data.Length; i += buffer.Length)
                            {
                                Buffer.BlockCopy(data, i, buffer, 0, buffer.Length);
                                session.WriteManyBlocks(buffer);
                            }

                            int remainCount = data.Length - i;
                            if (remainCount > 0)
                            {
                                // The tail gets its own buffer of exact size so no leftover bytes
                                // from the previous chunk are sent.
                                buffer = new byte[remainCount];
                                Buffer.BlockCopy(data, i, buffer, 0, buffer.Length);
                                session.WriteManyBlocks(buffer);
                                i += buffer.Length;
                            }

                            // Each chunked transfer ends with WriteManyBlocksEnd after the
                            // remainder.
                            session.WriteManyBlocksEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (this.CanThrowException)
                    {
                        throw new InstrumentConnectionException(ex.Message + "(" + cmd + ")", ex);
                    }
                }
                finally
                {
                    if (this.AutoClose)
                    {
                        this.Close();
                    }
                }
            }
        }

        public virtual byte[] QueryBlock(string cmd, int timeout = 0)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }
            if (timeout < -1)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            // A timeout of 0 means TimeoutInMS is used, while -1 is passed through to the session.
            if (timeout == 0)
            {
                timeout = this.TimeoutInMS;
            }

            byte[] buffer = null;
            // The connect step uses TimeoutInMS, not the timeout argument, because no timeout is
            // passed here.
            bool success = this.CheckConnection(cmd);

            if (success)
            {
                try
                {
                    session.TimeoutInMS = timeout;
                    // ReadIEEEBlock receives the command and fills buffer; with no connection, or
                    // on a swallowed failure, the method returns null.
                    session.ReadIEEEBlock(cmd, out buffer);
                }
                catch (Exception ex)
                {
                    if (this.CanThrowException)
                    {
                        throw new InstrumentConnectionException(ex.Message + "(" + cmd + ")", ex);
                    }
                }
                finally
                {
                    if (this.AutoClose)
                    {
                        this.Close();
                    }
                }
            }

            return buffer;
        }


        public virtual string QueryArray(string query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            string result = string.Empty;

            bool success = this.CheckConnection(query);

            if (success)
            {
                try
                {
                    session.TimeoutInMS = this.TimeoutInMS;
                    // The session's QueryArray does the write and read; the result is empty when
                    // the connection fails and exceptions are suppressed.
                    string response = session.QueryArray(query);
                    result = RemoveTrailingLineFeed(response);
                }
                catch (Exception ex)
                {
                    if (this.CanThrowException)
                    {
                        throw new InstrumentConnectionException(ex.Message + "(" + query + ")", ex);
                    }
                }
                finally
                {
                    if (this.AutoClose)
                    {
                        this.Close();
                    }
                }
            }

            return result;
        }


        public virtual void SendNumber(string command, double value)
        {
            // Invariant formatting keeps '.' as the decimal separator whatever the machine's
            // culture; for example command POW with value 2.5 is sent as POW 2.5.
            this.Send(command.Trim() + " " + value.ToString(NumberFormatInfo.InvariantInfo));
        }

        public virtual double QueryNumber(string query)
        {
            double result = 0.0;

            string response = this.Query(query);

            if (!string.IsNullOrEmpty(response))
            {
                // An empty reply and a reply TryParse cannot read both give 0.0, so a zero result
                // does not prove the instrument reported zero.
                double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out result);
            }

            return result;
        }

        public virtual void SendNumberIfDifferent(string command, double value, double threshold = 1e-9)
        {
            // Queries the present value by appending the query symbol to the header, and sends
            // only when the difference exceeds threshold. For example present 0.5 and value
            // 0.5000000001 differ by 1e-10, so nothing is sent.
            double present = this.QueryNumber(command + Constants.QUERY_SYMBOL);
            if (Math.Abs(present - value) > threshold)
            {
                this.SendNumber(command, value);
            }
        }

        public virtual bool SendIfDifferent(string command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // The command must be exactly a header and one parameter separated by a single space;
            // extra spaces or an empty part throw.
            string[] split = command.Split(' ');
            if ((split.Length != 2) || (split[0].Length == 0) || (split[1].Length == 0))
            {
                throw new ArgumentOutOfRangeException("command");
            }
            
            string query = split[0];
            string value = split[1];
           
            string presentValue = this.Query(query + Constants.QUERY_SYMBOL);
            // An empty reply, as from a failed query with exceptions suppressed, is treated as a
            // wrong command.
            if (presentValue.Length == 0)
            {
                throw new InvalidOperationException("The SCPI command is incorrrect.");
            }

            // Numeric comparison applies only when both values begin with a digit, so signed
            // values such as -5 are compared as text.
            bool isNumbericParameter = Char.IsDigit(presentValue[0]) && Char.IsDigit(value[0]);

            bool diff = false;
            if (isNumbericParameter)
            {
                double newValue = value.ToDouble();
                double oldValue = presentValue.ToDouble();

                if (newValue != oldValue)
                {
                    diff = true;
                }
            }
            else
            {
                // Text compares by prefix, ignoring case, so value INTERNAL against reply INT
                // counts as equal and is not sent.
                if (!value.StartsWith(presentValue, StringComparison.OrdinalIgnoreCase))
                {
                    diff = true;
                }
            }

            if (diff)
            {
                this.Send(command);
            }

            // Returns true only when the command was actually sent.
            return diff;
        }

        /// <summary>
        /// Block the subsequent commands or queries until all pending operations are completed.
        /// </summary>
        public virtual void Wait()
        {
            this.Send("*WAI");
        }

        /// <summary>
        /// Trig one single shot for arbitrary waveform and sweep step.
        /// </summary>
        public virtual void Trig()
        {
            this.Send("*TRG");
        }

        public virtual bool QueryOpc(int timeoutInMS = 5000, int tryCountWithAutoClose = -1)
        {
            if (tryCountWithAutoClose <= 0)
            {
                // With no retry count a single OPC query decides, and any reply other than exactly
                // "1" gives false.
                string response = this.Query(Constants.OPC_QUERY, timeoutInMS);
                return (response == "1");
            }
            else
            {
                for (int i = 0; i < tryCountWithAutoClose; i++)
                {
                    try
                    {
                        string response = this.Query(Constants.OPC_QUERY, timeoutInMS);
                        if (response == "1")
                        {
                            return true;
                        }
                        else
                        {
                            // Only a LanIOSession pauses for timeoutInMS before asking again;
                            // other sessions retry at once.
                            if (session is LanIOSession)
                            {
                                Thread.Sleep(timeoutInMS);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                        // A failed attempt closes the session so the next Query reopens it through
                        // CheckConnection. It then waits one second unless this was the last try.
                        Close();

                        if (i < tryCountWithAutoClose - 1)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }

                // With all tries used up, the method throws or returns false depending on
                // CanThrowException.
                if (this.CanThrowException)
                {
                    throw new InstrumentConnectionException(string.Format("*OPC? timeout for {0}.", this.Address));
                }

                return false;
            }
        }

        public virtual bool IsWaitingForTrigger()
        {
            // Reads the operation condition register and tests bit 5 (value 32). For example a
            // reply of 40 has that bit and gives true, while 8 does not. An empty reply counts as
            // 0, and a non-integer reply makes Convert.ToInt32 throw.
            string e = Query("STATus:OPERation:CONDition?");
            int i = 0;
            if (e != null && e != string.Empty)
            {
                i = Convert.ToInt32(e, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                i = 0;
            }

            if ((i & 32) == 32)
            {
                return true;
            }

            return false;
        }

        public virtual bool IsWaitingForTrigger(int timeoutInMS)
        {
            if (!IsWaitingForTrigger())
            {
                return false;
            }

            // True only when the bit is set both before and after the wait.
            Thread.Sleep(timeoutInMS);

            return IsWaitingForTrigger();
        }

        /// <summary>
        /// Gets some errors which have been occured in the error queue.
        /// This method will query :SYST:ERR?.
        /// </summary>
        public virtual string GetErrors()
        {
            // Returns just the first queue entry; CheckErrorQueue reads further entries.
            return this.Query(":SYST:ERR?");
        }

        /// <summary>
        /// Gets the model number of this instrument. This is the return value of "*IDN?".
        /// </summary>
        /// <returns></returns>
        public virtual string GetModel()
        {
            string idn = this.Query("*IDN?");
            if ((idn != null) && (idn.Length != 0))
            {
                // The *IDN? fields are comma-separated and the model is the second. For a reply
                // Maker,M1,S1,F1 this returns M1, GetSerialNumber returns S1 and
                // GetFirmwareRevision returns F1.
                string[] elements = idn.Split(new char[] { ',' });
                string model = elements[1].Trim();
                return model;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the serial number of this instrument.
        /// </summary>
        public virtual string GetSerialNumber()
        {
            string idn = this.Query("*IDN?");

            if ((idn != null) && (idn.Length != 0))
            {
                string[] elements = idn.Split(new char[] { ',' });
                string serial = elements[2].Trim();
                return serial;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the fireware revision number of this instrument.
        /// </summary>
        public virtual string GetFirmwareRevision()
        {
            string idn = this.Query("*IDN?");
            if (!string.IsNullOrEmpty(idn))
            {
                string[] elements = idn.Split(new char[] { ',' });
                string fw = elements[3].Trim();
                return fw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the internal options of this instrument, for example:
        /// 002, 017, 430, 507, 651, 670, ...
        /// If null or empty is returned, it means there is no option installed.
        /// If this function does not work, you may see an exception.
        /// </summary>
        public virtual string GetOptions()
        {
            string modelNumber = this.GetModel();

            // Models accepted by IsSourceOptionSupported are asked through a diagnostic query, and
            // all others through *OPT?. Spaces and double quotes are trimmed from both ends of the
            // reply.
            if (IsSourceOptionSupported(modelNumber))
            {
                return this.Query(":DIAG:INFO:OPT?").Trim(new char[] { ' ', '"' });
            }

            return this.Query("*OPT?").Trim(new char[] { ' ', '"' });
        }

        /// <summary>
        /// Get the external options of this instrument, for example:
        /// B7469A, CC1-UT2, CC2-DC2-1, CC2-UT, CDMCCA-UT5, CDMPCA-UT2, CML-NFC, EMBER-A2
        /// ITU38, B7668A-100, MPT-HND-1, MPT-V8-1, B7668A-040, B7668A-010, B7668A-002
        /// If null or empty is returned, it means there is no option installed.
        /// If this function does not work, you may see an exception.
        /// </summary>
        public virtual string GetExternalOptions()
        {
            string licenses = "";

            string modelNumber = this.GetModel();

            // Only models that pass IsSourceOptionSupported, or one further model prefix, are
            // asked; for others the string stays empty and ExpandMeu returns empty. Quotes are
            // trimmed and every space removed, so entries are separated by bare commas.
            if (IsSourceOptionSupported(modelNumber) || modelNumber.StartsWith("N5106", StringComparison.Ordinal))
            {
                licenses = this.Query(":SYSTem:LICense:EXTernal:LIST?").Trim(new char[] { '"' }).Replace(" ", "");
            }

            licenses = ExpandMeu(licenses);

            return licenses;
        }

        public static string ExpandMeu(string licenses)
        {
            if (string.IsNullOrEmpty(licenses))
            {
                return String.Empty;
            }

            // The two digits after -U are read as a count, and each lower number is appended when
            // not already present. For example N1234A-U03 adds N1234A-U01 and N1234A-U02 to the
            // end of the list.
            Regex rx = new Regex("N\\d\\d\\d\\d[A-Z]-U\\d\\d");
            if (rx.IsMatch(licenses))
            {
                string[] rawLicenseIds = licenses.Split(new char[] { ',' });
                var strIDs = rawLicenseIds.Select(x => x.Trim(new char[] { ' ', ',' })).ToArray();

                // Only entries of exactly ten characters are expanded; the earlier regex test on
                // the whole string just decides whether to look at all.
                var uIDs = strIDs.Where(x => x.Length == 10 && rx.IsMatch(x));

                StringBuilder sb = new StringBuilder();
                foreach (var id in uIDs)
                {
                    var baseStr = id.Substring(0, 6);
                    var count = id.Substring(8, 2).ToInt32();
                    for (int i = 1; i < count; i++)
                    {
                        var calcID = String.Format(CultureInfo.InvariantCulture,"{0}-U{1:D2}", baseStr, i);
                        // Contains checks the whole original string, so an ID already listed
                        // anywhere in it is not appended again.
                        if (!licenses.Contains(calcID))
                        {
                            sb.Append(",");
                            sb.Append(calcID);
                        }
                    }
                }

                licenses = licenses + sb.ToString();
            }

            return licenses;
        }

        public virtual void Delete(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // The file name is wrapped in double quotes, and the method then waits up to 10 s for
            // the reply to the OPC query; the reply itself is ignored.
            this.Send(":MMEMory:DELete \"" + fileName + "\"");

            this.Query(Constants.OPC_QUERY, 10000);
        }

        public virtual IDictionary<string, long> GetCatalog(string msus)
        {
            if (msus == null)
            {
                throw new ArgumentNullException("msus");
            }

            var result = new Dictionary<string, long>();

            string response = this.Query(":MMEMory:CATalog? \"" + msus + "\"");
            
            if (string.IsNullOrEmpty(response))
            {
                return result;
            }

            // Splitting on the double-quote symbol puts each quoted entry at an odd index. For a
            // reply 1000,2000,"A.BIN,BIN,512","B,DIR,0" the odd parts are A.BIN,BIN,512 and
            // B,DIR,0, giving A.BIN mapped to 512 and B mapped to 0.
            var raw = response.Split(new char[] { Constants.DOUBLE_QUOTATION_SYMBOL });
            for (int i = 1; i < raw.Length; i += 2)
            {
                var list = raw[i].Split(new char[] { ',' });
                // Names are upper-cased with the invariant culture, which IsFileExist relies on;
                // two names that differ only in case make Dictionary.Add throw.
                var name = list[0].ToUpper(CultureInfo.InvariantCulture);
                // Entries with fewer than three fields are skipped.
                if (list.Length >= 3)
                {
                    var size = list[2].ToInt64();
                    result.Add(name, size);
                }
            }

            return result;
        }

        public virtual  bool MakeDirectory(string directoryName)
        {
            // The name is split with System.IO.Path at the platform's directory separators; a name
            // with no parent part sends nothing and returns false.
            var parentDir = System.IO.Path.GetDirectoryName(directoryName);

            if (!string.IsNullOrEmpty(parentDir))
            {
                var shortDirName = System.IO.Path.GetFileName(directoryName);
                var files = this.GetCatalog(parentDir);
                // Existing entries are compared without surrounding square brackets and ignoring
                // case.
                var flag = files.Keys.Any(x => x.Trim(new char[]{'[', ']'}).Equals(shortDirName, StringComparison.OrdinalIgnoreCase));
                if (!flag)
                {
                    // The directory name is sent unquoted; true means the command was issued, not
                    // that the instrument confirmed creating it.
                    this.Send(string.Format(":MMEM:MDIR {0}",directoryName));
                    return true;
                }
            }

            return false;
        }

        public virtual IEnumerable<string> GetCatalog(string msus, IEnumerable<string> filters)
        {
            if (msus == null)
            {
                throw new ArgumentNullException("msus");
            }

            string response = this.Query(":MMEMory:CATalog? \"" + msus + "\"");

            if (string.IsNullOrEmpty(response))
            {
                return Enumerable.Empty<string>();
            }

            var result = new List<string>();

            var raw = response.Split(new char[] { Constants.DOUBLE_QUOTATION_SYMBOL });

            if (filters == null)
            {
                filters = Enumerable.Empty<string>();
            }

            // Null filters are dropped and each remaining pattern is compiled as a regex, so an
            // invalid pattern throws here.
            var regs = filters.Where(x => x != null).Select(x => new Regex(x)).ToArray();
            
            for (int i = 1; i < raw.Length; i += 2)
            {
                var list = raw[i].Split(new char[] { ',' });
                // Unlike the dictionary overload, names keep their original case and entries with
                // any number of fields are included.
                var filename = list[0];
                
                // With no filters every name passes; otherwise a name passes when any pattern
                // matches.
                if (regs.Length == 0 || regs.Any(r => r.IsMatch(filename)))
                {
                    result.Add(filename);
                }
            }

            return result;
        }

        public virtual long QueryArbFreeBytes()
        {
            // The second comma-separated field of the WFM1 catalog reply is returned as a number;
            // an empty or single-field reply gives 0.
            string response = this.Query(":MMEMory:CATalog? \"WFM1\"");
            if (string.IsNullOrEmpty(response))
            {
                return 0;
            }

            var list = response.Split(new char[] { ',' });
            if (list.Length <= 1)
            {
                return 0;
            }

            var freeSpace = list[1].Trim().ToInt64();
            return freeSpace;
        }



        public virtual bool IsFileExist(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // Quotes are trimmed, then at most one ':' may separate a storage name from the file
            // name, and a bare name is looked up in WFM1. For example DIR:abc looks for key ABC in
            // the DIR catalog.
            fileName = fileName.Trim(new char[] { '"' });

            string[] splitable = fileName.Split(new char[] { ':' });
            if (splitable.Length > 2)
            {
                throw new ArgumentOutOfRangeException("fileName");
            }

            string path = splitable.Length == 1 ? "WFM1" : splitable[0];
            string pureFileName = splitable.Length == 1 ? fileName : splitable[1];

            var files = this.GetCatalog(path);
            // The key is upper-cased to match the keys GetCatalog builds.
            return files.ContainsKey(pureFileName.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
        }

        #endregion

        #region Static Methods

        protected static bool IsSourceOptionSupported(string modelNumber)
        {
            if (string.IsNullOrEmpty(modelNumber))
            {
                return false;
            }

            // Some model numbers must match exactly while others match by prefix; a null or empty
            // model gives false.
            bool flag = (modelNumber == "E4438C") ||    //E4438C
                         (modelNumber == "E8267D") ||    //E8267D
                         (modelNumber == "N5182A") ||     //N5182A
                         (modelNumber == "N5162A") ||     //N5162A
                         (modelNumber == "N5172B") ||     //N5172B
                         (modelNumber == "N5182B") ||     //N5182B
                         (modelNumber == "N5106A") ||     //N5106A
                         (modelNumber.StartsWith("E6607", StringComparison.Ordinal)) ||  //E6607A and E6627A
                         (modelNumber.StartsWith("E6630", StringComparison.Ordinal)) ||  //E6630A
                         (modelNumber.StartsWith("E6640", StringComparison.Ordinal)) ||  //E6640A and E6645A
                         (modelNumber.StartsWith("N5166", StringComparison.Ordinal));    //N5166B

            return flag;
        }

        public static bool Ping(string address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            return VisaServices.Ping(address);
        }

        public static string MakeVisaResourceName(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return string.Empty;
            }

            // A string with "::" after its first character is taken as a complete resource name
            // and returned as is.
            if (address.IndexOf("::") > 0)
            {
                return address;
            }

            string visaResourceName = address;

            // Addresses that VisaServices recognises as USB, GPIB or LAN resources stay unchanged.
            // Anything else, such as a bare host name H, is trimmed and becomes TCPIP0::H::INSTR.
            if (!(VisaServices.IsUsbVisaResource(address) || VisaServices.IsGpibVisaResource(address) || VisaServices.IsLanVisaResource(address)))
            {
                visaResourceName = "TCPIP0::" + address.Trim() + "::INSTR";
            }

            return visaResourceName;
        }

        private static string RemoveTrailingLineFeed(string s)
        {
            if (s != null && s.Length > 0)
            {
                // Trim removes line feeds at both ends, not only the trailing one; carriage
                // returns are kept.
                return s.Trim(new char[] { '\n' });
            }

            return s;
        }

        #endregion

        #region Object Overrides

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease no expiry, so a remote proxy to this object
            // is not dropped after the default lease time.
            return null;
        }
        #endregion

        #region IInstrument Members

        public virtual void Relay(Instrument previousConnection)
        {
            if (previousConnection == null)
            {
                throw new ArgumentNullException("previousConnection");
            }

            if (object.ReferenceEquals(this, previousConnection))
            {
                return;
            }

            // Closes this instance's own session before taking over the other's.
            this.Close();
            this.session = previousConnection.session;
            // Ownership moves here: the previous instance forgets the session, so its Close or
            // Dispose cannot close the one now in use.
            previousConnection.session = null;

            // The HardwareResource object is shared, so both instances report the same Address
            // afterwards.
            this.HardwareResource = previousConnection.HardwareResource;
        }

        public virtual bool IsConnected()
        {
            return false;
        }

        public virtual void Close()
        {
            // Closes only an open session but always drops the reference, so the next call's
            // CheckConnection creates a fresh session from Address.
            if (session != null && session.IsConnected)
            {
                session.Close();
            }

            session = null;
        }

        #endregion

        #region IDisposable Members

        public virtual void Dispose()
        {
            // The finalizer is suppressed because the session has already been closed.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Closes the session in the same way as Close.
            this.Close();
            this.session = null;
        }

        ~Instrument()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion

        // new virtual methods
        public virtual void CheckWaveformCapability(WaveformProfile waveformProfile) { }
        /// <summary>
        /// The default capability result is 1; subclasses override this with their own check.
        /// </summary>
        public virtual int CheckAcpCapability(AcpParameter acpParameter) { return 1; }
        public virtual void CheckReferenceLockedStatus(bool externelReferenceEnabled, double externelRerenceSignalFrequency) { }
        public virtual void Reset(){ }
        public void CheckInstalledLicensesReadyorNot(string licenseHeaderNodes)
        {
            // Reloads the installed-license list from the instrument through FeatureMethods before
            // checking, so each call reflects the instrument's current state.
            licenseChecker.InstalledExternalLicenses = FeatureMethods.GetInstalledLicenses(this);
            // A failed check raises InvalidLicenseException listing the installed licenses.
            var enable = this.licenseChecker.Check("N7699A-D##", licenseHeaderNodes);
            if (!enable)
            {
                throw new InvalidLicenseException("Feature not supported,installed licenses: " + this.licenseChecker.InstalledExternalLicenses);
            }
        }
    }


    #endregion


}
