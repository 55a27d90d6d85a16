/*
 * Relocates two per-user LocalLow folders, a company folder and a company_product folder under
 * Unity, to a chosen place and leaves directory links at their original locations. initManagement
 * derives the original paths, and scanStatus classifies them as not installed, installed or
 * already moved before raising the answered event. setNewRealPath sets the destination paths.
 * GetMovingTotalProgress counts the work with a dry run of CopyAll. StartMoving then does that
 * work on a BackgroundWorker, so the count is the progress maximum. The moving methods read
 * status, so they rely on scanStatus and setNewRealPath having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;

using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Threading;
using System.Security;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace RosDLCManagement
{
    public class DLCManagementEventArgs : EventArgs
    {
        public DLCEventType EventType;
    }

    class DLCManagement
    {
        /// <summary>
        /// Joined into every derived path, both under LocalLow and under the new location.
        /// </summary>
        public static string companyName = "FentaFen";
        public static string productName = "RoadOfSacrifice";

        /// <summary>
        /// Set by initManagement and always ends with a backslash.
        /// </summary>
        public string  localLowPath = "";
        /// <summary>
        /// Stays Unknown until scanStatus runs; GetMovingTotalProgress and StartMoving both branch
        /// on it.
        /// </summary>
        public StatusTag status = StatusTag.Unknown;

        /// <summary>
        /// Fixed original locations; after a move these are where the links live.
        /// </summary>
        public string currentTagPath = "";
        public string currentDownloadPath = "";

        /// <summary>
        /// Link targets, filled only when scanStatus finds status Moved; otherwise empty.
        /// </summary>
        public string realTagPath = "";
        public string realDownloadPath = "";

        string newRealPath = "";
        /// <summary>
        /// Destination folders built by setNewRealPath; empty if it was given an empty string.
        /// </summary>
        public string newRealTagPath = "";
        public string newRealDownloadPath = "";

        public event EventHandler<DLCManagementEventArgs> DLCManagementAnswered
        {
            add
            {
                // Adding a delegate already in the invocation list is ignored, so a handler runs
                // at most once per event. Delegate equality compares target and method.
                if(this._DLCManagementAnswered == null ||
                    !Array.Exists(this._DLCManagementAnswered.GetInvocationList(), element => element.Equals(value)))
                {
                    this._DLCManagementAnswered += value;
                }
            }
            remove
            {
                this._DLCManagementAnswered -= value;
            }
        }

        protected virtual void OnDLCManagementAnswered(DLCManagementEventArgs e)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null to invoke.
            EventHandler<DLCManagementEventArgs> handler = _DLCManagementAnswered;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private event EventHandler<DLCManagementEventArgs> _DLCManagementAnswered;

        // ********** MOVING MANAGEMENT
        public void initManagement()
        {
            // variables setup
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] pathChunk = appDataPath.Split('\\');

            string tempAssetPath = "";
            for (int i = 0; i < pathChunk.Length; ++i)
            {
                tempAssetPath += pathChunk[i] + "\\";
                if (pathChunk[i].ToUpper() == "APPDATA")
                    break;
            }

            this.localLowPath = tempAssetPath + "LocalLow\\";

            this.currentTagPath = this.localLowPath + companyName + "\\";
            this.currentDownloadPath = this.localLowPath + "Unity\\" + companyName + "_" + productName + "\\";
        }

        public void scanStatus()
        {
            bool isTag = Directory.Exists(this.currentTagPath);
            bool isDownload = Directory.Exists(this.currentDownloadPath);

            // Both folders must exist; if only one does, the state counts as NotInstalled.
            if (isTag && isDownload)
            {
                bool isTagSymbolic = this.isSymbolic(this.currentTagPath);
                bool isDownloadSymbolic = this.isSymbolic(this.currentDownloadPath);

                // Moved only when both are reparse points; one link next to one plain folder
                // counts as Installed.
                if (isTagSymbolic && isDownloadSymbolic)
                {
                    this.status = StatusTag.Moved;

                    // A trailing backslash is appended so these match the form of the other path
                    // fields.
                    this.realTagPath = this.getSymbolicLinkePath(this.currentTagPath) + "\\";
                    this.realDownloadPath = this.getSymbolicLinkePath(this.currentDownloadPath) + "\\";
                }
                else
                {
                    this.status = StatusTag.Installed;

                    this.realTagPath = "";
                    this.realDownloadPath = "";
                }
            }
            else
            {
                this.status = StatusTag.NotInstalled;

                this.realTagPath = "";
                this.realDownloadPath = "";
            }

            // event fire
            DLCManagementEventArgs a = new DLCManagementEventArgs();
            // Raised for every outcome, so listeners can read status afterwards.
            a.EventType = DLCEventType.ScanComplete;
            OnDLCManagementAnswered(a);
        }

        public void setNewRealPath(string path)
        {
            // The argument is concatenated directly, so it needs a trailing separator. For
            // example, D:\Games\ gives D:\Games\companyName\ and
            // D:\Games\companyName_productName\, the latter not under a Unity folder.
            if(path != "")
            {
                this.newRealPath = path;

                this.newRealTagPath = path + companyName + "\\";
                this.newRealDownloadPath = path + companyName + "_" + productName + "\\";
            }
            else
            {
                this.newRealPath = "";

                this.newRealTagPath = "";
                this.newRealDownloadPath = "";
            }
        }

        private string getSymbolicLinkePath(string path)
        {
            // Resolves the link target through NativeMethods and drops the first four characters
            // of the result.
            return NativeMethods.GetFinalPathName(path).Substring(4);
        }

        private bool isSymbolic(string path)
        {
            DirectoryInfo pathInfo = new DirectoryInfo(path);

            // True for any reparse point, which includes junctions as well as symbolic links.
            return (pathInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        private bool isSameFolder(string path, string otherPath)
        {
            // The rule CopyAll uses to skip copying a folder onto itself.
            return new DirectoryInfo(path).FullName.ToLower() == new DirectoryInfo(otherPath).FullName.ToLower();
        }

        // ********** MOVING FUNCTIONALITY
        public int GetMovingTotalProgress()
        {
            // counter only satisfies CopyAll's ref parameter here; the file counts come from the
            // return values.
            int totalCount = 0;
            int counter = 0;

            if (this.status == StatusTag.Unknown)
            {
                // Matches StartMoving's Unknown branch, which reports exactly one step.
                return 1;
            }
            else if (this.status == StatusTag.Moved)
            {
                // move from current path to target path

                // counting
                // tag
                DirectoryInfo sourceDI = new DirectoryInfo(this.realTagPath);
                DirectoryInfo targetDI = new DirectoryInfo(this.newRealTagPath);

                // Dry run: realCopy false, so files are only counted. A source equal to its target
                // counts 0, just as StartMoving copies nothing there.
                totalCount += this.CopyAll(sourceDI, targetDI, false, null, ref counter);

                // Data
                sourceDI = new DirectoryInfo(this.realDownloadPath);
                targetDI = new DirectoryInfo(this.newRealDownloadPath);

                totalCount += this.CopyAll(sourceDI, targetDI, false, null, ref counter);

                // One step for the delete stage. Example: 3 tag files and 5 data files give 3+5+1,
                // plus 1 below for linking, 10 in all.
                totalCount++;
            }
            else if(this.status == StatusTag.Installed)
            {
                // move from current path to target path

                // counting
                // tag
                DirectoryInfo sourceDI = new DirectoryInfo(this.currentTagPath);
                DirectoryInfo targetDI = new DirectoryInfo(this.newRealTagPath);

                totalCount += this.CopyAll(sourceDI, targetDI, false, null, ref counter);
                
                // Data
                sourceDI = new DirectoryInfo(this.currentDownloadPath);
                targetDI = new DirectoryInfo(this.newRealDownloadPath);

                totalCount += this.CopyAll(sourceDI, targetDI, false, null, ref counter);

                totalCount++;
            }
            else if(this.status == StatusTag.NotInstalled)
            {
                // move from current path to target path
                totalCount++;
            }

            // The link stage that every state except Unknown reports.
            totalCount++;

            return totalCount;
        }

        public void StartMoving(BackgroundWorker worker)
        {
            // The first reported value is 1, and every report post-increments. In the 10-step
            // example the files report 1 to 8, deletion reports 9 and linking reports 10.
            int progress = 1;

            if (this.status == StatusTag.Unknown)
            {
                // ignore this.status
                worker.ReportProgress(progress++);
                // Each report is followed by a 100 ms pause on the worker thread.
                Thread.Sleep(100);
                return;
            }
            else if(this.status == StatusTag.Moved)
            {
                // move our dlc
                //  min 0, max GetMovingTotalProgress
                // move from current path to target path
                // step 1: tag
                DirectoryInfo sourceDI = new DirectoryInfo(this.realTagPath);

                // check if path exist
                if (!Directory.Exists(this.newRealTagPath))
                {
                    // Needs a non-empty newRealTagPath; with an empty one
                    // Directory.CreateDirectory throws ArgumentException.
                    System.IO.Directory.CreateDirectory(this.newRealTagPath);
                }

                DirectoryInfo targetDI = new DirectoryInfo(this.newRealTagPath);

                // Copies from the old link target, overwriting files of the same name at the
                // destination.
                CopyAll(sourceDI, targetDI, true, worker, ref progress);

                // step 2: data
                sourceDI = new DirectoryInfo(this.realDownloadPath);

                // check if path exist
                if (!Directory.Exists(this.newRealDownloadPath))
                {
                    System.IO.Directory.CreateDirectory(this.newRealDownloadPath);
                }

                targetDI = new DirectoryInfo(this.newRealDownloadPath);

                CopyAll(sourceDI, targetDI, true, worker, ref progress);

                // delete old folder
                if (Directory.Exists(this.realTagPath) && !this.isSameFolder(this.realTagPath, this.newRealTagPath))
                {
                    // Removes the old real folders that the links pointed to. A folder that is also
                    // the new place was not copied and stays. The links themselves are replaced below.
                    Directory.Delete(this.realTagPath, true);
                }

                if (Directory.Exists(this.realDownloadPath) && !this.isSameFolder(this.realDownloadPath, this.newRealDownloadPath))
                {
                    Directory.Delete(this.realDownloadPath, true);
                }

                // The delete-stage step counted by GetMovingTotalProgress.
                worker.ReportProgress(progress++);
                Thread.Sleep(100);
            }
            else if(this.status == StatusTag.Installed)
            {
                // move from current path to target path
                // step 1: tag
                DirectoryInfo sourceDI = new DirectoryInfo(this.currentTagPath);

                // check if path exist
                if (!Directory.Exists(this.newRealTagPath))
                {
                    System.IO.Directory.CreateDirectory(this.newRealTagPath);
                }

                DirectoryInfo targetDI = new DirectoryInfo(this.newRealTagPath);

                // Installed copies straight from the original folders, not from a link target.
                CopyAll(sourceDI, targetDI, true, worker, ref progress);

                // step 2: data
                sourceDI = new DirectoryInfo(this.currentDownloadPath);

                // check if path exist
                if (!Directory.Exists(this.newRealDownloadPath))
                {
                    System.IO.Directory.CreateDirectory(this.newRealDownloadPath);
                }

                targetDI = new DirectoryInfo(this.newRealDownloadPath);

                CopyAll(sourceDI, targetDI, true, worker, ref progress);

                // delete old folder
                if (Directory.Exists(this.currentTagPath) && !this.isSameFolder(this.currentTagPath, this.newRealTagPath))
                {
                    // Removes the original folder unless it is itself the destination.
                    Directory.Delete(this.currentTagPath, true);
                }

                if (Directory.Exists(this.currentDownloadPath) && !this.isSameFolder(this.currentDownloadPath, this.newRealDownloadPath))
                {
                    Directory.Delete(this.currentDownloadPath, true);
                }

                worker.ReportProgress(progress++);
                Thread.Sleep(100);
            }
            else if(this.status == StatusTag.NotInstalled)
            {
                // make sure unity folder created
                string createPath = this.localLowPath + "Unity\\";

                if(!Directory.Exists(createPath))
                {
                    Directory.CreateDirectory(createPath);
                }

                worker.ReportProgress(progress++);
                Thread.Sleep(100);
            }

            // make a symblic path from unity
            if (Directory.Exists(this.currentTagPath) && this.status != StatusTag.NotInstalled && !this.isSameFolder(this.currentTagPath, this.newRealTagPath))
            {
                // The link path must be free before the link is created. After a copy this removes
                // the old folder or the old link left at that place. A folder that is itself the new
                // place, or that NotInstalled found alone and did not copy, stays, and no link can be
                // made over it.
                Directory.Delete(this.currentTagPath, true);
            }

            // The destination is created even when nothing was copied, so the link always points
            // at an existing folder.
            if (!Directory.Exists(this.newRealTagPath))
            {
                Directory.CreateDirectory(this.newRealTagPath);
            }

            // Creates the link at the original tag location pointing to the new folder. A folder
            // still present there blocks it.
            NativeMethods.CreateSymbolicLink(this.currentTagPath, this.newRealTagPath, 1);



            // Same rule as for the tag folder: frees the link path unless NotInstalled or the
            // folder is the destination.
            if (Directory.Exists(this.currentDownloadPath) && this.status != StatusTag.NotInstalled && !this.isSameFolder(this.currentDownloadPath, this.newRealDownloadPath))
            {
                Directory.Delete(this.currentDownloadPath, true);
            }

            if (!Directory.Exists(this.newRealDownloadPath))
            {
                Directory.CreateDirectory(this.newRealDownloadPath);
            }

            NativeMethods.CreateSymbolicLink(this.currentDownloadPath, this.newRealDownloadPath, 1);



            // The final link-stage step, equal to the total from GetMovingTotalProgress when the
            // file counts have not changed.
            worker.ReportProgress(progress++);
            Thread.Sleep(100);
        }

        /// <summary>
        /// Returns the number of files in the whole source tree. With realCopy it also copies each
        /// file and reports one progress step per file; with realCopy false, worker and target may
        /// be null.
        /// </summary>
        public int CopyAll(DirectoryInfo source, DirectoryInfo target, bool realCopy, BackgroundWorker worker, ref int progress)
        {
            int counter = 0;

            // A folder compared with itself, ignoring case, returns 0 and neither copies nor
            // counts anything.
            if (target != null && source.FullName.ToLower() == target.FullName.ToLower())
            {
                return counter;
            }

            // Check if the target directory exists, if not, create it.
            if (realCopy && !Directory.Exists(target.FullName))
            {
                // Only when copying; the dry run creates no folders.
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it’s new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                if(realCopy)
                {
                    // Overwrites an existing file of the same name.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);

                    // progress is passed by ref, so numbering continues across recursive calls and
                    // across the tag and data copies.
                    worker.ReportProgress(progress++);
                    Thread.Sleep(100);
                }

                // Counted in both modes, so the dry run and the real copy agree.
                counter++;
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // Left null in the dry run; the recursive call then skips the same-folder check
                // and creates nothing.
                DirectoryInfo nextTargetSubDir = null;

                if(realCopy)
                {
                    // Returns the existing subfolder if one is already there.
                    nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                }

                counter += this.CopyAll(diSourceSubDir, nextTargetSubDir, realCopy, worker, ref progress);

                if(realCopy)
                {
                    // A pause per subfolder with no progress report, so it adds time but no steps.
                    Thread.Sleep(100);
                }
            }

            return counter;
        }
        // ********** \MOVING FUNCTIONALITY
        // ********** \MOVING MANAGEMENT
    }
}
