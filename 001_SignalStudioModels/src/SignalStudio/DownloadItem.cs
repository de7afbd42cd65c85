/*
 * Describes one file to send from the PC to a signal generator and performs the transfer. The
 * constructors set the memory unit (Msus) and defaults, Initialize derives the instrument-side
 * name through UpdateInstrumentFileName, and HasEnoughDiskSpace can check free memory before
 * sending. Download opens the PC file, and DoDownload picks a transport from the generator model
 * and the target name. The choices are chunked MMEM:DATA for AXIe AWG models, FTP for WFM1/SWFM1
 * targets on TCPIP addresses, one streamed :MEM:DATA block, or a series of :MEM:DATA and
 * :MEM:DATA:APP commands. Progress goes to the FileDownloader, which can cancel through
 * CurrentDownloadCanceled.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using SignalStudio.Visa;
using System.Net;


namespace SignalStudio
{
    /// <summary>
    /// FileDownload object.
    /// </summary>
    public class DownloadItem
    {
        public virtual string PCFileName { get; protected set; }

        /// <summary>
        /// Memory unit such as WFM or NVWFM; it selects the prefix added to bare instrument names.
        /// </summary>
        public virtual string Msus { get; set;}

        public virtual string InstrumentFileName { get; set; }

        public virtual DateTime LastWriteTime { get; set; }

        /// <summary>
        /// Added to Msus in the instrument name only when IsMultiChannel is true.
        /// </summary>
        public virtual int Channel { get; set; }

        public virtual bool IsMultiChannel { get; set; }

        /// <summary>
        /// Set when the PC file name turns out to be an instrument path rather than a PC file.
        /// </summary>
        public virtual bool InstrumentFileNameOnly { get; set; }

        public virtual bool SelectedAfterDownload { get; set; }

        public virtual double Rms { get; set; }

        public DownloadItem()
            : this(string.Empty, string.Empty)
        { }
        /// <summary>
        /// Defaults: channel 1, instrument-path flag cleared, Rms -1.0.
        /// </summary>
        public DownloadItem(string msus, string pcFileName)
        {
            this.PCFileName = pcFileName;
            this.Msus = msus;
            this.Channel = 1;

            this.InstrumentFileNameOnly = false;
            this.Rms = -1.0;
        }

        /// <summary>
        /// NvWfm, Wfm and Swfm map to NVWFM, WFM and SWFM; for any other category Msus is not
        /// assigned.
        /// </summary>
        public DownloadItem(StorageUnit category, string pcFileName)
        {
            this.PCFileName = pcFileName;
            if (category == StorageUnit.NvWfm)
            {
                this.Msus = @"NVWFM";
            }
            else if (category == StorageUnit.Wfm)
            {
                this.Msus = @"WFM";
            }
            else if (category == StorageUnit.Swfm)
            {
                this.Msus = @"SWFM";
            }

            this.Channel = 1;
            this.InstrumentFileNameOnly = false;
            this.Rms = -1.0;
        }

        /// <summary>
        /// Clears the instrument-path flag first, because UpdateInstrumentFileName sets it again
        /// only when the PC name is an instrument path.
        /// </summary>
        public virtual void Initialize()
        {
            this.InstrumentFileNameOnly = false;
            UpdateInstrumentFileName(this.PCFileName);
        }

        /// <summary>
        /// Fills InstrumentFileName. A name that is already set is kept if it has a slash, or a
        /// colon after its first character; otherwise it only gets a memory prefix from Msus. An
        /// unset name is derived from pcFileName.
        /// </summary>
        protected void UpdateInstrumentFileName(string pcFileName)
        {
            if (pcFileName == null)
                pcFileName = string.Empty;

            if (!string.IsNullOrEmpty(InstrumentFileName))
            {
                //if filename contains '\' or '/', it is an absolute path, and no need to update file name
                if (InstrumentFileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    return;

                //if filename contains single ':', it has MSUS and needs no update                
                if (InstrumentFileName.IndexOf(':') > 0) return;

                // E.g. Msus "WFM" and name "sig" give "WFM1:sig"; if Msus matches none of the
                // three, the name stays bare.
                if (Msus.StartsWith("SWFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = "SWFM1:" + InstrumentFileName;
                }
                else if (Msus.StartsWith("WFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = "WFM1:" + InstrumentFileName;
                }
                else if (Msus.StartsWith("SNVWFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = "SNVWFM:" + InstrumentFileName;
                }
                return;
            }

            // A colon past index 2 that is not followed by a slash marks an instrument path.
            // "WFM1:sig" has its colon at 4, so InstrumentFileName becomes "WFM1:sig" and Msus
            // "WFM1". A drive path such as "C:\data\sig.bin" has its colon at 1 and is treated as
            // a PC file.
            int pos = pcFileName.IndexOf(':');
            if (pos > 2 && pos + 1 < pcFileName.Length && pcFileName[pos + 1] != '\\' && pcFileName[pos + 1] != '/')
            {
                //here we check if the PCFilename is actually a path on the instrument
                InstrumentFileName = pcFileName;
                Msus = pcFileName.Substring(0, pos);
                //special case triggered from Download Dialog
                this.InstrumentFileNameOnly = true;
                return;
            }

            // LastWriteTime changes only when the PC file exists.
            if (File.Exists(pcFileName))
            {
                FileInfo fi = new FileInfo(pcFileName);
                this.LastWriteTime = fi.LastWriteTime;
            }

            if (pcFileName.Length > 0)
            {
                string def = Path.GetFileName(pcFileName);

                // The bare file name is cut to its first 23 characters.
                if (def.Length > 23)
                    def = def.Substring(0, 23);

                if (Msus.StartsWith("WFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = @"WFM1:" + def;
                }
                else if (Msus.StartsWith("SWFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = @"SWFM1:" + def;
                }
                else if (Msus.StartsWith("SNVWFM", StringComparison.OrdinalIgnoreCase))
                {
                    InstrumentFileName = @"SNVWFM:" + def;
                }
                else
                {
                    // Only multi-channel items get the channel number: Msus "NVWFM" with Channel 2
                    // gives "NVWFM2:name". Otherwise the bare name is used with no memory prefix.
                    var channel = this.IsMultiChannel ? this.Channel.ToString(null, null) : string.Empty;

                    if (string.IsNullOrEmpty(channel))
                    {
                        InstrumentFileName = def;
                    }
                    else
                    {
                        InstrumentFileName = Msus + channel + ":" + def;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true without checking when the PC file is missing or the model is an SG model.
        /// For WFM1/SWFM1 targets it compares ARB free bytes with the file length plus 2048; other
        /// targets compare the :MEMory:FREE? reply with the file length.
        /// </summary>
        public virtual bool HasEnoughDiskSpace(SignalGenerator signalGenerator)
        {
            if (!File.Exists(this.PCFileName))
                return true;
            if (ModelNumberInfo.IsSG(signalGenerator.HardwareResource.ModelNumber))
                return true;
            FileInfo fi = new FileInfo(this.PCFileName);
            if (InstrumentFileName.StartsWith("WFM1", StringComparison.OrdinalIgnoreCase) || InstrumentFileName.StartsWith("SWFM1", StringComparison.OrdinalIgnoreCase))
            {
                long arbFreeBytes = signalGenerator.QueryArbFreeBytes();

                if (arbFreeBytes > fi.Length + 2048)
                    return true;

                // When space is short, ARB playback is switched off if it is on, so the space of
                // the selected waveform can be counted.
                string retOutput = signalGenerator.Query(":SOURce:RADio:ARB:STATe?");

                if (retOutput == "1")
                    signalGenerator.Send(":SOURce:RADio:ARB:STATe OFF");

                string fileName = signalGenerator.QuerySelectedFileName();

                if (string.IsNullOrEmpty(fileName))
                    return false;

                // That space counts only when the target has the selected waveform's name, at 4
                // bytes per point. Example: 1,000,000 free bytes, a 1,200,000-byte file and a
                // selected waveform of 100,000 points give 1,000,000 + 400,000 > 1,202,048, so the
                // result is true.
                if (InstrumentFileName.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    long fsize = signalGenerator.QueryWaveformPoints(fileName)*4;
                    return arbFreeBytes + fsize > fi.Length + 2048;
                }
                else
                    return false;
            }
            else
            {
                string retOutput = signalGenerator.Query(":MEMory:FREE?");

                if (retOutput == null)
                    retOutput = string.Empty;

                // A null reply becomes empty text before ToInt64(0) converts it; free memory must
                // be strictly larger than the file.
                long freeBytes = retOutput.ToInt64(0);

                return freeBytes > fi.Length;
            }
        }
    
        /// <summary>
        /// Returns false when the PC file does not exist or an IOException occurs while opening or
        /// sending; other exceptions reach the caller. The file is opened with read sharing, so
        /// other readers can keep it open.
        /// </summary>
        public virtual bool Download(SignalGenerator signalGenerator, FileDownloader downloader)
        {
            if (File.Exists(this.PCFileName))
            {
                try
                {
                    using (FileStream fs =
                        new FileStream(this.PCFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        DoDownload(signalGenerator, fs, this.InstrumentFileName, downloader);
                    }
                }
                catch (IOException)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// This overload and the next always return false here; derived items may override them.
        /// </summary>
        public virtual bool Download(Instrument AxieAwgDuc, FileDownloader downloader)
        {
            return false;
        }

        public virtual bool Download(ISignalGenerator signalGenerator, FileDownloader downloader)
        {
            return false;
        }

        protected virtual void DoDownload(SignalGenerator sg, Stream stream, string instrumentFileName, FileDownloader downloader)
        {
            if (ModelNumberInfo.IsPxb(sg.HardwareResource.ModelNumber))
            {
                // PXB models use NVWFM1 in place of NVWFM, e.g. "NVWFM:sig" becomes "NVWFM1:sig".
                if (instrumentFileName.StartsWith(@"NVWFM:", StringComparison.OrdinalIgnoreCase))
                    instrumentFileName = @"NVWFM1" + instrumentFileName.Substring(instrumentFileName.IndexOf(':'));
            }

            // Takes the part after the last colon; a name such as "WFM1:" leaves it empty and
            // nothing is sent.
            string name = instrumentFileName.Split(':').LastOrDefault();

            if (string.IsNullOrEmpty(name))
                return;
            if (ModelNumberInfo.IsSG(sg.HardwareResource.ModelNumber))
            {

                int posMsus = instrumentFileName.IndexOf(':');
                int posPath = instrumentFileName.IndexOfAny(new[] { '/', '\\' });

                // On SG models, a name with neither a colon nor a slash gets a prefix from Msus.
                // Any other Msus has its colons trimmed first, so Msus "NVWFM:" and name "sig"
                // give "NVWFM:sig".
                if (posMsus < 0 && posPath < 0)
                {

                    if (Msus.StartsWith("SWFM", StringComparison.OrdinalIgnoreCase))
                    {
                        instrumentFileName = "SWFM1:" + instrumentFileName;
                    }
                    else if (Msus.StartsWith("WFM", StringComparison.OrdinalIgnoreCase))
                    {
                        instrumentFileName = "WFM1:" + instrumentFileName;
                    }
                    else if (!string.IsNullOrEmpty(Msus))
                    {
                        instrumentFileName = Msus.Trim(new[] {':'}) + ":" + instrumentFileName;
                    }

                }

                if (instrumentFileName.StartsWith("WFM1:", StringComparison.OrdinalIgnoreCase) || instrumentFileName.StartsWith("SWFM1:", StringComparison.OrdinalIgnoreCase))
                {
                    // An existing waveform of the same name is deleted before sending when the new
                    // data plus 20480 bytes would exceed ARB free memory.
                    if (sg.IsFileExist(name))
                    {
                        long freeBytes = sg.QueryArbFreeBytes();
                        if (stream.Length + 20480 > freeBytes)
                        {
                            string fn = sg.QuerySelectedFileName();

                            // If the file being replaced is the selected waveform, ARB playback is
                            // stopped and confirmed with *OPC?, and SINE_TEST_WFM is selected in
                            // its place when it exists.
                            if (name.Equals(fn, StringComparison.OrdinalIgnoreCase))
                            {
                                var result = sg.Query(@":SOURce:RADio:ARB:STAT?");
                                if (result == @"1")
                                {
                                    sg.Send(@"SOURce:RAD:ARB:STAT 0");
                                    sg.Query(@"*OPC?");

                                }

                                if (sg.IsFileExist(@"WFM1:SINE_TEST_WFM"))
                                    sg.Send(@"SOUR:RAD:ARB:WAV 'WFM1:SINE_TEST_WFM'");
                            }

                            string fileName = @"WFM1:" + name;
                            sg.Send(":MEMory:DELete \"" + fileName + "\"");
                            // The wait for the deletion passes 10000 as the query timeout.
                            sg.Query(@"*OPC?", 10000);
                        }
                    }
                }
            }

            // AXIe AWG models send the file as one MMEM:DATA block fed in 81,920-byte chunks, then
            // return so no other path runs. Example: 200,000 bytes go out as 81,920, 81,920 and
            // 36,160 bytes; the short last chunk is copied to an exact-size array and ends the
            // loop. A length that is a multiple of 81,920 ends when the position reaches the
            // length.
            if (ModelNumberInfo.IsAxieAwg(sg.HardwareResource.ModelNumber))
            {
                byte[] baCurrentChunk = new byte[81920];
                uint count = 0;
                string str;
                BinaryReader reader = new BinaryReader(stream);
 
                bool firstChunk = true;
                var filename = instrumentFileName;
                var io = sg.CurrentSession();
                // Any file of the same name is removed first; no folder is passed.
                RemoveM8190AFiles(sg, filename, "");
                while (stream.Position != stream.Length)
                {
                    count = (uint)reader.Read(baCurrentChunk, 0, 81920);
                    if (count == 0)
                        break;

                    str = "MMEM:DATA \"";
                    
                    str += filename + "\",";
                    if (count < 81920)
                    {
                        byte[] partOfbaCurrentChunk = new byte[count];
                        Array.Copy(baCurrentChunk, partOfbaCurrentChunk, count);

                        if (firstChunk)
                        {
                            // The first chunk opens the block and declares the whole stream
                            // length, so later chunks go through WriteManyBlocks without a header.
                            io.WriteManyBlocksStart(str, partOfbaCurrentChunk, (int)stream.Length);
                            firstChunk = false;
                        }
                        else
                            io.WriteManyBlocks(partOfbaCurrentChunk);    
                        break;
                    }
                    

                    if (firstChunk)
                    {
                        io.WriteManyBlocksStart(str, baCurrentChunk, (int)stream.Length);
                        firstChunk = false;
                    }
                    else
                        io.WriteManyBlocks(baCurrentChunk);
                }
                // The block is closed only if at least one chunk was written; an empty stream
                // writes nothing.
                if (!firstChunk)
                    io.WriteManyBlocksEnd();

                io.Query("*OPC?");
                
                // Closing the BinaryReader also closes the stream it wraps.
                reader.Close();
                return;
            }

            if (instrumentFileName.StartsWith("SWFM1:", StringComparison.OrdinalIgnoreCase) || instrumentFileName.StartsWith("WFM1:", StringComparison.OrdinalIgnoreCase))
            {
                // On a TCPIP address with the PC file present, the waveform goes by FTP, named by
                // the part after the colon.
                if (sg.Address.StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase) && File.Exists(PCFileName))
                {
                    string fileName = instrumentFileName.Substring(instrumentFileName.IndexOf(':') + 1);
                    FtpDownload(sg, PCFileName, fileName, downloader);
                }
                else
                {
                    // limit per block is 2^32-1, 4G-1
                    if (stream.Length < 999999999)
                    {
                        SingleCommandDownload(sg, stream, instrumentFileName, downloader);
                    }
                    else
                    {
                        // Very large files are written to SNVWFM under the same name and then
                        // copied to the requested memory. The wait grows with size in units of
                        // 4,194,304 bytes: a 1,000,000,000-byte file gives 238 units, a 142,800 ms
                        // sleep and a *OPC? timeout value of 238,000.
                        string snvwfm = string.Format(CultureInfo.InvariantCulture, @"SNVWFM:{0}", name);
                        MultiCommandDownload(sg, stream, snvwfm, downloader);
                        string cpcmd = string.Format(CultureInfo.InvariantCulture, @":MEM:COPY '{0}','{1}'", snvwfm, instrumentFileName);
                        sg.Send(cpcmd);
                        int stmo = System.Convert.ToInt32(stream.Length/4194304.0);
                        System.Threading.Thread.Sleep(stmo*600);
                        sg.Query(@"*OPC?", stmo*1000);
                    }
                }
            }
            else
            {
                // Any other target, such as NVWFM, is sent as a first write followed by appended
                // pieces.
                MultiCommandDownload(sg, stream, instrumentFileName, downloader);
            }
        }
        /// <summary>
        /// RemoveM8190AFiles removes file if it exists on the module
        /// </summary>
        /// <param name="sg">
        /// PC Signal Generator
        /// </param>
        /// <param name="instFile">
        /// Name of the file at the instrument
        /// </param>
        /// <param name="instPath">
        /// Pathname to the file at the instrument
        /// </param>
        private void RemoveM8190AFiles(SignalGenerator sg, string instFile, string instPath)
        {       
            // Deletes instFile when the lowercased catalog contains a quote, the lowercased name
            // and a comma. A non-empty instPath is quoted and added to both the catalog query and
            // the delete command.
            var catCommand = "MMEM:CAT?";
            var deleteCommand = ":MMEMory:DELete ";
            if (!string.IsNullOrEmpty(instPath))
            {
                catCommand += @" ";
                catCommand += @"""" + instPath + @"""";
               
            }
            var catResult = sg.Query(catCommand).ToLower();
            if (catResult.Contains(@""""+instFile.ToLower()+@","))
            {
                    deleteCommand += @"""" + instFile + @"""";
                    if (!string.IsNullOrEmpty(instPath))
                    {
                        deleteCommand += @",""" + instPath + @"""";
                    }
                    sg.Send(deleteCommand);
                    catResult = sg.Query(catCommand).ToLower();
                    if (catResult.Contains(@"""" +instFile.ToLower()+ @","))
                    {
                        var previousSelected = @"PreviousSelected";
                        sg.Send(string.Format(@":MMEM:COPY '{0}', '{1}'", instFile, previousSelected));
                        sg.Send(string.Format(@":TRACe1:IQIM 1, '{0}', LICensed, IONLY, ON, ALEN", previousSelected));
                        sg.Send(string.Format(@":TRACe2:IQIM 1, '{0}', LICensed, QONLY, ON, ALEN", previousSelected));

                        sg.Send(deleteCommand);
                    }
                }     
        }

        /// <summary>
        /// Uploads the PC file to the instrument's FTP folder bbg1/securewave under
        /// instrumentFileName. For addresses that start with TCPIP, an optional digit and ::, the
        /// host comes from VisaServices.GetLanConnectionInfo; otherwise the raw address is used as
        /// the host.
        /// </summary>
        private void FtpDownload(SignalGenerator signalGenerator, string localFileName, string instrumentFileName, FileDownloader downloader)
        {
            string ipaddr = signalGenerator.Address;
            int port = 0;
            if (Regex.IsMatch(signalGenerator.Address, @"^TCPIP\d?::", RegexOptions.IgnoreCase))
            {
                VisaServices.GetLanConnectionInfo(signalGenerator.Address, out ipaddr, out port);
            }

            string waveformFileName = instrumentFileName;

            String ftpUri = String.Format(@"ftp://{0}/bbg1/securewave/{1}", ipaddr, waveformFileName);

            // Throws FileNotFoundException when the PC file is missing.
            if (!File.Exists(localFileName))
                throw new FileNotFoundException(localFileName);

            using (WebClient client = new WebClientEx() { Timeout = signalGenerator.TimeoutInMS })
            {
                // Progress arrives as a percentage and is passed on as a fraction from 0 to 1; a
                // false return from the FileDownloader marks the download as canceled.
                client.UploadProgressChanged += (sender, e) =>
                {
                    if (!downloader.OnDownloadProgressReport(this, new DownloadProgressReportEventArgs(e.ProgressPercentage / 100.0)))
                        downloader.CurrentDownloadCanceled = true;
                };
                client.UploadFile(new Uri(ftpUri), WebRequestMethods.Ftp.UploadFile, localFileName);
            }
        }

        /// <summary>
        /// Sends the whole stream as one :MEM:DATA block whose total length is declared with the
        /// first chunk, then fed in pieces of the model's buffer size. Because the loop is
        /// do-while, an empty stream still sends one empty chunk.
        /// </summary>
        private void SingleCommandDownload(SignalGenerator signalGenerator, Stream stream, string instrumentFileName, FileDownloader downloader)
        { 
           
            string s = ":MEM:DATA '" + instrumentFileName + "',";
            int bufferSize = GetDefaultBufferSize(signalGenerator);
            // The buffer is never larger than the stream, so a small file fits in one exact-size
            // array.
            byte[] fileByteArray = new byte[stream.Length < bufferSize ? stream.Length : bufferSize];
            lastReportPercentage = 0;
            InstrumentIOSession session = signalGenerator.CurrentSession();
            bool firstChunk = true;
            do
            {
                long l = stream.Length - stream.Position;
                byte[] baCurrentChunk;
                // A full buffer is read while enough data remains; the rest goes into a new array
                // sized to the bytes left.
                if (fileByteArray.Length <= l)      
                {
                    baCurrentChunk = fileByteArray;
                    stream.Read(fileByteArray, 0, fileByteArray.Length);
                }
                else
                {
                    baCurrentChunk = new byte[l];
                    stream.Read(baCurrentChunk, 0, baCurrentChunk.Length);
                }
                 if(firstChunk)
                    session.WriteManyBlocksStart(s, baCurrentChunk, (int)stream.Length);
                else
                    session.WriteManyBlocks(baCurrentChunk);

              if (downloader != null)
              {
                  // Progress is the fraction sent, reported only when it has grown by more than
                  // 0.1 since the last report. Example: 84,984-byte pieces of a 1,000,000-byte
                  // file add about 0.085 each, so reports come at about 0.17, 0.34, 0.51 and so
                  // on.
                  var ptge = (double)stream.Position / stream.Length;
                  if ((ptge - lastReportPercentage) > 0.1)
                  {
                      lastReportPercentage = ptge;
                      DownloadProgressReportEventArgs e = new DownloadProgressReportEventArgs(ptge);
                      downloader.OnDownloadProgressReport(this, e);
                  }
              }
              firstChunk = false;
          }
          while (stream.Position < stream.Length);

          session.WriteManyBlocksEnd();
        }

        /// <summary>
        /// Sends the stream as separate commands. The first chunk goes with :MEM:DATA and each
        /// later chunk with :MEM:DATA:APP, which appends to the same file; each chunk goes through
        /// SendBlock with 81920 as its last argument.
        /// </summary>
        private void MultiCommandDownload(SignalGenerator signalGenerator, Stream stream, string instrumentFileName, FileDownloader downloader)
        { 
         
            string s = ":MEM:DATA '" + instrumentFileName + "',";
            string s1 = ":MEM:DATA:APP '" + instrumentFileName + "',";

            int bufferSize = GetDefaultBufferSize(signalGenerator);
            
            byte[] fileByteArray = new byte[stream.Length < bufferSize ? stream.Length : bufferSize];
            lastReportPercentage = 0;

            bool firstChunk = true;
            do
            {
                string s2 = firstChunk ? s : s1;
                long l = stream.Length - stream.Position;
                byte[] baCurrentChunk;
                if (fileByteArray.Length <= l)
                {
                    baCurrentChunk = fileByteArray; 
                    stream.Read(fileByteArray, 0, fileByteArray.Length);
                }
                else
                {
                    baCurrentChunk = new byte[l];
                    stream.Read(baCurrentChunk, 0, baCurrentChunk.Length);
                }
                signalGenerator.SendBlock(s2, baCurrentChunk, 81920);
                if (downloader != null)
                {
                    var ptge = (double)stream.Position / stream.Length;
                    if ((ptge - lastReportPercentage) > 0.1)
                    {
                        lastReportPercentage = ptge;
                        DownloadProgressReportEventArgs e = new DownloadProgressReportEventArgs(ptge);
                        // A false return cancels: the flag is set and the method returns, leaving
                        // on the instrument only the chunks already sent.
                        if (!downloader.OnDownloadProgressReport(this, e))
                        {
                            downloader.CurrentDownloadCanceled = true;
                            return;
                        }
                    }
                }
                firstChunk = false;
            }
            while (stream.Position < stream.Length);
        }

        /// <summary>
        /// ESG/PSG and MXG-A models get 84,984-byte chunks; all other models get 2,097,152 bytes (2
        /// MiB).
        /// </summary>
        static int GetDefaultBufferSize(SignalGenerator sg)
        {
            if (ModelNumberInfo.IsEsgPsg(sg.HardwareResource.ModelNumber) || ModelNumberInfo.IsMxgA(sg.HardwareResource.ModelNumber))
                return 84984;
            return 2097152;
        }

        /// <summary>
        /// Static, so one value is shared by every DownloadItem; each transfer resets it to 0 when
        /// it starts.
        /// </summary>
        private static double lastReportPercentage;

        /// <summary>
        /// WebClient that applies Timeout only when it is larger than the request's own timeout, so
        /// it can raise the timeout but never lower it.
        /// </summary>
        private class WebClientEx : WebClient
        {
            public int Timeout { get; set; }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest wr = base.GetWebRequest(address);

                if (Timeout > wr.Timeout)
                    wr.Timeout = Timeout;

                return wr;
            }
        }
    }
}
