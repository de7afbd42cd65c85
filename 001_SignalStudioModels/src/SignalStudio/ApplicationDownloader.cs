/*
 * Prepares an application's files on the PC and copies them to a signal generator's application
 * update area. CanDownloadApplicationFiles finds the application folder, which is the folder of
 * the first *.CF file it finds. It then writes a temporary manifest giving the name and size of
 * every deployable file, and fills the shared fields deployFilesList, deployFilesListFileName and
 * m_tmpFileCollection. DownloadApplicationFiles reads those fields, so it must follow a successful
 * CanDownloadApplicationFiles call. It clears the remote update folder and sends each file through
 * a SpecialDownloadItem that first creates the remote folder. Its finally block always discards
 * the list and the temporary folder, so each download needs a fresh preparation call.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SignalStudio
{
    /// <summary>
    /// Application download functionality.
    /// </summary>
    public class ApplicationDownloader
    {
        /// <summary>
        /// Name of the manifest inside the temporary folder; DownloadApplicationFiles also uses it
        /// to recognize the manifest entry in deployFilesList.
        /// </summary>
        private const string shortDeployFilesListFileName = @"DeploymentFileList.txt";
        /// <summary>
        /// Full path of the written manifest; it is empty when no manifest is prepared, and
        /// DownloadApplicationFiles then sends nothing.
        /// </summary>
        private string deployFilesListFileName = string.Empty;
        private TempFileCollection m_tmpFileCollection;
        /// <summary>
        /// Full PC paths to send, in order, with the manifest path appended last.
        /// </summary>
        private List<string> deployFilesList;
        public event DownloadProgressReportHandler DownloadProgressReport;

        #region Specialized downloader

        #region SpecialDownloader Class

        /// <summary>
        /// Download item whose instrument path is given directly rather than derived from the PC
        /// name; Msus is left empty.
        /// </summary>
        internal class SpecialDownloadItem : DownloadItem
        {
            public SpecialDownloadItem(string pcFileName, string instrumentFileName)
                : base(string.Empty, pcFileName)
            {
                this.InstrumentFileName = instrumentFileName;
            }

            /// <summary>
            /// Left empty so the instrument path given to the constructor is not rewritten from the
            /// PC file name.
            /// </summary>
            public override void Initialize()
            {

            }

            /// <summary>
            /// Always reports enough space, so no memory query is made for application files.
            /// </summary>
            public override bool HasEnoughDiskSpace(SignalGenerator signalGenerator)
            {
                return true;
            }

            /// <summary>
            /// Creates the target folder on the instrument before handing the stream to the base
            /// transfer. Example: "/VOL/APPS/Update/MyApp/sub/a.txt" yields the folder
            /// "/VOL/APPS/Update/MyApp/sub", which is converted to "\SSDAPPS\Update\MyApp\sub" and
            /// sent as RAD:HOST:RUN 'MD \SSDAPPS\Update\MyApp\sub'.
            /// </summary>
            protected override void DoDownload(SignalGenerator signalGenerator, Stream stream, string instrumentFileName, FileDownloader downloader)
            {
                int sepPosition = instrumentFileName.LastIndexOf('/');
                // If there is no slash, or the slash is the last character, the name has no folder
                // and file parts, so nothing is sent.
                if (sepPosition < 0 || sepPosition == InstrumentFileName.Length - 1)
                    return;

                string remoteDir = InstrumentFileName.Substring(0, sepPosition);
                remoteDir = ConvertToLocalPath(remoteDir);
                string rcmd = string.Format("RAD:HOST:RUN 'MD {0}'", remoteDir);
                signalGenerator.Send(rcmd);
                // The name contains slashes and Msus is empty, so the base routine adds no memory
                // prefix; on models other than AXIe AWG it sends the file through
                // MultiCommandDownload.
                base.DoDownload(signalGenerator, stream, instrumentFileName, downloader);
            }
        }

        #endregion

        /// <summary>
        /// Resets the shared state and builds the manifest in a new temporary folder. Returns false
        /// and undoes partial work when the directory is empty, when no file passes the filter, or
        /// when any step throws.
        /// </summary>
        bool GenerateIndependentDeploymentFilesList(string pcDirectory)
        {
            bool bRet = false;
            if (string.IsNullOrEmpty(pcDirectory))
                return false;

            FileStream sw = null;

            try
            {
                this.deployFilesList = new List<string>();
                this.deployFilesListFileName = string.Empty;
                this.m_tmpFileCollection = new TempFileCollection();
                // Excludes files ending in .pdb, .dll, .chm or _sx2.bit, and any path containing
                // _ts2.ldr, because that alternative has no end anchor.
                Regex regFilter = new Regex(@"\.pdb$|\.dll$|\.chm$|_sx2\.bit$|_ts2\.ldr", RegexOptions.IgnoreCase);

                IEnumerable<string> files =
                    StaticMethods.FindFiles(pcDirectory, "*.*")
                        .Where(file => !regFilter.IsMatch(file));
                if (files == null || files.Count() == 0)
                    return false;

                var list = new List<string>();
                list.AddRange(files.ToList());

                if (list == null || list.Count == 0)
                    return false;
                // The manifest goes into the BasePath of a fresh TempFileCollection, and that
                // folder is created explicitly before writing.
                this.deployFilesListFileName = this.m_tmpFileCollection.BasePath + "\\" + shortDeployFilesListFileName;
                Directory.CreateDirectory(this.m_tmpFileCollection.BasePath);
                // CreateNew throws if the file already exists; the exception lands in the catch
                // block, which cleans up.
                sw = new FileStream(this.deployFilesListFileName, FileMode.CreateNew);
              
                // Manifest format, ASCII with \n line ends: one TotalFileCount=N line, then for
                // each file a FileName= line with the bare name (no folder) and a FileSize= line
                // in bytes.
                byte[] title = Encoding.ASCII.GetBytes("TotalFileCount=" + list.Count + "\n");
                sw.Write(title, 0, title.Length);

                foreach (string fileName in list)
                {
                    FileInfo fi = new FileInfo(fileName);
                    byte[] currentFileName = Encoding.ASCII.GetBytes("FileName=" + fi.Name + "\n");
                    sw.Write(currentFileName, 0, currentFileName.Length);
                    byte[] currentFileSize = Encoding.ASCII.GetBytes("FileSize=" + fi.Length + "\n");
                    sw.Write(currentFileSize, 0, currentFileSize.Length);
                    this.deployFilesList.Add(fi.FullName);
                }
                sw.Close();
                sw = null;
                // Appended after the data files, so the manifest is the last item downloaded.
                this.deployFilesList.Add(this.deployFilesListFileName);
                bRet = true;
            }
            catch (Exception)
            {
                // On failure, closes the stream, empties the list and removes the manifest and
                // temporary folder, so DownloadApplicationFiles finds no prepared state.
                if (sw != null)
                    sw.Close();
                
                if(deployFilesList != null)
                    deployFilesList.Clear();

                if (File.Exists(this.deployFilesListFileName))
                    File.Delete(this.deployFilesListFileName);

                this.deployFilesListFileName = string.Empty;
                this.m_tmpFileCollection.Delete();

                if(Directory.Exists(this.m_tmpFileCollection.BasePath))
                    Directory.Delete(this.m_tmpFileCollection.BasePath,true);

                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns false for a null generator or when no *.CF file locates the application folder.
        /// Otherwise it returns the result of building the manifest, which also prepares the state
        /// DownloadApplicationFiles uses.
        /// </summary>
        public virtual bool CanDownloadApplicationFiles(ApplicationBase currentApp, SignalGenerator sg)
        {
            if (sg == null)
                return false;

            string pcDirectory = GetPCDirectory(currentApp);

            if (pcDirectory.Length == 0)
                return false;

            bool bRet = GenerateIndependentDeploymentFilesList(pcDirectory);

            return bRet;
        }

        /// <summary>
        /// Searches the LocalSettings working directory for *.CF files first, then the folder of
        /// the assembly that defines the application's type. Returns the directory of the first
        /// match, or an empty string when neither search finds one.
        /// </summary>
        protected virtual string GetPCDirectory(ApplicationBase currentApp)
        {
            if (currentApp == null)
                return string.Empty;

            IList<string> files = null;
            LocalSettings local = currentApp.Get<LocalSettings>();

            if (local != null)
            {
                files = StaticMethods.FindFiles(local.WorkingDirectory, "*.CF");

                if (files != null && files.Count > 0)
                {
                    return Path.GetDirectoryName(files[0]);
                }
            }

            var asm = currentApp.GetType().Assembly;
            var directory = StaticMethods.GetAssemblyDirectory(asm);
            files = StaticMethods.FindFiles(directory, "*.CF");

            if (files != null && files.Count > 0)
            {
                return Path.GetDirectoryName(files[0]);
            }
            return string.Empty;
        }

        public virtual bool DownloadApplicationFiles(ApplicationBase currentApp, SignalGenerator sg)
        {
            bool bRet = false;

            try
            {
                // Needs the state left by a successful CanDownloadApplicationFiles; returning here
                // still runs the finally block, which clears that state.
                if (deployFilesList == null || deployFilesList.Count <= 0 || string.IsNullOrEmpty(this.deployFilesListFileName) || this.m_tmpFileCollection == null || currentApp == null ||
                    sg == null)
                    return bRet;

                // Continues only when the instrument answers exactly "1" to this query.
                string ret = sg.Query(@"DIAG:APPS:CONNect?");

                if (ret != @"1")
                    return bRet;

                string pcDirectory = GetPCDirectory(currentApp);

                if (pcDirectory.Length == 0)
                    return false;

                // The application name is the last segment of the PC folder, e.g. "C:\Apps\MyApp"
                // gives "MyApp"; a trailing backslash leaves no name and the method stops.
                int pos = pcDirectory.LastIndexOf(@"\");

                if (pos < 0 || pos == pcDirectory.Length - 1)
                    return bRet;
                string strAppName = pcDirectory.Substring(pos + 1, pcDirectory.Length - pos - 1);
                string strRemoteBaseUpdateDirectory = @"/VOL/APPS/Update";
                // Deletes the previous update folder. On Windows, Path.Combine joins with a
                // backslash and gives "/VOL/APPS/Update\MyApp", which ConvertToLocalPath turns
                // into "\SSDAPPS\Update\MyApp".
                string rcmd = string.Format("RAD:HOST:RUN 'DEL {0}'", ConvertToLocalPath(Path.Combine(strRemoteBaseUpdateDirectory, strAppName)));
                sg.Send(rcmd);
                // This path still has mixed separators; BuildInstrumentFileName turns them all
                // into forward slashes for each file.
                string instrUpdateApplicationDirectory = Path.Combine(strRemoteBaseUpdateDirectory, strAppName);
                FileDownloader fileDownloader = new FileDownloader();

                for (int i = 0; i < this.deployFilesList.Count; i++)
                {
                    string pcFileName = this.deployFilesList[i];
                    SpecialDownloadItem di = null;

                    if (pcFileName.Contains(shortDeployFilesListFileName))
                    {
                        // the deployment file list will be copied to the update directory of the application directory  on the instrument
                        di = new SpecialDownloadItem(pcFileName, BuildInstrumentFileName(pcFileName,
                                                                          this.m_tmpFileCollection.BasePath,
                                                                          instrUpdateApplicationDirectory));
                    }
                    else
                    {
                        // Data files keep their path relative to the application folder, e.g.
                        // "C:\Apps\MyApp\sub\a.txt" becomes "/VOL/APPS/Update/MyApp/sub/a.txt".
                        di = new SpecialDownloadItem(pcFileName, BuildInstrumentFileName(pcFileName, pcDirectory, instrUpdateApplicationDirectory));
                    }
                    fileDownloader.Download(sg, di);
                    if (DownloadProgressReport != null)
                    {
                        // After each file, reports the percentage of files that came before it:
                        // with 4 files the values are 0, 25, 50 and 75.
                        DownloadProgressReport(this, new DownloadProgressReportEventArgs(100 * (i) / (double)deployFilesList.Count));
                    }
                }
                bRet = true;
            }
            catch 
            {
                // Any exception from a transfer ends the loop and yields false; files already sent
                // stay on the instrument.
                bRet = false;
            }
            finally
            {
                // Runs on every exit path, so the prepared list, manifest and temporary folder
                // serve at most one download attempt.
                if (deployFilesList != null)
                    deployFilesList.Clear();

                if (File.Exists(deployFilesListFileName))
                    File.Delete(deployFilesListFileName);

                this.deployFilesListFileName = string.Empty;

                if (m_tmpFileCollection != null)
                {
                    m_tmpFileCollection.Delete();

                    if (Directory.Exists(m_tmpFileCollection.BasePath))
                        Directory.Delete(m_tmpFileCollection.BasePath, true);
                }
            }

            return bRet;
        }

        #region Helper Methods

        /// <summary>
        /// Replaces the PC root with the instrument root, then turns every backslash into a forward
        /// slash.
        /// </summary>
        static string BuildInstrumentFileName(string pcFileName, string pcDirectory, string instrumentDirectory)
        {
            string sFileName = pcFileName.Replace(pcDirectory,instrumentDirectory).Replace(@"\",@"/");
            return sFileName;
        }

        /// <summary>
        /// Maps the instrument's /VOL/APPS root to \SSDAPPS and uses backslashes, the form passed
        /// in RAD:HOST:RUN commands; e.g. "/VOL/APPS/Update/MyApp" becomes "\SSDAPPS\Update\MyApp".
        /// </summary>
        static string ConvertToLocalPath(string dir)
        {
            dir = dir.Replace(@"/VOL/APPS", @"\SSDAPPS").Replace(@"/",@"\");
            return dir;
        }

        #endregion

        #endregion
    }
}
