using System;
using System.Collections.Generic;

using Zaldenor.Utils.Applications;

using System.Security.Cryptography;
using System.IO;
using System.Net;
using Zaldenor.Common.Utils;
using System.Windows.Forms;
using System.Threading;
using System.Web;
using log4net;
using SelsaNix.SubspaceClient;
using Properties = SelsaNix.SubspaceClient.Properties;

namespace Zaldenor.Common.SubspaceClient
{
    public delegate void FileExcludeHandler(string file, bool remove);
    public delegate void FileExportStarted(FileEventType type, string text);
    /// <summary>
    /// A GenericFileMessageReceiver can be used for receiving files from a Subspace session.
    /// </summary>
    public class GenericFileMessageReceiver
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(GenericFileMessageReceiver));

        /// <summary>
        /// This event is raised whenever a file should be added to or deleted from a 
        /// file scanning/exclude list (such as a virus scanner).
        /// </summary>
        public static event FileExcludeHandler FileExcludeEvent;

        /// <summary>
        /// This event is raised whenever a file export is first started.
        /// </summary>
        public event FileExportStarted FileExportEvent;

        private string saveTo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"zaldenor\exportfiles\");

        /// <summary>
        /// Controls where exported files are put when UseDefaultFileDialogForRegularExports is false.  
        /// You must provide a full path and you have to have permissions to write.  
        /// It defaults to a path within the APPDATA path called zaldenor\exportfiles.  
        /// This must be set before any receive calls are made.
        /// </summary>
        public string SaveTo
        {
            get
            {
                return saveTo;
            }
            set
            {
                saveTo = value;
            }
        }

        private Dictionary<string, GroupExport> groupExportQueue = new Dictionary<string, GroupExport>();

        private bool useDefaultFileDialogForRegularExports = false;
        /// <summary>
        /// Controls whether you want a dialog shown after files are received.  
        /// When this is not set to true you MUST handle the SubspaceFileReceived 
        /// event or the files will be lost.
        /// </summary>
        public bool UseDefaultFileDialogForRegularExports
        {
            get
            {
                return useDefaultFileDialogForRegularExports;
            }
            set
            {
                useDefaultFileDialogForRegularExports = value;
            }
        }

        private bool useDefaultFileDialogForGroupExports = true;
        /// <summary>
        /// Controls whether you want a dialog shown for group exports.  When this is not
        /// set to true you MUST handle the RequestForFileSaveLocationEvent event or you 
        /// will not have a place to save the files to.
        /// </summary>
        public bool UseDefaultFileDialogForGroupExports
        {
            get
            {
                return useDefaultFileDialogForGroupExports;
            }
            set
            {
                useDefaultFileDialogForGroupExports = value;
            }
        }

        private Form parent;
        /// <summary>
        /// Controls whether file dialogs are attached to a parent or not.  Defaults to 
        /// null in which case the dialog is attached to a 1x1 pixel transparent form 
        /// when needed.
        /// </summary>
        public Form DialogParent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        /// <summary>
        /// This event is raised whenever a file is received from Subspace.  This event
        /// is only raised when UseDefaultFileDialogForRegularExports is false.
        /// </summary>
        public event SubspaceFileReceivedHandler SubspaceFileReceived;
        /// <summary>
        /// This event is raised when a group export is received and it needs to know where 
        /// to save the resultant files.  The event is only raised when UseDefaultFileDialogForGroupExports
        /// is false.
        /// </summary>
        public event RequestForFileSaveLocationHandler RequestForFileSaveLocationEvent;

        /// <summary>
        /// Constructor.
        /// </summary>
        public GenericFileMessageReceiver()
        {
        }

        /// <summary>
        /// This method is used alternatively to using UseDefaultFileDialogForGroupExports if you need to put
        /// group exports in a custom location that is determined at a later time.  When 
        /// UseDefaultFileDialogForGroupExports is true this method is not needed.
        /// </summary>
        public void ProcessQueue(string guid, string newPath)
        {
            // Throws KeyNotFoundException if the group ID was never queued or has already been
            // moved and removed.
            GroupExport grpExport = null;
            lock (groupExportQueue)
            {
                grpExport = groupExportQueue[guid];
                grpExport.SaveTo = newPath;
            }
            Thread t = new Thread(WaitForQueueToEnd);
            t.IsBackground = true;
            t.Start(guid);
        }

        /// <summary>
        /// Runs on a background thread and blocks on the queue's monitor until every file of the
        /// group has arrived and a save location is known; HandleMessage wakes it with PulseAll
        /// after each AddFile.
        /// </summary>
        private void WaitForQueueToEnd(object guid)
        {
            try
            {
                string id = (string) guid;
                GroupExport grpExport = null;
                lock (groupExportQueue)
                {
                    grpExport = groupExportQueue[id];
                    // Both conditions are needed: files can finish before the user picks a folder,
                    // and a folder can be chosen before all files arrive.
                    while (grpExport.CurrentCount < grpExport.TotalCount || grpExport.SaveTo == null)
                    {
                        log.Info("Currently downloaded " + grpExport.CurrentCount + " of " + grpExport.TotalCount + " and have a save to location of " + grpExport.SaveTo + " will wait.");
                        // Monitor.Wait releases the lock while waiting, so HandleMessage can still
                        // add files to this group.
                        Monitor.Wait(groupExportQueue);
                    }
                    log.Info("Finished downloading " + grpExport.CurrentCount + " of " + grpExport.TotalCount + " will move them to: " + grpExport.SaveTo);
                    // Move runs while still holding the lock, so other groups' messages wait until
                    // the copy finishes.
                    grpExport.Move();
                    log.Info("Removing Group ID: " + id);
                    groupExportQueue.Remove(id);
                }
                // The group is already removed from the queue here, so the event is raised outside
                // the lock with the captured instance.
                if (FileExportEvent != null) 
                    FileExportEvent(FileEventType.Group, grpExport.TotalCount + " files downloaded and saved to " + grpExport.SaveTo);
            }
            catch (Exception e)
            {
                log.Info("Error while waiting on queue " + guid, e);
            }
        }

        /// <summary>
        /// This method handles incoming Subspace messages of file type.
        /// </summary>
        /// <param name="manager">the Subspace manager</param>
        /// <param name="p">the event parameters for the intercepted Subspace message</param>
        public void HandleMessage(SubspaceManager manager, SubspaceEventParameters p)
        {
            Dictionary<String, String> json = p.Json;
            String filename = json.ContainsKey("Filename") ? json["Filename"] : null;
            String warpID = json.ContainsKey("WarpID") ? json["WarpID"] : null;

            if (!json.ContainsKey("Type"))
            {
                throw new Exception("Missing type for warpid " + warpID);
            }
            // Enum.Parse throws if Type is not one of the FileEventType names, so an unknown type
            // aborts the message.
            FileEventType type = (FileEventType) Enum.Parse(typeof(FileEventType), json["Type"]);
            log.Info("Got a file export message with type " + type);
            // A missing FileCount gives zero, which makes a Group export complete as soon as a
            // save location is set.
            int fileCount = json.ContainsKey("FileCount") ? Convert.ToInt32(json["FileCount"]) : 0;
            string groupID = json.ContainsKey("GroupID") ? json["GroupID"] : null;
            if (FileExportEvent != null)
            {
                switch (type)
                {
                    case FileEventType.ChoosePrinter:
                        FileExportEvent(type, "Receiving print job");
                        break;
                    case FileEventType.Default:
                        FileExportEvent(type, "Receiving print job for default printer");
                        break;
                    case FileEventType.RegularExport:
                        // Files belonging to a group get no per-file event; the group message
                        // already announced the total count.
                        if (groupID == null)
                        {
                            FileExportEvent(type, "Receiving file " + filename);
                        }
                        break;
                    case FileEventType.Group:
                        FileExportEvent(type, "Receiving " + fileCount + " files");
                        break;
                }
            }
            String relativePath = json.ContainsKey("RelativePath") ? json["RelativePath"] : null;
            string pathSeparator = json.ContainsKey("PathSeparator") ? json["PathSeparator"] : Path.DirectorySeparatorChar.ToString();
            log.Info("Going to use " + pathSeparator + " as a path separator.");
            // A placeholder carries no download and stands for a directory entry, keyed by a fresh
            // GUID instead of a WarpID.
            bool placeholder = json.ContainsKey("Placeholder") ? Convert.ToBoolean(json["Placeholder"]) : false;
            if (placeholder)
            {
                // We need a different warpid so that we can find the file.
                warpID = Guid.NewGuid().ToString();
            }
            string startPath;
            if (type == FileEventType.Group)
            {
                // Group files are staged under SaveTo in a folder named by the group ID;
                // CombineWithin rejects IDs that escape SaveTo.
                startPath = CombineWithin(saveTo, groupID);
                lock (groupExportQueue)
                {
                    // Dictionary.Add throws if the same group ID arrives twice while the first is
                    // still queued.
                    groupExportQueue.Add(groupID, new GroupExport(startPath, fileCount));
                }

                if (!useDefaultFileDialogForGroupExports)
                {
                    if (RequestForFileSaveLocationEvent != null) RequestForFileSaveLocationEvent(this, type, groupID, fileCount);
                }
                else
                {
                    FolderBrowserDialog dialog = new FolderBrowserDialog();
                    dialog.Description = fileCount + " files have been exported. Please choose where to save them.";
                    DialogResult result = ShowFolderBrowserDialog(dialog);
                    if (result == DialogResult.OK)
                    {
                        string newPath = dialog.SelectedPath;
                        log.Info("Going to save group " + groupID + " to " + newPath);
                        lock (groupExportQueue)
                        {
                            // ProcessQueue takes the same lock again, which is allowed because
                            // Monitor locks are reentrant on one thread.
                            ProcessQueue(groupID, newPath);
                        }
                    }
                    else
                    {
                        log.Warn("******Got a different response than ok " + result);
                        // We cancelled for some reason.
                        return;
                    }
                }
            }
            else
            {
                startPath = saveTo;
                if (groupID != null)
                {
                    // Converts the sender's separator to the local one so the relative path can
                    // later be combined into the destination folder.
                    relativePath = relativePath != null ? relativePath.Replace(pathSeparator, Path.DirectorySeparatorChar.ToString()) : "";
                    lock (groupExportQueue)
                    {
                        // Requires the Group message for this ID to have been handled first;
                        // otherwise the indexer throws.
                        startPath = CombineWithin(groupExportQueue[groupID].StartPath, warpID);
                    }
                }
                else
                {
                    // Each regular file gets its own WarpID folder so files with the same name do
                    // not collide.
                    startPath = CombineWithin(startPath, warpID);
                    if (!Directory.Exists(startPath))
                    {
                        Directory.CreateDirectory(startPath);
                    }
                }
                // CRCs will be zero when we're just dealing with directories and not files.
                uint calcCRC = 0;
                uint expectedCRC = 0;
                string saveDestination = startPath;
                if (!placeholder)
                {
                    HttpWebResponse response = manager.DownloadFile(warpID);
                    if (groupID == null)
                    {
                        // When there's a group assume that it's creating a folder so we need to put it in a sub.
                        saveDestination = CombineWithin(startPath, filename);
                    }
                    // A 1 MB buffer on both streams; the copy loop reads until Read returns zero.
                    BufferedStream srcStream = new BufferedStream(response.GetResponseStream(), 1048576);
                    // Make sure the delete will happen before file determines potential conflicts.
                    RaiseFileExcludeEvent(saveDestination, false);
                    // Create truncates, so a longer earlier copy leaves no trailing bytes.
                    using (srcStream)
                    using (FileStream fileStream = System.IO.File.Create(saveDestination))
                    {
                        byte[] buf = new byte[1048576];
                        int bytes = -1;
                        while ((bytes = srcStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            fileStream.Write(buf, 0, bytes);
                        }
                    }

                    log.Info("Wrote " + saveDestination);
                    Crc32 crcer = new Crc32();
                    // The file is re-read from disk so the CRC covers what was actually written.
                    using (BufferedStream bufStreamCrc = new BufferedStream(new FileStream(saveDestination, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), 1048576))
                    {
                        crcer.ComputeHash(bufStreamCrc);
                    }
                    calcCRC = crcer.CrcValue;
                    // A missing CRC32 gives zero, which turns the comparison off.
                    expectedCRC = json.ContainsKey("CRC32") ? uint.Parse(json["CRC32"]) : 0;
                }
                // With matching CRCs the file is kept; on a mismatch it is deleted and nothing is
                // added to the group, so a waiting group never completes.
                if (expectedCRC == 0 || calcCRC == expectedCRC)
                {
                    if (groupID != null)
                    {
                        lock (groupExportQueue)
                        {
                            if (placeholder)
                            {
                                groupExportQueue[groupID].AddFile(warpID, relativePath);
                            }
                            else
                            {
                                // The map key is the staged file and the value is the path
                                // relative to the chosen folder, such as "sub\a.txt".
                                groupExportQueue[groupID].AddFile(saveDestination, Path.Combine(relativePath, filename));
                            }
                            log.Info("Current file download count is " + groupExportQueue[groupID].CurrentCount);
                            // Wakes WaitForQueueToEnd so it can re-check the count.
                            Monitor.PulseAll(groupExportQueue);
                        }
                    }
                    else
                    {
                        if (!useDefaultFileDialogForRegularExports)
                        {
                            if (SubspaceFileReceived != null) SubspaceFileReceived(this, new SubspaceFile(saveDestination, type));
                        }
                        else
                        {
                            FolderBrowserDialog dialog = new FolderBrowserDialog();
                            dialog.Description = "File " + filename + " has been exported. Please choose where to save it.";
                            DialogResult result = ShowFolderBrowserDialog(dialog);
                            if (result == DialogResult.OK)
                            {
                                if (placeholder)
                                {
                                    Directory.CreateDirectory(CombineWithin(dialog.SelectedPath, relativePath));
                                }
                                else
                                {
                                    string destination = CombineWithin(dialog.SelectedPath, filename);
                                    // An existing file at the destination is replaced without
                                    // asking.
                                    if (System.IO.File.Exists(destination))
                                    {
                                        System.IO.File.Delete(destination);
                                    }
                                    System.IO.File.Move(saveDestination, destination);
                                    // Removes the now empty WarpID staging folder;
                                    // Directory.Delete fails if anything is left in it.
                                    Directory.Delete(startPath);
                                }
                            }
                            else
                            {
                                log.Warn("******Got a different response than ok " + result);
                                // We cancelled for some reason.
                                return;
                            }
                        }
                    }
                }
                else
                {
                    log.Error("CRC is not the same, deleting " + saveDestination);
                    log.Error("CRC sent was " + expectedCRC + " and calculated was " + calcCRC);
                    System.IO.File.Delete(saveDestination);
                }
            }
        }

        /// <summary>
        /// Without a DialogParent an invisible 1x1 form is created so the dialog has an owner that
        /// can be brought to the front.
        /// </summary>
        private DialogResult ShowFolderBrowserDialog(FolderBrowserDialog dialog)
        {
            dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            dialog.ShowNewFolderButton = true;
            DialogResult result = DialogResult.Cancel;
            Form form = parent;
            bool ourForm = false;
            if (form == null)
            {
                form = new Form();
                FormThread(form);
                ourForm = true;
                int i = 0;
                // Polls at least 21 times at 100 ms, about two seconds, and keeps going until the
                // form is visible.
                while (!form.Visible || i++ < 20)
                {
                    Thread.Sleep(100);
                }
                vbAccelerator.Components.Win32.EnumWindowsItem windowItem = new vbAccelerator.Components.Win32.EnumWindowsItem(form.Handle);
                windowItem.BringWindowToTop();
                windowItem.SetForegroundWindow();
                form.Focus();
                form.TopMost = true;
                form.WindowState = FormWindowState.Normal;
            }
            result = dialog.ShowDialog(form);
            if (ourForm)
            {
                form.Close();
            }
            return result;
        }

        private void FormThread(object formObj)
        {
            try
            {
                Form form = (Form)formObj;
                // Just want a window to set the parent of the alert windows just want to make sure it's not
                // visible (or vary close to it).
                form.ControlBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.BackColor = System.Drawing.Color.Turquoise;
                form.TransparencyKey = System.Drawing.Color.Turquoise;
                form.Opacity = 0;
                form.Icon = Properties.Resources.AppEazy;
                form.Text = "File Import";
                form.FormBorderStyle = FormBorderStyle.None;
                form.Size = new System.Drawing.Size(1, 1);
                form.WindowState = FormWindowState.Minimized;
                form.Show();
                form.Activate();
                form.WindowState = FormWindowState.Minimized;
            } catch (Exception e)
            {
                log.Error("Error creating form for dialog.", e);
            }
        }

        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Can't let this bubble up because it'll bomb the
            // thread that initiated this all.
            log.Error("Error on dialog thread.", e.Exception);
        }

        private void RaiseFileExcludeEvent(string fullName, bool remove)
        {
            if (FileExcludeEvent != null)
            {
                FileExcludeEvent(fullName, remove);                
            }
        }

        /// <summary>
        /// Combines a relative path with a base and throws IOException if the full result lies
        /// outside the base, for example "..\x". The base itself is allowed.
        /// </summary>
        internal static string CombineWithin(string basePath, string relative)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string combined = Path.GetFullPath(Path.Combine(baseFull, relative));
            string sep = Path.DirectorySeparatorChar.ToString();
            string prefix = baseFull.EndsWith(sep) ? baseFull : baseFull + sep;
            // The separator-terminated prefix stops "C:\ab" from matching a base of "C:\a".
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(combined.TrimEnd(Path.DirectorySeparatorChar), baseFull.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Path " + relative + " is not within " + basePath);
            }
            return combined;
        }
    }

    internal class GroupExport
    {
        private string startPath;

        /// <summary>
        /// Maps each staged location (a file path, or a GUID for placeholders) to its path relative
        /// to SaveTo.
        /// </summary>
        private Dictionary<string, string> fileMap = new Dictionary<String, String>();

        private string saveTo;

        /// <summary>
        /// Stays -1 only until the constructor sets it.
        /// </summary>
        private int totalCount = -1;

        private static readonly ILog log = LogManager.GetLogger(typeof(GroupExport));

        internal GroupExport(string startPath, int total)
        {
            this.startPath = startPath;

            if (!Directory.Exists(startPath))
            {
                Directory.CreateDirectory(startPath);
            }
            totalCount = total;
        }

        public void Move()
        {
            DirectoryInfo di = new DirectoryInfo(startPath);
            MoveDirectory(di.FullName, saveTo, fileMap);
            // DirectoryInfo.Delete is not recursive, so staging must be empty; the WarpID files
            // inside it are deleted during the move.
            di.Delete();
        }

        private static void MoveDirectory(string parentDir, string to, Dictionary<string, string> fileMap)
        {
            log.Info("Moving files in " + parentDir + " to " + to);
            if (!Directory.Exists(to))
            {
                Directory.CreateDirectory(to);
            }
            foreach (string file in fileMap.Keys)
            {
                // Keys with no file on disk are placeholders and only create their directory.
                if (System.IO.File.Exists(file))
                {
                    string destination = GenericFileMessageReceiver.CombineWithin(to, fileMap[file]);
                    if (!Directory.Exists(Path.GetDirectoryName(destination)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    }                    
                    // Copy then Delete instead of Move, so an existing destination file is
                    // overwritten.
                    System.IO.File.Copy(file, destination, true);
                    System.IO.File.Delete(file);
                }
                else
                {
                    Directory.CreateDirectory(GenericFileMessageReceiver.CombineWithin(to, fileMap[file]));
                }
            }
        }

        public void AddFile(String currentLocation, String finalPartialPath)
        {
            fileMap.Add(currentLocation, finalPartialPath);
        }

        internal String StartPath
        {
            get
            {
                return startPath;
            }
        }

        internal String SaveTo
        {
            get
            {
                return saveTo;
            }
            set
            {
                saveTo = value;
            }
        }

        internal int TotalCount
        {
            get
            {
                return totalCount;
            }
        }

        /// <summary>
        /// Counts both files and placeholders, so TotalCount must include directory entries.
        /// </summary>
        internal int CurrentCount
        {
            get
            {
                return fileMap.Count;
            }
        }
    }
}
