using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace RosDLCManagement.Tests
{
    /// <summary>
    /// Each test makes its own tree under the temp folder and points ApplicationData
    /// (XDG_CONFIG_HOME under Mono) at it. The tests stay in one class, so they never run in
    /// parallel with each other.
    /// </summary>
    public class DLCManagementTests : IDisposable
    {
        static readonly char sep = Path.DirectorySeparatorChar;

        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string tagPath;
        readonly string downloadPath;

        public DLCManagementTests()
        {
            string localLow = Path.Combine(root, "config", "LocalLow");
            tagPath = Path.Combine(localLow, DLCManagement.companyName);
            downloadPath = Path.Combine(localLow, "Unity", DLCManagement.companyName + "_" + DLCManagement.productName);
            Directory.CreateDirectory(Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            Directory.Delete(root, true);
        }

        void Install()
        {
            Directory.CreateDirectory(Path.Combine(tagPath, "sub"));
            File.WriteAllText(Path.Combine(tagPath, "tag.json"), "tag");
            File.WriteAllText(Path.Combine(tagPath, "sub", "inner.json"), "inner");
            Directory.CreateDirectory(downloadPath);
            File.WriteAllText(Path.Combine(downloadPath, "data.bundle"), "data");
        }

        string Place(string name)
        {
            return Path.Combine(root, name) + sep;
        }

        void Link(string link, string target)
        {
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            NativeMethods.CreateSymbolicLink(link, target, 1);
        }

        static DLCManagement Scan()
        {
            DLCManagement management = new DLCManagement();
            management.initManagement();
            management.scanStatus();
            return management;
        }

        static BackgroundWorker Worker(List<int> reports)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += (sender, e) => reports.Add(e.ProgressPercentage);
            return worker;
        }

        /// <summary>The calls that Program makes to move, in its order.</summary>
        static DLCManagement Move(string place, out int total, List<int> reports)
        {
            DLCManagement management = Scan();
            management.setNewRealPath(place);
            total = management.GetMovingTotalProgress();
            management.StartMoving(Worker(reports));
            management.scanStatus();
            return management;
        }

        static bool IsLink(string path)
        {
            return (new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        [Fact]
        public void ScanTellsInstalledAndMoved()
        {
            Install();
            Assert.Equal(StatusTag.Installed, Scan().status);

            Directory.Delete(Path.GetDirectoryName(tagPath), true);
            Link(tagPath, Path.Combine(root, "real", "tag"));
            Link(downloadPath, Path.Combine(root, "real", "download"));
            DLCManagement management = Scan();

            Assert.Equal(StatusTag.Moved, management.status);
            Assert.Equal(Path.Combine(root, "real", "tag") + "\\", management.realTagPath);
            Assert.Equal(Path.Combine(root, "real", "download") + "\\", management.realDownloadPath);
        }

        [Fact]
        public void MoveFromInstalledCopiesDeletesAndLinks()
        {
            Install();
            List<int> reports = new List<int>();
            DLCManagement management = Move(Place("new"), out int total, reports);

            string newTag = Path.Combine(root, "new", DLCManagement.companyName);
            Assert.Equal("inner", File.ReadAllText(Path.Combine(newTag, "sub", "inner.json")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(management.newRealDownloadPath, "data.bundle")));
            Assert.True(IsLink(tagPath) && IsLink(downloadPath));
            Assert.Equal("tag", File.ReadAllText(Path.Combine(tagPath, "tag.json")));
            Assert.Equal(total, reports[reports.Count - 1]);
            Assert.Equal(StatusTag.Moved, management.status);
            Assert.Equal(newTag + "\\", management.realTagPath);
        }

        [Fact]
        public void MoveFromMovedEmptiesTheOldPlaceAndLinksTheNew()
        {
            Install();
            Move(Place("first"), out _, new List<int>());
            DLCManagement management = Move(Place("second"), out _, new List<int>());

            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "first")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(downloadPath, "data.bundle")));
            Assert.Equal(StatusTag.Moved, management.status);
            Assert.Equal(Path.Combine(root, "second", DLCManagement.companyName) + "\\", management.realTagPath);
            Assert.Equal(Path.Combine(root, "second", DLCManagement.companyName + "_" + DLCManagement.productName) + "\\", management.realDownloadPath);

            // Moving to the place it is already in copies nothing, so nothing may be deleted.
            management = Move(Place("second"), out _, new List<int>());
            Assert.Equal("inner", File.ReadAllText(Path.Combine(tagPath, "sub", "inner.json")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(downloadPath, "data.bundle")));
            Assert.Equal(StatusTag.Moved, management.status);
        }

        [Fact]
        public void MoveFromInstalledKeepsAFolderThatIsAlreadyAtTheNewPlace()
        {
            Install();
            DLCManagement management = Move(Path.GetDirectoryName(tagPath) + sep, out _, new List<int>());

            Assert.Equal("inner", File.ReadAllText(Path.Combine(tagPath, "sub", "inner.json")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(downloadPath, "data.bundle")));
            Assert.Equal(StatusTag.Installed, management.status);
        }

        [Fact]
        public void MoveFromNotInstalledLinksEmptyFolders()
        {
            DLCManagement management = Move(Place("new"), out _, new List<int>());

            Assert.Equal(StatusTag.Moved, management.status);
            Assert.True(IsLink(tagPath) && IsLink(downloadPath));
            Assert.Empty(Directory.GetFileSystemEntries(management.realDownloadPath));
        }

        [Fact]
        public void MoveFromNotInstalledKeepsAFolderFoundAlone()
        {
            Directory.CreateDirectory(tagPath);
            File.WriteAllText(Path.Combine(tagPath, "tag.json"), "tag");
            DLCManagement management = Move(Place("new"), out _, new List<int>());

            Assert.Equal("tag", File.ReadAllText(Path.Combine(tagPath, "tag.json")));
            Assert.True(IsLink(downloadPath));
        }

        [Fact]
        public void StartWithAnEmptyPlacePrintsTheStatusAndMovesNothing()
        {
            Install();
            StringWriter output = new StringWriter();
            TextWriter oldOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(DLCManagement).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "" } });
            }
            finally
            {
                Console.SetOut(oldOutput);
            }

            Assert.Contains(StatusTag.Installed.ToString(), output.ToString());
            Assert.False(IsLink(tagPath) || IsLink(downloadPath));
            Assert.True(File.Exists(Path.Combine(downloadPath, "data.bundle")));
        }

        [Fact]
        public void ScanNeedsBothFoldersAndBothLinks()
        {
            Link(tagPath, Path.Combine(root, "real", "tag"));
            Link(downloadPath, Path.Combine(root, "real", "download"));
            DLCManagement management = Scan();
            Assert.Equal(StatusTag.Moved, management.status);

            File.Delete(downloadPath);
            Directory.CreateDirectory(downloadPath);
            management.scanStatus();
            Assert.Equal(StatusTag.Installed, management.status);
            Assert.Equal("", management.realTagPath);
            Assert.Equal("", management.realDownloadPath);

            Directory.Delete(downloadPath);
            management.scanStatus();
            Assert.Equal(StatusTag.NotInstalled, management.status);
        }

        int answers;

        void OnAnswered(object sender, DLCManagementEventArgs e)
        {
            answers++;
        }

        [Fact]
        public void HandlerSubscribedTwiceIsCalledOnce()
        {
            DLCManagement management = new DLCManagement();
            management.initManagement();
            management.DLCManagementAnswered += OnAnswered;
            management.DLCManagementAnswered += OnAnswered;
            management.scanStatus();
            Assert.Equal(1, answers);
        }

        [Fact]
        public void UnknownReportsOnceAndTouchesNothing()
        {
            Install();
            DLCManagement management = new DLCManagement();
            management.initManagement();
            management.setNewRealPath(Place("new"));
            List<int> reports = new List<int>();

            Assert.Equal(1, management.GetMovingTotalProgress());
            management.StartMoving(Worker(reports));

            Assert.Equal(new[] { 1 }, reports);
            Assert.False(Directory.Exists(Path.Combine(root, "new")) || IsLink(tagPath));
        }

        [Fact]
        public void SetNewRealPathAppendsTheNamesOrClears()
        {
            DLCManagement management = new DLCManagement();
            management.setNewRealPath(Place("new"));
            Assert.Equal(Place("new") + DLCManagement.companyName + "\\", management.newRealTagPath);
            Assert.Equal(Place("new") + DLCManagement.companyName + "_" + DLCManagement.productName + "\\", management.newRealDownloadPath);

            management.setNewRealPath("");
            Assert.Equal("", management.newRealTagPath);
            Assert.Equal("", management.newRealDownloadPath);
        }

        [Fact]
        public void CopyAllSkipsItselfCountsWithoutCreatingAndOverwrites()
        {
            Install();
            DLCManagement management = new DLCManagement();
            DirectoryInfo source = new DirectoryInfo(tagPath);
            DirectoryInfo target = new DirectoryInfo(Path.Combine(root, "copy"));
            BackgroundWorker worker = Worker(new List<int>());
            int progress = 1;

            Assert.Equal(0, management.CopyAll(source, new DirectoryInfo(tagPath), true, worker, ref progress));
            Assert.Equal(2, management.CopyAll(source, target, false, null, ref progress));
            Assert.False(target.Exists);
            Assert.Equal(1, progress);

            Directory.CreateDirectory(target.FullName);
            File.WriteAllText(Path.Combine(target.FullName, "tag.json"), "old");
            Assert.Equal(2, management.CopyAll(source, target, true, worker, ref progress));
            Assert.Equal("tag", File.ReadAllText(Path.Combine(target.FullName, "tag.json")));
        }
    }
}
