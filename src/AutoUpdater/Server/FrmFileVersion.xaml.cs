/*
 * Maintains the publisher-side update manifest (an UpdateConfiguration) for the Publish folder
 * under the application base directory and pushes that folder to an update server. The constructor
 * loads or creates the manifest and fills it from the folder when it is empty. Scanning compares
 * the folder with the manifest, marks entries Add, Modify or Delete and sets the shared changed
 * flag. Save raises ClientVersion, drops Delete entries and clears the marks, and upload is
 * refused while changed is set. Upload diffs the manifest against the server copy, deletes and
 * uploads files in up to three passes, then sends the manifest and a JSON release log, while a
 * timer turns per-file byte counts into a speed.
 */
using AutoUpdater.Core;
using Microsoft.Win32;
using ValbeRo;
using SCADA_DAQ.Updater;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Timers;
using System.Threading.Tasks;

namespace AutoUpdater.Server
{
    /// <summary>
    /// FrmFileVersion.xaml 的交互逻辑
    /// </summary>
    public partial class FrmFileVersion : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged for the given property name; nothing in this class calls it.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Used both for the local folder under the base directory and as the middle segment of
        /// server paths of the form Updates\AppName\Publish\relative path.
        /// </summary>
        string FileFolder = "Publish";
        /// <summary>
        /// Set by a scan that finds differences and by Btn_Delete_Click, and cleared by Save; while
        /// it is true, upload is refused.
        /// </summary>
        bool changed;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The manifest shown in the grid and saved to UpdateConfiguration.ConfigurationPath;
        /// Btn_TakeOver_Click replaces this reference with one loaded from the server copy.
        /// </summary>
        UpdateConfiguration fileConfig;//文件版本
        /// <summary>
        /// Filled by GetUpdateInfo on the upload worker thread: server entries that the local
        /// manifest no longer has.
        /// </summary>
        List<FileUnit> removedFileList;//客户端被删除的文件
        /// <summary>
        /// Also filled by GetUpdateInfo; the timer handler and UpLoadFiles sum TransmittedSize over
        /// this list, and the timer skips the sum while it is null.
        /// </summary>
        List<FileUnit> upLoadFileRelativeList;
        /// <summary>
        /// Absolute path of the Publish folder, ending in a backslash, so relative paths are
        /// appended to it directly.
        /// </summary>
        string Directory;
        /// <summary>
        /// Time of the previous speed sample; MeasureTimer_Elapsed divides the byte difference by
        /// the time since this value.
        /// </summary>
        DateTime lastReportTime = DateTime.Now;
        /// <summary>
        /// Fires every 300 ms on a thread-pool thread, from the start of an upload until its
        /// finally block.
        /// </summary>
        System.Timers.Timer measureTimer = new System.Timers.Timer(300);
        UpdateViewModel UpdateViewModel;//上传信息
        /// <summary>
        /// CompletedBytes value at the previous speed sample.
        /// </summary>
        long lastReportBytes;
        /// <summary>
        /// Matched case-insensitively against the bare file name during a scan, so a file with one
        /// of these names in any subfolder is skipped; BindData's first build does not consult this
        /// list.
        /// </summary>
        List<string> ignoreList = new List<string>()
        {
            "license.txt",
            "UserConfig.xml",
            "SCADA_DAQ.Updater.exe",
            "UpdateLog.txt",
            "UpdateConfiguration.xml",
        };
        public FrmFileVersion()
        {
            InitializeComponent();
            // Trace output from this window, such as upload passes and swallowed exceptions, goes
            // to UpdateLog.txt, a name the scan ignores.
            Trace.Listeners.Add(new LogerTraceListener("UpdateLog.txt"));
            // A missing manifest file is replaced by a new, empty configuration that is saved at
            // once; otherwise the existing file is loaded.
            if (!File.Exists(UpdateConfiguration.ConfigurationPath))
            {
                fileConfig = new UpdateConfiguration();
                fileConfig.Save();
            }
            else
                fileConfig = UpdateConfiguration.Load(UpdateConfiguration.ConfigurationPath);
            // The window title follows AppName, for example an AppName of Demo is shown as (Demo)
            // followed by the Chinese caption.
            this.SetBinding(TitleProperty, new Binding(nameof(UpdateConfiguration.AppName))
            {
                Source = fileConfig,
                StringFormat = "({0})文件版本信息"
            });
            // Must be set before BindData, which lists and reads files under this folder when the
            // manifest is empty.
            Directory = AppDomain.CurrentDomain.BaseDirectory + FileFolder + "\\";
            this.Closed += FrmFileVersion_Closed;
            BindData();
            UpdateViewModel = new UpdateViewModel();
            this.DataContext = fileConfig;
            this.DG_FileInfo.LoadingRow += DG_FileInfo_LoadingRow;
            measureTimer.Elapsed += MeasureTimer_Elapsed;
            Task.Factory.StartNew(() =>
            {
                var fileList = fileConfig.FileList;
                foreach (var fileUnit in fileList)
                {
                    if (File.Exists(Directory + fileUnit.FileRelativePath))
                    {
                        fileUnit.VersionId = string.Format("{0}.{1:D4}",
                            FileVersionInfo.GetVersionInfo(Directory + fileUnit.FileRelativePath).FileVersion,
                            Convert.ToUInt16(fileUnit.MD5.Substring(0, 3), 16));
                    }
                }
            });
        }

        /// <summary>
        /// Speed is bytes per second: for example, 150000 more bytes 300 ms after the last sample
        /// gives 150000 * 1000 / 300 = 500000. A zero-millisecond gap skips the sample so the
        /// division never sees zero.
        /// </summary>
        private void MeasureTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timeLapse = (int)(DateTime.Now - this.lastReportTime).TotalMilliseconds;
            if (timeLapse != 0)
            {
                this.lastReportTime = DateTime.Now;
                // Before GetUpdateInfo has run, the list is null and the previous CompletedBytes
                // is used unchanged.
                if (upLoadFileRelativeList != null)
                    UpdateViewModel.CompletedBytes = upLoadFileRelativeList.Sum(t => t.TransmittedSize);
                UpdateViewModel.Speed = (UpdateViewModel.CompletedBytes - lastReportBytes) * 1000 / timeLapse;
                lastReportBytes = UpdateViewModel.CompletedBytes;
            }
        }

        /// <summary>
        /// Shows a 1-based row number in each grid row header.
        /// </summary>
        private void DG_FileInfo_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        /// <summary>
        /// When the manifest is empty, builds it from every file under the folder, each with
        /// version 1, its size, write time and MD5, then saves it. The list is then sorted with
        /// FileUnit's default ordering and refilled in place, so the collection instance that the
        /// grid and other bindings hold stays the same.
        /// </summary>
        private void BindData()
        {
            if (fileConfig.FileList.Count == 0)
            {
                // The loop is sequential, so the queue just keeps the listing order for the new
                // collection.
                var q = new ConcurrentQueue<FileUnit>();
                var fileNameList = FileHelper.GetOffspringFiles(Directory);
                if (fileNameList.Count > 0)
                {
                    for (int i = 0; i < fileNameList.Count; i++)
                    {
                        var fi = new FileInfo(Directory + fileNameList[i]);
                        var fileUnit = new FileUnit(fileNameList[i], 1, (int)fi.Length, fi.LastWriteTime);
                        // Hashes the whole file contents read into memory at once.
                        fileUnit.MD5 = Encrypt.ToMD5(File.ReadAllBytes(fi.FullName));
                        q.Enqueue(fileUnit);
                    }
                }
                fileConfig.FileList = new System.Collections.ObjectModel.ObservableCollection<FileUnit>(q);
            }
            fileConfig.Save();
            var sortedList = fileConfig.FileList.OrderBy(t => t).ToList();
            // Read before Clear and written back after the refill, so the value present before the
            // list was emptied is the one kept.
            var startUpPath = fileConfig.StartUpPath;
            fileConfig.FileList.Clear();
            sortedList.ForEach(fileConfig.FileList.Add);
            fileConfig.StartUpPath = startUpPath;
            DG_FileInfo.ItemsSource = fileConfig.FileList;
        }

        /// <summary>
        /// Closing the window saves only when there are unsaved scan or delete changes, since Save
        /// checks changed.
        /// </summary>
        private void FrmFileVersion_Closed(object sender, EventArgs e)
        {
            Save();
        }
        private void Btn_Scan_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration of the scan and re-enabled at its end.
            Btn_Scan.IsEnabled = false;
            // Keyed by relative path so the deletion pass below can test membership by key.
            var fileNameList = FileHelper.GetOffspringFiles(Directory).ToDictionary(t => t, t => 0);
            foreach (var fileName in fileNameList.Keys)
            {
                // First pass: UpLoadFiles renames a file to name.deploy while it uploads and back
                // afterwards, so leftovers are restored to their plain name here unless that name
                // already exists; failures are only logged.
                if (Path.GetExtension(fileName).ToUpper() == ".DEPLOY")
                {
                    try
                    {
                        var targetFile = Directory + "\\" + Path.ChangeExtension(fileName, null);
                        if (!File.Exists(targetFile))
                        {
                            File.Move(Directory + "\\" + fileName, targetFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                }
            }
            // Listed again so the keys reflect the names restored above.
            fileNameList = FileHelper.GetOffspringFiles(Directory).ToDictionary(t => t, t => 0);
            // Hashing runs on background tasks; all of them are awaited before anything is
            // counted.
            List<Task> taskList = new List<Task>();
            foreach (var fileName in fileNameList.Keys)
            {
                var fi = new FileInfo(Directory + fileName);
                var fileUnit = GetFileUnit(fileName);
                // Ignored names are skipped even if the manifest has an entry for them; because
                // they stay in fileNameList, such entries are not marked Delete below either.
                if (ignoreList.Exists(t => t.ToUpper() == fi.Name.ToUpper()))
                    continue;
                // An unknown path becomes a version 1 entry marked Add and is added to the list at
                // once on the UI thread; its MD5 and VersionId are filled in by a background task.
                if (fileUnit == null)
                {
                    fileUnit = new FileUnit(fileName, 1, (int)fi.Length, fi.LastWriteTime);
                    fileUnit.FileOprate = FileOprate.Add;
                    fileConfig.FileList.Add(fileUnit);
                    taskList.Add(Task.Factory.StartNew(() =>
                    {
                        fileUnit.MD5 = Encrypt.GetFileMD5(Directory + fileUnit.FileRelativePath);
                        fileUnit.VersionId = FileVersionInfo.GetVersionInfo(Directory +
                            fileUnit.FileRelativePath).FileVersion + "." +
                            Convert.ToUInt16(fileUnit.MD5.Substring(0, 3), 16).ToString("D4");
                    }));
                    continue;
                }
                else
                {
                    //超大文件的数量少，直接计算
                    if (fileUnit.FileSize == fi.Length && fileUnit.LastUpdateTime.ToString() == fi.LastWriteTime.ToString())
                        continue;
                    // A known entry whose size matches and whose stored time prints the same as
                    // the file's write time is skipped unhashed. Otherwise the file is hashed in
                    // the background, and only a different MD5 raises Version, refreshes size,
                    // time, hash and VersionId and marks Modify. A file that was touched but not
                    // changed is left unmarked with its old time, so it is hashed again on every
                    // scan.
                    taskList.Add(Task.Factory.StartNew(() =>
                    {
                        string hash = Encrypt.GetFileMD5(Directory + fileUnit.FileRelativePath);
                        if (fileUnit.MD5 != hash)
                        {
                            fileUnit.Version += 1;
                            fileUnit.FileSize = (int)fi.Length;
                            fileUnit.LastUpdateTime = fi.LastWriteTime;
                            fileUnit.MD5 = hash;
                            fileUnit.FileOprate = FileOprate.Modify;
                            fileUnit.VersionId = FileVersionInfo.GetVersionInfo(Directory +
                                fileUnit.FileRelativePath).FileVersion + "." +
                                Convert.ToUInt16(fileUnit.MD5.Substring(0, 3), 16).ToString("D4");
                        }
                    }));
                }
            }

            //处理重复文件
            var lookfile = fileConfig.FileList.ToLookup(t => t.FileRelativePath);
            // Entries sharing a relative path are grouped in list order; the first of each group
            // is kept and the rest are marked Delete, which matches GetFileUnit returning the
            // first match.
            var multiCopysFiles = lookfile.Where(t => t.Count() > 1);
            foreach (var item in multiCopysFiles)
            {
                var copys = item.Skip(1);
                foreach (var copy in copys)
                {
                    copy.FileOprate = FileOprate.Delete;
                }
            }
            //处理客户端本地已经被删除的文件
            foreach (var fileUnit in fileConfig.FileList)
            {
                // Any manifest entry whose path is no longer under the folder is marked Delete.
                if (!fileNameList.ContainsKey(fileUnit.FileRelativePath))
                {
                    fileUnit.FileOprate = FileOprate.Delete;
                }
            }
            // Blocks the UI thread until every hash task ends, so Modify marks set by those tasks
            // are included in the counts.
            Task.WaitAll(taskList.ToArray());
            var fileOprateLookup = fileConfig.FileList.ToLookup(t => t.FileOprate);
            // A lookup returns an empty sequence for a missing key, so an absent operation counts
            // as 0.
            int newFileCnt = fileOprateLookup[FileOprate.Add]?.Count() ?? 0;
            int delFileCnt = fileOprateLookup[FileOprate.Delete]?.Count() ?? 0;
            int chgFileCnt = fileOprateLookup[FileOprate.Modify]?.Count() ?? 0;
            // Marks persist until Save clears them, so these counts also include entries marked by
            // an earlier, unsaved scan.
            if (chgFileCnt > 0 || newFileCnt > 0 || delFileCnt > 0)
            {
                fileConfig.NeedResetDataBase = false;
                changed = true;
                // Clearing ItemsSource before reassigning the same collection makes the grid
                // rebind it completely.
                DG_FileInfo.ItemsSource = null;
                DG_FileInfo.ItemsSource = fileConfig.FileList;
                // The startup-path selector lists the manifest entries by relative path, which is
                // also its selected value.
                Txt_StartupPath.ItemsSource = fileConfig.FileList;
                Txt_StartupPath.DisplayMemberPath = nameof(FileUnit.FileRelativePath);
                Txt_StartupPath.SelectedValuePath = nameof(FileUnit.FileRelativePath);
                MessageBox.Show($"更新：{chgFileCnt}，新增：{newFileCnt}，删除：{delFileCnt}");
            }
            Btn_Scan.IsEnabled = true;
        }

        /// <summary>
        /// Linear search with exact, case-sensitive comparison; returns the first matching entry or
        /// null.
        /// </summary>
        private FileUnit GetFileUnit(string fileRelativePath)
        {
            foreach (var fileObject in fileConfig.FileList)
            {
                if (fileObject.FileRelativePath == fileRelativePath)
                    return fileObject;
            }
            return null;
        }
        private void Btn_UpLoad_Click(object sender, RoutedEventArgs e)
        {
            // Upload sends the manifest file on disk, so unsaved scan results must first be saved,
            // which also raises ClientVersion.
            if (changed)
            {
                System.Windows.Forms.MessageBox.Show("版本信息有变更,请先保存");
                return;
            }
            // The progress dialog binds to UpdateViewModel, which the timer and upload callbacks
            // update.
            UpLoadProgress dlg = new UpLoadProgress();
            dlg.Title = fileConfig.AppName;
            dlg.ActionTitle = "正在上传";
            dlg.DataContext = UpdateViewModel;
            dlg.Show();
            measureTimer.Start();
            string exePath;
            // WinRAR's location comes from the App Paths registry key; if it is absent, no local
            // archive is made and the upload still proceeds.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\WinRAR.exe"))
                exePath = key?.GetValue("")?.ToString();
            if (!string.IsNullOrEmpty(exePath))
            {
                // VersionId of the entry whose path equals StartUpPath, or null when none matches.
                var mainFile = fileConfig.FileList.Where(t => t.FileRelativePath == fileConfig.StartUpPath).FirstOrDefault()?.VersionId;
                Process p = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.FileName = exePath;
                // For ClientVersion 12, AppName Demo and a startup VersionId of 1.0.0.0.0418, the
                // archive is 12_Demo(1.0.0.0.0418).zip in the base directory; double quotes are
                // stripped so they cannot end the quoted path early.
                string archiveName = $"{fileConfig.ClientVersion}_{fileConfig.AppName}({mainFile})".Replace("\"", "");
                // WinRAR switches: a adds to an archive, -ep1 drops the base folder from stored
                // names, -o+ overwrites, -r recurses, and -inul with -ibck suppress messages and
                // run in the background.
                string arguments = $" a -ep1 -o+ -inul -r -ibck \"{AppDomain.CurrentDomain.BaseDirectory}{archiveName}.zip\"  \"{Directory}\"";
                startInfo.Arguments = arguments;
                p.StartInfo = startInfo;
                p.Start();
                // The UI thread waits here until the archiver exits.
                p.WaitForExit();
                p.Close();
            }
            // Disabled until the worker's finally block turns it back on.
            this.Btn_UpLoad.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Runs on the worker thread, filling the two shared lists that the timer also
                    // reads.
                    GetUpdateInfo(out upLoadFileRelativeList, out removedFileList);
                    UpdateViewModel.TotalBytes = upLoadFileRelativeList.Sum(t => t.FileSize);
                    UpdateViewModel.CompletedBytes = 0;
                    int failedFileCnt = 0;
                    int failedDelFileCnt;
                    // Each removed file is deleted through the server's DeleteFile endpoint with
                    // an empty body; success sets IsCheckOk, failures are swallowed, and those
                    // entries are counted as failed deletions below.
                    if (removedFileList.Count > 0)
                    {
                        try
                        {
                            foreach (var fileUnit in removedFileList)
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    try
                                    {
                                        wc.QueryString["name"] = @"Updates\" + fileConfig.AppName + "\\" + FileFolder + "\\" + fileUnit.FileRelativePath;
                                        wc.UploadData(fileConfig.Server + "DeleteFile", new byte[0] { });
                                        fileUnit.IsCheckOk = true;
                                    }
                                    catch (Exception ex) { }
                                }
                            }
                        }
                        catch (Exception ex) { Trace.WriteLine(ex); }
                    }
                    // When nothing differs, the local manifest is still uploaded so the server
                    // copy matches it, and the dialog is closed.
                    if (upLoadFileRelativeList.Count <= 0 && removedFileList.Count <= 0)
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.QueryString["name"] = @"Updates\" + fileConfig.AppName + "\\UpdateConfiguration.xml";
                            client.UploadFile(fileConfig.Server + "\\UpLoad", UpdateConfiguration.ConfigurationPath);
                        }
                        MessageBox.Show("本地和服务器上的文件完全匹配");
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            dlg.Close();
                        }));
                        return;
                    }
                    if (upLoadFileRelativeList.Count > 0)
                    {
                        // Every pending file starts unconfirmed; each of up to three passes
                        // uploads only the still-unconfirmed ones and stops early once none
                        // remain, so failedFileCnt reflects the last pass.
                        foreach (var fileUnit in upLoadFileRelativeList)
                        {
                            fileUnit.IsCheckOk = false;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            int cnt = upLoadFileRelativeList.Count(t => !t.IsCheckOk);
                            Trace.WriteLine($"开始第{i + 1}次上传,有{cnt}个文件需要上传");
                            UpLoadFiles();
                            failedFileCnt = upLoadFileRelativeList.Count(t => !t.IsCheckOk);
                            if (failedFileCnt > 0)
                                Trace.WriteLine($"第{i + 1}次上传,有{failedFileCnt}个文件上传失败," +
                                    string.Join("\r\n", upLoadFileRelativeList.Where(t => !t.IsCheckOk)
                                    .Select(t => t.FileRelativePath)));
                            else
                            {
                                Trace.WriteLine($"上传完成");
                                break;
                            }
                        }
                    }
                    if (failedFileCnt > 0)
                    {
                        MessageBox.Show($"有{failedFileCnt}个文件上传失败");
                    }
                    failedDelFileCnt = removedFileList.Count(t => !t.IsCheckOk);
                    if (failedDelFileCnt > 0)
                    {
                        MessageBox.Show($"有{failedDelFileCnt}个文件删除失败");
                    }
                    // The manifest and release log are sent only when every upload and deletion
                    // succeeded.
                    if (failedDelFileCnt <= 0 && failedFileCnt == 0)
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.QueryString["name"] = @"Updates\" + fileConfig.AppName + "\\UpdateConfiguration.xml";
                            client.UploadFile(fileConfig.Server + "\\UpLoad", UpdateConfiguration.ConfigurationPath);
                        }
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(fileConfig.GetType());
                        // This value is set after the XML file on disk has been sent, so it
                        // reaches the server through the JSON body.
                        fileConfig.MainFileVersion = fileConfig.FileList.Where(t => t.FileRelativePath ==
                            fileConfig.StartUpPath).FirstOrDefault()?.VersionId;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            serializer.WriteObject(ms, fileConfig);
                            var webRequest = WebRequest.Create(fileConfig.Server + "/AppReleaseLog");
                            webRequest.Method = "Post";
                            webRequest.ContentType = "application/Json";
                            webRequest.ContentLength = ms.Length;
                            using (Stream stream = webRequest.GetRequestStream())
                            {
                                // GetBuffer can return an array longer than the data, so only the
                                // first Length bytes are written.
                                stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                                stream.Close();
                            }
                            // Sends the request and waits for the reply; an error status throws
                            // and is reported by the catch below.
                            webRequest.GetResponse().Close();
                        }
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(dlg, "更新成功");
                        }));
                    }
                    // Closes the dialog on every path that does not throw.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        dlg.Close();
                    }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show($"更新失败,{ex}");
                    }));
                }
                finally
                {
                    // Stops speed sampling and re-enables the upload button whether the upload
                    // succeeded or failed.
                    measureTimer.Stop();
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Btn_UpLoad.IsEnabled = true;
                    }));
                }
            });
        }

        /// <summary>
        /// 上传指定文件
        /// </summary>
        private void UpLoadFiles()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Takes a snapshot of unconfirmed files and uploads them one at a time: the
            // AutoResetEvent blocks the loop until the completion handler, or the catch block,
            // releases it.
            foreach (var item in upLoadFileRelativeList.Where(t => !t.IsCheckOk).ToList())
            {
                using (AutoResetEvent waiter = new AutoResetEvent(false))
                {
                    try
                    {
                        Thread.Sleep(10);
                        string relativepath = item.FileRelativePath;
                        using (WebClient wc = new WebClient())
                        {
                            UpdateViewModel.CurrentDownFile = relativepath;
                            wc.UploadProgressChanged += (s, e) =>
                            {
                                // Per-file progress is a fraction, for example 524288 bytes sent
                                // of a 2097152-byte file gives 0.25.
                                item.TransmittedSize = e.BytesSent;
                                UpdateViewModel.CurrentFileProgress = item.TransmittedSize * 1.0 / item.FileSize;
                            };
                            wc.UploadFileCompleted += (s, e) =>
                            {
                                try
                                {
                                    // Only an upload without error confirms the file; a failed one
                                    // stays unconfirmed for the next pass.
                                    if (e.Error == null)
                                    {
                                        UpdateViewModel.CompletedBytes = upLoadFileRelativeList.Sum(t => t.TransmittedSize);
                                        item.IsCheckOk = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.ToString());
                                }
                                finally
                                {
                                    // Runs on success and failure alike: restores the file's plain
                                    // name and then releases the waiting loop.
                                    File.Move(Directory + relativepath + ".deploy", Directory + relativepath);
                                    waiter.Set();
                                }
                            };
                            // The server-side name comes from this query value, not from the local
                            // file name.
                            wc.QueryString["name"] = @"Updates\" + fileConfig.AppName + "\\" + FileFolder + "\\" + relativepath;
                            // The local file carries a .deploy suffix only while its upload is in
                            // progress.
                            File.Move(Directory + relativepath, Directory + relativepath + ".deploy");
                            wc.UploadFileAsync(new Uri(fileConfig.Server + "UpLoad"), Directory + relativepath + ".deploy");
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                        // Releases the wait when renaming or starting the upload throws, so the
                        // loop moves to the next file.
                        waiter.Set();
                    }
                    waiter.WaitOne();
                }
            }
            sw.Stop();
        }

        /// <summary>
        /// 获取与本地指定目录的文件差异
        /// </summary>
        private void GetUpdateInfo(out List<FileUnit> upLoadFileList, out List<FileUnit> removeFileList)
        {
            // Downloads the server's manifest; a failed or empty download leaves a new, empty
            // configuration, so every local file is queued for upload.
            using (WebClient download = new WebClient())
            {
                byte[] updateBytes = null;
                try
                {
                    updateBytes = download.DownloadData(fileConfig.Server + "Down?name=Updates\\" + fileConfig.AppName +
                        "\\UpdateConfiguration.xml");
                }
                catch (Exception ex) { }
                UpdateConfiguration serverInfo = new UpdateConfiguration();
                if (updateBytes != null && updateBytes.Length > 0)
                {
                    serverInfo = XmlUtil.Deserialize<UpdateConfiguration>(Encoding.UTF8.GetString(updateBytes));
                }

                upLoadFileList = new List<FileUnit>();
                removeFileList = new List<FileUnit>();
                if (serverInfo != null)
                {
                    // Differences are computed only when ClientVersion or the file count differs;
                    // otherwise both lists stay empty. For example, local and server both at
                    // ClientVersion 5 with 40 files upload nothing even if a hash differs, but
                    // Save always raises ClientVersion, so a saved change makes the versions
                    // differ.
                    if (fileConfig.ClientVersion != serverInfo.ClientVersion ||
                        fileConfig.FileList.Count != serverInfo.FileList.Count)
                    {
                        //上传差异文件
                        foreach (var fileObject in fileConfig.FileList)
                        {
                            // A local file is uploaded when the server lacks it or its MD5
                            // differs.
                            var serverFileObject = ContainsFile(fileObject.FileRelativePath, serverInfo.FileList);
                            if (serverFileObject != null)
                            {
                                if (fileObject.MD5 != serverFileObject.MD5)
                                    upLoadFileList.Add(fileObject);
                            }
                            else
                            {
                                upLoadFileList.Add(fileObject);
                            }
                        }
                        //发送服务器端被删除的文件
                        foreach (var remove in serverInfo.FileList)
                        {
                            // A server file that is missing from the local manifest is queued for
                            // deletion on the server.
                            if (ContainsFile(remove.FileRelativePath, fileConfig.FileList) == null)
                            {
                                removeFileList.Add(remove);
                            }
                        }
                        return;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Same exact, first-match search as GetFileUnit, but over any given list.
        /// </summary>
        private FileUnit ContainsFile(string fileName, IList<FileUnit> fileObjects)
        {
            foreach (var fileObject in fileObjects)
            {
                if (fileObject.FileRelativePath == fileName)
                    return fileObject;
            }
            return null;
        }

        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            if (changed)
            {
                Save();
            }
            else
                MessageBox.Show("文件没有变化无需保存");
        }

        /// <summary>
        /// Raises ClientVersion by one per save, orders entries by Version descending and then by
        /// path, drops those marked Delete and resets the rest to None. For example, A (v3), B (v1,
        /// Delete) and C (v3) become A then C, and the result is written to disk.
        /// </summary>
        private void Save()
        {
            if (changed)
            {
                fileConfig.ClientVersion++;
                var fileList = fileConfig.FileList.OrderByDescending(t => t.Version).ThenBy(t => t.FileRelativePath).ToList();
                // Read before Clear and written back after the refill, as in BindData.
                var startUpPath = fileConfig.StartUpPath;
                fileConfig.FileList.Clear();
                foreach (var item in fileList)
                {
                    if (item.FileOprate != FileOprate.Delete)
                    {
                        item.FileOprate = FileOprate.None;
                        fileConfig.FileList.Add(item);
                    }
                }
                Txt_StartupPath.ItemsSource = fileConfig.FileList;
                fileConfig.StartUpPath = startUpPath;

                Txt_StartupPath.DisplayMemberPath = nameof(FileUnit.FileRelativePath);
                Txt_StartupPath.SelectedValuePath = nameof(FileUnit.FileRelativePath);

                fileConfig.Save();
                changed = false;
                MessageBox.Show($"综合版本更新为：{fileConfig.ClientVersion}");
            }
        }

        /// <summary>
        /// Removes the selected entry, deletes its file and saves the manifest without raising
        /// ClientVersion; changed is then set so the next Save raises it. If this empties the
        /// manifest, BindData rebuilds it from the folder.
        /// </summary>
        private void Btn_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DG_FileInfo.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("请选择要删除的文件");
                return;
            }
            var fileUnit = DG_FileInfo.SelectedItem as FileUnit;
            if (System.Windows.Forms.MessageBox.Show($"确定要删除文件{fileUnit.FileRelativePath}？", "提示",
                System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            fileConfig.FileList.Remove(fileUnit);
            FileHelper.DeleteFile(Directory + "\\" + fileUnit.FileRelativePath);
            fileConfig.Save();
            changed = true;
            BindData();
        }

        private void Btn_Add_Click(object sender, RoutedEventArgs e)
        {
            // Opens the add dialog modally over the same manifest object, with null as its second
            // argument.
            var dlg = new AddFileVersionForm(fileConfig, null);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Replaces the local manifest with the server's copy after confirmation: it is downloaded
        /// to a temporary file, and only a non-empty result replaces the manifest file and is
        /// reloaded as the window's data context.
        /// </summary>
        private void Btn_TakeOver_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show($"确定要接管 {fileConfig.AppName} 的发布服务吗?", "警告", MessageBoxButton.YesNo)
                == MessageBoxResult.Yes)
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        string newFile = AppDomain.CurrentDomain.BaseDirectory + "UpdateConfiguration_new.xml";
                        string oldFile = "UpdateConfiguration.xml";
                        wc.DownloadFileAsync(new Uri(fileConfig.Server + @"Down?name=Updates\" + fileConfig.AppName +
                            "\\" + oldFile), newFile, new object());
                        wc.DownloadFileCompleted += (s, e1) =>
                        {
                            // A failed download leaves no file or an empty one, so this check also
                            // stands for failure.
                            if (File.Exists(newFile) && new FileInfo(newFile).Length > 0)
                            {
                                FileHelper.DeleteFile(UpdateConfiguration.ConfigurationPath);
                                File.Move(newFile, UpdateConfiguration.ConfigurationPath);
                                FileHelper.DeleteFile(newFile);
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    fileConfig = UpdateConfiguration.Load(UpdateConfiguration.ConfigurationPath);
                                    this.DataContext = fileConfig;
                                    System.Windows.MessageBox.Show("接管成功,请重新扫描");
                                }));
                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    FileHelper.DeleteFile(newFile);
                                    System.Windows.MessageBox.Show($"接管失败");
                                }));
                            }
                        };
                    }
                    catch (Exception ex)
                    {
                        // Catches only errors raised while starting the download; later download
                        // errors reach the completion handler.
                        System.Windows.MessageBox.Show($"接管失败,{ex}");
                    }
                }
            }
        }
    }
}
