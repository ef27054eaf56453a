/*
 * Collects a user's ID, name, phone, e-mail and problem text, checks each field, writes them to a
 * text file in the LOG folder beside the executable, then zips that folder and posts the zip to an
 * upload address. The upload address and the split settings are found at load time from a local
 * config file and two remote XML documents. The OK button validates on the UI thread and hands
 * zipping and uploading to a worker thread, which updates the progress bar through the dispatcher.
 * A large zip may be cut into numbered parts and sent one at a time. Closing the window deletes
 * the per-send folder and the text file.
 */
using PeldeRia.Log;
using JDEncryptUtilWrap;
using System;
using System.ComponentModel;
using System.Windows;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SendLog
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Backing fields for the five input values. Validation reads them, the issue file stores
        /// them, and they are packed into the encrypted user header.
        /// </summary>
        private string _strUID;
        private string _strName;
        private string _strPhone;
        private string _strEMail;
        private string _strProblem;
        /// <summary>
        /// Raised by NotifyPropertyChanged when one of the Str properties takes a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set by ExecSendLog before the worker thread starts. Zipping, splitting, hashing and
        /// upload all read it.
        /// </summary>
        private string m_strZipFileFullPath;
        /// <summary>
        /// Per-send folder under LOG, named by timestamp. It holds the zip and any split parts and
        /// is deleted recursively when the window closes.
        /// </summary>
        private string m_strZipFileDirPath;
        /// <summary>
        /// Lives directly in LOG, so it sits inside the folder that gets zipped.
        /// </summary>
        private string m_strIssueFileFullPath;
        /// <summary>
        /// Filled by GetLogServerPath during Loaded; it stays empty if that lookup failed.
        /// </summary>
        private string m_strURL;
        /// <summary>
        /// Only the remote config flag sets this. While false, SendLog uploads the zip whole,
        /// whatever its size.
        /// </summary>
        private bool splitUploadEnable = false;

        /// <summary>
        /// Starts as LOG under the current directory; the constructor replaces it with LOG beside
        /// the executable when the two differ.
        /// </summary>
        private readonly string m_strPath = Directory.GetCurrentDirectory() + @"\LOG";
        private readonly string m_strExeFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Fallback part size in bytes: 5 × 1024 × 1024 = 5,242,880. It is restored before each
        /// read of the remote size setting.
        /// </summary>
        private readonly int maxDefaultSplitFileSize = 5 * 1024 * 1024;
        /// <summary>
        /// Part size in bytes used by Split and SplitZipFile. The remote config may replace it with
        /// a whole number of MiB.
        /// </summary>
        private int maxSplitFileSize = 5 * 1024 * 1024;
        /// <summary>
        /// Held for the whole upload, so the blocking wait on each request runs inside one guarded
        /// section.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly string _loggerPath;
        private readonly FileLogger _logger;
        /// <summary>
        /// Timer for the current phase (zip, split or upload). Each phase replaces it and clears it
        /// when done, and the Closed handler disposes whatever is left.
        /// </summary>
        private ScopedTimer _scopedTimer;

        /// <summary>
        /// CallerMemberName fills the name only when a caller passes none; the setters below pass
        /// their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string StrUID
        {
            get { return _strUID; }
            set
            {
                // Raising only on a real change avoids notifying listeners when the same text is
                // written back.
                if (value != _strUID)
                {
                    _strUID = value;
                    NotifyPropertyChanged("StrUID");
                }
            }
        }

        public string StrName
        {
            get { return _strName; }
            set
            {
                if (value != _strName)
                {
                    _strName = value;
                    NotifyPropertyChanged("StrName");
                }
            }
        }
        public string StrPhone
        {
            get { return _strPhone; }
            set
            {
                if (value != _strPhone)
                {
                    _strPhone = value;
                    NotifyPropertyChanged("StrPhone");
                }
            }
        }
        public string StrEMail
        {
            get { return _strEMail; }
            set
            {
                if (value != _strEMail)
                {
                    _strEMail = value;
                    NotifyPropertyChanged("StrEMail");
                }
            }
        }
        public string StrProblem
        {
            get { return _strProblem; }
            set
            {
                if (value != _strProblem)
                {
                    _strProblem = value;
                    NotifyPropertyChanged("StrProblem");
                }
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Each text box gets this window as DataContext, so bindings on them resolve against
            // the Str properties.
            textBox_UID.DataContext = this;
            textBox_Name.DataContext = this;
            textBox_Phone.DataContext = this;
            textBox_EMail.DataContext = this;
            textBox_Problem.DataContext = this;

            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Closed += new EventHandler(MainWindow_Closed);

            // Using the executable's folder lets the logs be found whatever the working directory.
            // When the program starts from another directory, m_strPath moves from that
            // directory's LOG to the exe folder's LOG.
            string strLogPath = Path.GetDirectoryName(m_strExeFilePath) + @"\LOG";
            if (m_strPath != strLogPath)
            {
                m_strPath = strLogPath;
            }
            // The program's own log sits in the same LOG folder that is later zipped, which is why
            // ZipFile skips SendLog.log by name.
            _loggerPath = Path.Combine(m_strPath, "SendLog.log");
            _logger = new FileLogger(_loggerPath);
            // Each run's first log line is the start time in general date format.
            _logger.Log(LogLevel.Information, $"{DateTime.Now:G}");
        }

        private void ExecSendLog()
        {
            // Validation stops at the first failing field, which has already shown its own
            // message, so the user sees one error per click.
            if (!CheckInputData())
            {
                return;
            }
            // One send at a time: every send ends by closing the program, so OK stays off.
            button_OK.IsEnabled = false;

            try
            {
                // The issue file name pairs the typed ID with the current time, e.g.
                // A123456789-yyyyMMdd-HHmmss.txt with the time filled in.
                m_strIssueFileFullPath = Path.Combine(m_strPath, string.Format("{0}-{1:yyyyMMdd-HHmmss}.txt", StrUID, DateTime.Now));
                SaveUIData();
            }
            catch (Exception ex)
            {
                // A failed save is logged and reported, but the send still goes on without the
                // text file.
                _logger.Log(LogLevel.Error, $"儲存說明檔失敗: {ex.Message}", ex);
                MessageBox.Show("儲存說明檔失敗");
            }

            // A second timestamp names the per-send folder and the zip inside it, as
            // LOG\stamp\stamp.zip. CreateDirectory does nothing if the folder already exists.
            string strDateTime = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            m_strZipFileDirPath = Path.Combine(m_strPath, strDateTime);
            Directory.CreateDirectory(m_strZipFileDirPath);
            m_strZipFileFullPath = Path.Combine(m_strZipFileDirPath, strDateTime + ".zip");

            //壓縮檔案並上傳
            Thread thread = new Thread(() =>
            {
                // The whole LOG folder, subfolders included, is handed over; ZipFile decides which
                // files go in.
                ZipFileAndSend(m_strPath);
            });
            // Zip and upload run on this worker thread so the window keeps responding. Every UI
            // change made from that thread goes through the dispatcher.
            thread.Start();

        }

        private bool CheckInputData()
        {
            // The && chain short-circuits, so fields are checked in the order UID, name, phone,
            // e-mail, problem, and no later check runs after a failure.
            if (IsUID(StrUID) && IsName(StrName) && IsPhoneNumber(StrPhone)
                && IsEMail(StrEMail) && IsProblem(StrProblem))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true for eight digits, or for one letter plus nine digits whose last digit
        /// matches the weighted check below. Every failure shows the same message.
        /// </summary>
        private bool IsUID(string strUID)
        {
            if (string.IsNullOrWhiteSpace(strUID))
            {
                MessageBox.Show("身分證號輸入有誤！");
                return false;
            }
            
            //如果是統一編號
            Regex regex = new Regex(@"^\d{8}$");
            // Eight digits are accepted as they stand, with no checksum.
            if (regex.IsMatch(strUID))
            {
                return true;
            }

            //使用正則表達式判斷是否符合身分證號格式
            regex = new Regex(@"^[A-Za-z]{1}[0-9]{9}$");
            // Any other value must be one letter, in either case, followed by nine digits.
            bool bInvalid = string.IsNullOrWhiteSpace(strUID) || !regex.IsMatch(strUID);
            if (bInvalid)
            {
                MessageBox.Show("身分證號輸入有誤！");
                return false;
            }

            //A~Z為10~35(A:10;B:11..H:17;J:18;K:19;L:20;M:21;N:22;P:23;Q:24;R:25;S:26;T:27;U:28;V:29;X:30;Y:31;W:32;Z:33;I:34;O:35)
            int[] siPowers = new int[10];
            // A letter's code is its index here plus 10, matching the table above. The code's tens
            // digit is weighted 1 and its units digit 9.
            string[] sCode = new string[26] { "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "Q", "R", "S", "T", "U", "V", "X", "Y", "W", "Z", "I", "O" };
            string sLetter = strUID.Substring(0, 1);
            sLetter = sLetter.ToUpper();
            // For A: index 0 gives code 10, so siPowers[0] = 1 and siPowers[1] = 0 × 9 = 0. The
            // regex guarantees a letter and all 26 are listed, so a match is found; i is bumped,
            // but the loop exits at once.
            for (int i = 0; i < sCode.Length; i++)
            {
                if (sCode[i] == sLetter)
                {
                    i = i + 10;
                    siPowers[0] = i / 10;
                    siPowers[1] = (i % 10) * 9;
                    break;
                }
            }

            //將第二個字母至倒數第二個字母分別乘上8,7,6,5,4,3,2,1相加
            for (int i = 2; i < 10; i++)
            {
                // Characters 1 to 8 get weights 8 down to 1 and go into siPowers[2..9]. For
                // A123456789 that is 1×8 + 2×7 + 3×6 + 4×5 + 5×4 + 6×3 + 7×2 + 8×1 = 120.
                siPowers[i] = Convert.ToInt32(strUID.Substring(i - 1, 1)) * (10 - i);
            }

            //將相加後的數值除以10的餘數以10減之，即為檢查碼，比較此值與倒數第一個字母的檢查碼進行判斷。
            if ((10 - siPowers.Sum() % 10) % 10 != Convert.ToInt32(strUID.Substring(9, 1)))
            {
                // For A123456789 the sum is 1 + 0 + 120 = 121, and (10 − 1) % 10 = 9 equals the
                // last digit, so it passes. The outer % 10 turns a sum ending in 0 into check
                // digit 0.
                MessageBox.Show("身分證號輸入有誤！");
                return false;
            }
            return true;
        }
        private bool IsName(string strName)
        {
            if (string.IsNullOrWhiteSpace(strName))
            {
                MessageBox.Show("姓名稱呼輸入有誤！");
                return false;
            }
            return true;
        }
        private bool IsPhoneNumber(string strNumber)
        {
            // Digits only, at least one. Spaces, dashes or a leading + fail.
            if (!string.IsNullOrWhiteSpace(strNumber) && Regex.Match(strNumber, @"^[0-9]*$").Success)
            {
                return true;
            }
            MessageBox.Show("電話號碼輸入格式有誤！");
            return false;
        }
        private bool IsEMail(string strEMail)
        {
            bool bInvalid = string.IsNullOrWhiteSpace(strEMail) || !Regex.IsMatch(strEMail, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
            if (bInvalid)
            {
                MessageBox.Show("E-Mail 輸入有誤！");
                return false;
            }
            return true;
        }
        private bool IsProblem(string strProblem)
        {
            if (string.IsNullOrWhiteSpace(strProblem))
            {
                MessageBox.Show("問題描述輸入有誤！");
                return false;
            }
            return true;
        }

        private void SaveUIData()
        {
            // The StreamWriter path constructor creates the file, or overwrites one of the same
            // name.
            string strFileName = m_strIssueFileFullPath;

            //Write the string to a file.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(strFileName))
            {
                // Writes one label-and-value line per field, in the same order as validation.
                file.Write("身分證字號：");
                file.WriteLine(StrUID);

                file.Write("姓名稱呼：");
                file.WriteLine(StrName);

                file.Write("連絡電話：");
                file.WriteLine(StrPhone);

                file.Write("E-Mail：");
                file.WriteLine(StrEMail);

                file.Write("問題描述：");
                file.WriteLine(StrProblem);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Each dispatcher Invoke blocks until the UI thread has applied
        /// the change.
        /// </summary>
        private void ZipFileAndSend(string sDir)
        {
            //壓縮檔案
            this.Dispatcher.Invoke(() =>
            {
                this.progressBar.Visibility = Visibility.Visible;
                this.progressBar.IsIndeterminate = true;

                this.progressBarText.Visibility = Visibility.Visible;
                this.progressBarText.Text = "正在壓縮檔案...";
            });

            // On failure ZipFile has already reported and asked for shutdown, so nothing is
            // uploaded.
            if (!ZipFile(sDir))
            {
                return;
            }

            // The indeterminate bar is hidden before upload because both upload paths show their
            // own progress.
            this.Dispatcher.Invoke(() =>
            {
                this.progressBar.Visibility = Visibility.Hidden;
                this.progressBar.IsIndeterminate = false;

                this.progressBarText.Visibility = Visibility.Hidden;
                this.progressBarText.Text = "";
            });

            this.SendLog();
        }

        private bool ZipFile(string sDir)
        {
            //壓縮檔案
            try
            {
                // The logged size skips .zip files and .zip.NNN parts.
                _logger.Log(LogLevel.Information, $"Log Folder Size is {FormatFileSize(GetFolderSize(sDir))}");
                // The callback reads the zip's length and reports seconds to three decimals
                // together with the formatted size.
                _scopedTimer = new ScopedTimer("Zip File", (string name, TimeSpan elapsed) =>
                {
                    FileInfo fileInfo = new FileInfo(m_strZipFileFullPath);
                    _logger.Log(LogLevel.Information, $"{name} completed in {(elapsed.TotalMilliseconds / 1000):F3} s (Size={FormatFileSize(fileInfo.Length)})");
                });

                using (FileStream zipToOpen = new FileStream(m_strZipFileFullPath, FileMode.OpenOrCreate))
                {
                    // leaveOpen true leaves closing the file stream to the outer using.
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create, true))
                    {
                        // Entry names are paths relative to LOG, so LOG\sub\a.log becomes
                        // sub\a.log and the folder layout is kept inside the zip.
                        string baseDir = m_strPath + "\\";
                        foreach (string file in Directory.GetFiles(sDir, "*", SearchOption.AllDirectories))
                        {
                            // Skips the zip being written and any older zips (.zip), split parts
                            // such as x.zip.001 (.zip before the last extension), and SendLog.log
                            // in any folder. All three checks ignore case.
                            if (string.Compare(Path.GetExtension(file), ".zip", true) != 0 &&
                                string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(file)), ".zip", true) != 0 &&
                                string.Compare(Path.GetFileName(file).ToLower(), "sendlog.log") != 0)
                            {
                                string entryName = file.Replace(baseDir, "");

                                FileStream streamToRead = null;
                                try
                                {
                                    // A file that cannot be opened for reading, for example one
                                    // another process holds exclusively, is logged and left out
                                    // rather than failing the whole zip.
                                    streamToRead = new FileStream(file, FileMode.Open, FileAccess.Read);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Log(LogLevel.Error, $"開啟檔案失敗: {ex.Message}", ex);
                                    continue;
                                }

                                try
                                {
                                    // Fastest trades size for speed. Each entry stream is closed
                                    // before the next entry is created, as Create mode requires.
                                    using (Stream streamToWrite = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
                                    {
                                        streamToRead.CopyTo(streamToWrite);
                                    }
                                }
                                finally
                                {
                                    // The source is closed even when copying throws; that
                                    // exception then reaches the outer catch.
                                    streamToRead.Close();
                                }
                            }
                        }
                    }
                }

                // Reached only after both using blocks have closed the zip, so its length is final
                // when the timer callback reads it.
                _scopedTimer.Dispose();
                _scopedTimer = null;
                return true;
            }
            catch (Exception ex)
            {
                // No zip to time, and none to upload: the program only shuts down.
                _scopedTimer = null;
                // ShowMsgAndExit logs, shows the message and requests shutdown on the UI thread.
                // Returning false stops ZipFileAndSend before any upload.
                ShowMsgAndExit(LogLevel.Error, $"壓縮檔案失敗: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Split the file into smaller parts after completing the ZIP compression.
        /// </summary>
        /// <param name="updateSplitFileFullPaths"></param>
        /// <returns>True if the file is split into multiple files. Otherwise, false.</returns>
        private bool Split(out List<string> updateSplitFileFullPaths)
        {
            FileInfo zipFileInfo = new FileInfo(m_strZipFileFullPath);
            if (!zipFileInfo.Exists)
            {
                // A missing zip yields an empty list and false, so SendLog falls back to
                // UploadFile.
                updateSplitFileFullPaths = new List<string>();
                return false;
            }
            else if (zipFileInfo.Length <= maxSplitFileSize)
            {
                // A zip at or under the part size, e.g. 3 MiB against a 5 MiB limit, is listed
                // alone. The false result sends SendLog to the single upload.
                updateSplitFileFullPaths = new List<string> { m_strZipFileFullPath };
                return false;
            }
            else
            {
                return SplitZipFile(zipFileInfo, out updateSplitFileFullPaths);
            }
        }

        /// <summary>
        /// Core file splitting logic.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="updateSplitFileFullPaths"></param>
        /// <returns>returns True if the file is split into multiple files. Otherwise, false.</returns>
        private bool SplitZipFile(FileInfo fileInfo, out List<string> updateSplitFileFullPaths)
        {
            // The list is created first so the out parameter is assigned even on the null return.
            updateSplitFileFullPaths = new List<string>();
            if (fileInfo == null)
            {
                return false;
            }
            string splitLogMessage = "";

            // The callback captures the splitLogMessage variable itself, so it reports the text
            // assigned after the loop.
            _scopedTimer = new ScopedTimer("Split Zip File", (string name, TimeSpan elapsed) =>
            {
                _logger.Log(LogLevel.Information, $"Split completed in {(elapsed.TotalMilliseconds / 1000):F3}s ({splitLogMessage})");
            });

            using (FileStream reader = fileInfo.OpenRead())
            {
                // The part count rounds up: a 12 MiB zip with 5 MiB parts gives ceil(2.4) = 3
                // parts of 5, 5 and 2 MiB.
                int totalChunkCount = (int)Math.Ceiling((double)fileInfo.Length / maxSplitFileSize);
                // One buffer of the part size is reused for every part.
                byte[] buffer = new byte[maxSplitFileSize];

                for (int chunkCounter = 1; chunkCounter <= totalChunkCount; chunkCounter++)
                {
                    // Parts are named after the zip with a three-digit, 1-based suffix: x.zip.001,
                    // x.zip.002, and so on.
                    string splitFileFullPath = m_strZipFileFullPath + "." + chunkCounter.ToString().PadLeft(3, '0');
                    using (FileStream writer = new FileStream(splitFileFullPath, FileMode.OpenOrCreate))
                    {
                        // Each part takes the next read of up to one buffer from the shared
                        // reader, so parts follow file order.
                        int length = reader.Read(buffer, 0, buffer.Length);
                        writer.Write(buffer, 0, length);
                    }
                    updateSplitFileFullPaths.Add(splitFileFullPath);
                }
            }

            splitLogMessage = $" (Parts={updateSplitFileFullPaths.Count}, MaxPart={FormatFileSize(maxSplitFileSize)})";
            _scopedTimer?.Dispose();
            _scopedTimer = null;
            return true;
        }

        private void SendLog()
        {
            // Split runs only when the config turned splitting on. A false result (zip missing, or
            // small enough) falls through to the single upload.
            if (splitUploadEnable && Split(out List<string> updateSplitFileFullPaths))
            {
                UploadSplitFile(new Uri(m_strURL), updateSplitFileFullPaths);
            }
            else
            {
                UploadFile(new Uri(m_strURL), null);
            }
        }

        /// <summary>
        /// Based case of non-split upload.
        /// </summary>
        /// <param name="sUrl"></param>
        /// <param name="threadCount"></param>
        /// <returns></returns>
        private bool UploadFile(Uri sUrl, Thread threadCount)
        {
            try
            {
                // UploadCompletedHandler ends this timer when the request finishes.
                _scopedTimer = new ScopedTimer("Upload File", (string name, TimeSpan elapsed) =>
                {
                    _logger.Log(LogLevel.Information, $"{name} completed in {(elapsed.TotalMilliseconds / 1000):F3} s");
                });

                lock (m_Lock)
                {
                    // The completion event settles this task. Waiting on it turns the async upload
                    // into a blocking call on the worker thread.
                    var tcs = new TaskCompletionSource<bool>();
                    // The file header carries the ID, creation time and SHA-256 of the zip; the
                    // user header carries all five fields. Both are encrypted.
                    var client = new WebClient
                    {
                        Headers =
                        {
                            { "X-XT-SENDLOG", GenerateSendLogHeaderValue(m_strZipFileFullPath)},
                            { "X-XT-USERINFO", GenerateSendLogHeaderUser()}
                        }
                    };
                    client.UploadProgressChanged += UploadProgressChangedHandler;
                    client.UploadFileCompleted += (sender, args) => UploadCompletedHandler(tcs, args);
                    // WebClient sends the zip as a multipart form POST to the resolved URL.
                    client.UploadFileAsync(sUrl, "POST", m_strZipFileFullPath);
                    // A cancelled or faulted task makes Wait throw an AggregateException, which
                    // the catch below reports before shutdown.
                    tcs.Task.Wait();
                }
                
                // Reached only after a successful upload, once the handler's done message has been
                // dismissed.
                this.Dispatcher.Invoke(() =>
                {
                    Application.Current?.Shutdown();
                });

                return true;
            }
            catch (Exception ex)
            {
                ShowMsgAndExit(LogLevel.Error, "Log 上傳失敗！" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Based case of split upload.
        /// </summary>
        /// <param name="sUrl"></param>
        /// <param name="updateSplitFileFullPaths"></param>
        /// <returns></returns>
        private bool UploadSplitFile(Uri sUrl, List<String> updateSplitFileFullPaths)
        {
            try
            {
                // This overall timer spans every part and is disposed only after all parts
                // succeed.
                _scopedTimer = new ScopedTimer("Upload", (string name, TimeSpan elapsed) =>
                {
                    FileInfo fileInfo = new FileInfo(m_strZipFileFullPath);
                    _logger.Log(LogLevel.Information, $"{name} completed in {(elapsed.TotalMilliseconds / 1000):F3} s ({updateSplitFileFullPaths.Count} parts, TotalSize={FormatFileSize(fileInfo.Length)})");
                });

                lock (m_Lock)
                {
                    // The user header does not depend on the file, so it is encrypted once and
                    // reused for every part.
                    string userHeaderValue = GenerateSendLogHeaderUser();
                    var uploadSucc = true;
                    var fileIndex = 1;

                    // The bar's range is the part count, so each part moves it one step.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.progressBar.Visibility = Visibility.Visible;
                        this.progressBar.Minimum = 0;
                        this.progressBar.Maximum = updateSplitFileFullPaths.Count;

                        this.progressBarText.Visibility = Visibility.Visible;
                        this.progressBarText.Text = "正在上傳檔案... 0%";
                    });

                    double progressBarValue = 0;
                    // Percent per part: with 4 parts the increment is 25, so the text shows 0%,
                    // 25%, 50% and 75% while parts 1 to 4 upload.
                    double progressBarIncrement = 1.0 / updateSplitFileFullPaths.Count * 100;
                    ScopedTimer partTimer = null;

                    foreach (string splitFileFullPath in updateSplitFileFullPaths)
                    {
                        // Each part gets its own timer, named like Upload Part 2/4.
                        partTimer = new ScopedTimer($"Upload Part {fileIndex}/{updateSplitFileFullPaths.Count}", (string name, TimeSpan elapsed) =>
                        {
                            _logger.Log(LogLevel.Information, $"{name} completed in {(elapsed.TotalMilliseconds / 1000):F3} s");
                        });

                        var tcs = new TaskCompletionSource<bool>();
                        // Beyond the two encrypted headers, FC carries the total part count and FI
                        // this part's 1-based index, e.g. 4 and 2.
                        var client = new WebClient
                        {
                            Headers =
                            {
                                { "X-XT-SENDLOG", GenerateSendLogHeaderValue(splitFileFullPath) },
                                { "X-XT-USERINFO", userHeaderValue },
                                { "X-XT-FILESPLIT-FC", updateSplitFileFullPaths.Count.ToString() },
                                { "X-XT-FILESPLIT-FI", fileIndex.ToString() }
                            }
                        };

                        // The lambda captures fileIndex and progressBarValue themselves, not
                        // copies, so it shows the values current when the event fires.
                        client.UploadProgressChanged += (sender, args) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                this.progressBar.Value = fileIndex;
                                this.progressBarText.Text = $"正在上傳檔案... {progressBarValue:F0}%";
                            });
                        };
                        // Passing true tells the handler to stay silent and leave timers and
                        // messages to this loop.
                        client.UploadFileCompleted += (sender, args) => UploadCompletedHandler(tcs, args, true);
                        client.UploadFileAsync(sUrl, "POST", splitFileFullPath);
                        // Parts go one at a time: the next request starts only after this one's
                        // completion event.
                        tcs.Task.Wait();

                        // A cancelled or failed part stops the loop, and later parts are not sent.
                        if (tcs.Task.IsCanceled)
                        {
                            partTimer?.Dispose();
                            partTimer = null;
                            ShowMsgAndExit(LogLevel.Error, "Log 上傳取消！");
                            uploadSucc = false;
                            break;
                        }

                        if (tcs.Task.Exception != null)
                        {
                            partTimer?.Dispose();
                            partTimer = null;
                            ShowMsgAndExit(LogLevel.Error, $"Log 上傳失敗, {tcs.Task.Exception}", tcs.Task.Exception);
                            uploadSucc = false;
                            break;
                        }

                        partTimer?.Dispose();
                        partTimer = null;
                        fileIndex++;
                        progressBarValue += progressBarIncrement;
                    }

                    // Success is reported at Information level through ShowMsgAndExit, which also
                    // logs it and shuts down.
                    if (uploadSucc)
                    {
                        _scopedTimer?.Dispose();
                        _scopedTimer = null;
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowMsgAndExit(LogLevel.Information, "Log 上傳完成！");
                        });
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ShowMsgAndExit(LogLevel.Error, "Log 上傳失敗！" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Before encryption the value is ID_yyyyMMddHHmmss_hash, using the file's local creation
        /// time and a 44-character Base64 SHA-256 of its content. The hash part is empty if hashing
        /// failed.
        /// </summary>
        private string GenerateSendLogHeaderValue(string fileName)
        {
            // UID+_+檔案日期(yyyyMMddHHmmss)+_+hash
            string strHash = HashFile(fileName);
            string strFileDateTime = File.GetCreationTime(fileName).ToString("yyyyMMddHHmmss");
            string strValue = StrUID + "_" + strFileDateTime + "_" + strHash;
            return JDEncrypt(strValue);
        }

        /// <summary>
        /// The five fields are joined with underscores in fixed order and encrypted as one string.
        /// </summary>
        private string GenerateSendLogHeaderUser()
        {
            //將用戶身分證字號，姓名，電話，EMAIL，說明加密
            string strValue = StrUID + "_" + StrName + "_" + StrPhone + "_" + StrEMail + "_" + StrProblem;
            return JDEncrypt(strValue);
        }

        private string HashFile(string fileName)
        {
            string hashResult = "";
            // Failures while opening are not caught here and reach the caller's catch. Only I/O or
            // access errors while hashing give an empty result.
            using (FileStream fileStream = File.OpenRead(fileName))
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    try
                    {
                        fileStream.Position = 0;
                        hashResult = Convert.ToBase64String(sha256.ComputeHash(fileStream));
                    }
                    catch (IOException ex)
                    {
                        _logger.Log(LogLevel.Error, $"I/O Exception: {ex.Message}", ex);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.Log(LogLevel.Error, $"Access Exception: {ex.Message}", ex);
                    }
                }
            }
            return hashResult;
        }

        /// <summary>
        /// EncryptMessage fills a native pointer. The ANSI string is copied out with
        /// PtrToStringAnsi before the buffer goes back to FreeBuffer, and a false result gives an
        /// empty header value.
        /// </summary>
        private string JDEncrypt(string msg)
        {
            IntPtr ptrLocalBuffer = IntPtr.Zero;
            if (!JDEncryptUtil.EncryptMessage(msg, ref ptrLocalBuffer))
            {
                return "";
            }
            string strCiphertxt = Marshal.PtrToStringAnsi(ptrLocalBuffer);
            JDEncryptUtil.FreeBuffer(ptrLocalBuffer);
            ptrLocalBuffer = IntPtr.Zero;
            return strCiphertxt;
        }

        private void UploadCompletedHandler(TaskCompletionSource<bool> tcs, UploadFileCompletedEventArgs e, bool isSplitUpload = false)
        {
            // For a single upload this handler ends the upload timer and reports the outcome
            // itself. Split uploads pass true and report in UploadSplitFile.
            if (!isSplitUpload)
            {
                _scopedTimer?.Dispose();
                _scopedTimer = null;
            }

            if (e.Cancelled)
            {
                if (!isSplitUpload)
                {
                    _logger.Log(LogLevel.Information, "UploadFile canceled.");
                    MessageBox.Show("Log 上傳取消！");
                }
                // TrySetCanceled, TrySetException and TrySetResult return false instead of
                // throwing once the task is settled, so a repeated event cannot crash the handler.
                tcs.TrySetCanceled();
                return;
            }
            else if (e.Error != null)
            {
                if (!isSplitUpload)
                {
                    _logger.Log(LogLevel.Error, "UploadFile failed: " + e.Error.Message, e.Error);
                    MessageBox.Show(e.Error.ToString());
                }
                tcs.TrySetException(e.Error);
                return;
            }

            if (!isSplitUpload)
            {
                // The label update goes through the dispatcher because this handler may run off
                // the UI thread. The message box then holds the waiting upload thread until it is
                // dismissed, since the result is set afterwards.
                this.Dispatcher.Invoke<string>(() => progressBarText.Text = "上傳完成！");
                _logger.Log(LogLevel.Information, "UploadFile completed successfully.");
                MessageBox.Show("Log 上傳完成！");
            }
            tcs.TrySetResult(true);
        }

        /// <summary>
        /// Only the single upload subscribes this handler. The 0–100 percentage goes straight into
        /// the bar's Value.
        /// </summary>
        private void UploadProgressChangedHandler(object sender, UploadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.progressBar.Visibility = Visibility.Visible;
                this.progressBar.Value = e.ProgressPercentage;

                this.progressBarText.Visibility = Visibility.Visible;
                this.progressBarText.Text = $"正在上傳檔案... {e.ProgressPercentage}%";
            });
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The command line is read first, so a UserID argument fills the ID before the server
            // lookup.
            ParseCommandLineArgs();

            String strIcoPath = Path.GetDirectoryName(m_strExeFilePath) + @"\SendLog.ico";
            if (File.Exists(strIcoPath))
            {
                Uri iconUri = new Uri(strIcoPath, UriKind.RelativeOrAbsolute);
                this.Icon = BitmapFrame.Create(iconUri);
            }

            // Set process-wide before GetLogServerPath, so its HTTPS loads and the later uploads
            // use TLS 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;

            // The lookups run here on the UI thread, so the window waits on them while loading.
            m_strURL = GetLogServerPath();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            ExecSendLog();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Works in three steps. Das.cfg gives the ID and the first Das host; that host's
        /// TSGetServer.aspx gives a Location; the location's TSGetConfig.aspx gives the upload
        /// address and the split settings.
        /// </summary>
        private string GetLogServerPath()
        {
            try
            {
                //讀取各項設定檔
                string configProtocol = "https";
                string uploadProtocol = "https";
                _logger.Log(LogLevel.Information, $"Config Protocol: {configProtocol}, Upload Protocol: {uploadProtocol}");

                String dasCfgPath = Path.GetDirectoryName(m_strExeFilePath) + @"\Das.cfg";
                // ShowMsgAndExit returns here, so the method carries on. A missing file then makes
                // XDocument.Load throw into the catch below.
                if (!File.Exists(dasCfgPath))
                {
                    ShowMsgAndExit(LogLevel.Error, $"{dasCfgPath} not exists.");
                }

                XDocument doc = XDocument.Load(dasCfgPath);
                XElement element = doc?.XPathSelectElement("/Config/CustomerXml/Item");
                string strID = element?.Attribute("ID")?.Value;
                // Das may list several hosts separated by semicolons. Only the first non-empty one
                // is used, trimmed, so "h1; h2" gives h1.
                string strDas = element?.Attribute("Das")?.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)?.FirstOrDefault()?.Trim();
                if (string.IsNullOrEmpty(strID) || string.IsNullOrEmpty(strDas))
                {
                    ShowMsgAndExit(LogLevel.Error, "Can not get valid ID and server position.");
                }

                // Both remote calls use configProtocol and pass the ID as query parameter a.
                doc = XDocument.Load(configProtocol + "://" + strDas + @"/TSGetServer.aspx?a=" + strID);
                element = doc?.XPathSelectElement("/Result/Data/Server");
                string strLocation = element?.Attribute("Location")?.Value;
                if (string.IsNullOrEmpty(strLocation))
                {
                    ShowMsgAndExit(LogLevel.Error, "Can not get valid Location.");
                }

                doc = XDocument.Load(configProtocol + "://" + strLocation + @"/TSGetConfig.aspx?a=" + strID);
                element = doc?.XPathSelectElement("/Result/Data/SendLogServerVer2");
                string strSendServerPath = "";
                // SendLogServerVer2 is a full URL prefix with FileUpLoad.aspx appended directly,
                // so its value must end with a slash. Otherwise the older SendLogServer host gets
                // uploadProtocol and a fixed path.
                if (element != null)
                {
                    strSendServerPath = element?.Value + @"FileUpLoad.aspx";
                }
                else
                {
                    element = doc?.XPathSelectElement("/Result/Data/SendLogServer");
                    string strSendServer = element?.Value;
                    if (string.IsNullOrEmpty(strSendServer))
                    {
                        ShowMsgAndExit(LogLevel.Error, "Can not get valid SendLogServer.");
                    }
                    strSendServerPath = uploadProtocol + "://" + strSendServer + @"/FileUpLoadMgr/FileUpLoad.aspx";
                }

                element = doc?.XPathSelectElement("/Result/Data/SendLogSplitUploadEnable");
                if (element != null)
                {
                    string strSplitUploadEnable = element?.Value;
                    // Only the exact text 1 enables splitting; anything else, or a missing
                    // element, leaves it off.
                    splitUploadEnable = (strSplitUploadEnable == "1");
                }
                else
                {
                    splitUploadEnable = false;
                }

                // Reset first, so a missing, non-numeric or non-positive value keeps 5 MiB. A
                // value of 10 gives 10 × 1024 × 1024 = 10,485,760 bytes.
                maxSplitFileSize = maxDefaultSplitFileSize;
                element = doc?.XPathSelectElement("/Result/Data/SendLogSplitFileSize");
                if (element != null)
                {
                    string strMaxSplitFileSize = element?.Value;
                    if (int.TryParse(strMaxSplitFileSize, out int maxSplitSizeInMB))
                    {
                        if (maxSplitSizeInMB > 0)
                        {
                            maxSplitFileSize = maxSplitSizeInMB * 1024 * 1024;
                        }
                    }
                }

                return strSendServerPath;
            }
            catch (Exception ex)
            {
                // On any failure the user is told and shutdown is requested; the empty return
                // leaves m_strURL empty.
                ShowMsgAndExit(LogLevel.Error, "Unable to open SendLog.", ex);
            }
            return "";
        }

        private void ParseCommandLineArgs()
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>();
            // Element 0 is the program path, so the loop starts at 1. Arguments look like
            // /UserID=A123456789 or UserID=A123456789, with leading slashes trimmed.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].TrimStart('/').Split('=');
                // Arguments without exactly one = are ignored, and a repeated key makes Add throw.
                if (parts.Length == 2)
                {
                    arguments.Add(parts[0], parts[1]);
                }
            }

            if (arguments.TryGetValue("UserID", out string userID))
            {
                // The box shows the masked ID. StrUID is then set to the full value, which
                // validation, file names and headers use.
                textBox_UID.Text = MaskID(userID);
                StrUID = userID;
            }
        }

        /// <summary>
        /// Masks only ten-character IDs that start with a letter and have 1 or 2 as the second
        /// character: the last four become *, so A123456789 becomes A12345****. Any other value
        /// comes back unchanged.
        /// </summary>
        private string MaskID(string strID)
        {
            int length = strID.Length;
            string tempUID = strID;
            if (length == 10)
            {
                if (char.IsLetter(strID[0]))
                {
                    //做法是除了某幾碼，其餘填 '*'
                    if (strID[1] == '1' || strID[1] == '2')
                    {
                        tempUID = tempUID.Remove(length - 4, 4);
                        tempUID = tempUID.PadRight(length, '*');
                    }
                }
            }

            return tempUID;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                this.Loaded -= new RoutedEventHandler(MainWindow_Loaded);
                this.Closed -= new EventHandler(MainWindow_Closed);

                // Ends any timer still running, then releases the log file.
                _scopedTimer?.Dispose();
                _logger.Dispose();

                // Removes this send's folder with its zip and parts, then the issue file. If the
                // first delete throws, for example when no send ran and the paths are null, the
                // second is skipped and the catch swallows the error.
                Directory.Delete(m_strZipFileDirPath, recursive: true);
                File.Delete(m_strIssueFileFullPath);
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB. So 1536 gives 1.5 KB,
        /// 5,242,880 gives 5 MB and 0 gives 0 Bytes.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "Bytes", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Adds up the sizes of files under sDir, leaving out names ending .zip and .zip.NNN parts.
        /// These comparisons are case-sensitive, and SendLog.log is included.
        /// </summary>
        private static long GetFolderSize(string sDir)
        {
            long bytes = 0;
            foreach (string file in Directory.GetFiles(sDir, "*", SearchOption.AllDirectories))
            {
                if (string.Compare(Path.GetExtension(file), ".zip") != 0 &&
                    string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(file)), ".zip") != 0)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    bytes += fileInfo.Length;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Invoke runs the body on the UI thread and blocks the caller until the message box is
        /// dismissed. Shutdown only requests exit, so callers must still return after this call.
        /// </summary>
        private void ShowMsgAndExit(LogLevel level, string message, Exception exception = null)
        {
            this.Dispatcher.Invoke(() =>
            {
                _logger.Log(level, message, exception);
                MessageBox.Show(message);
                Application.Current?.Shutdown();
            });
        }
    }
}
