using System;
using System.ComponentModel;

namespace RosDLCManagement
{
    class Program
    {
        /// <summary>
        /// With no argument, or an empty one, scans and prints the status. With a new place (a
        /// folder path that ends with a separator), moves the DLC folders there and scans again.
        /// </summary>
        static void Main(string[] args)
        {
            DLCManagement management = new DLCManagement();
            management.DLCManagementAnswered += (sender, e) =>
            {
                Console.WriteLine(management.status);
                if (management.status == StatusTag.Moved)
                {
                    Console.WriteLine(management.realTagPath);
                    Console.WriteLine(management.realDownloadPath);
                }
            };

            management.initManagement();
            management.scanStatus();

            management.setNewRealPath(args.Length > 0 ? args[0] : "");
            if (management.newRealTagPath == "")
            {
                return;
            }

            int total = management.GetMovingTotalProgress();
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += (sender, e) => Console.WriteLine(e.ProgressPercentage + "/" + total);

            management.StartMoving(worker);
            management.scanStatus();
        }
    }
}
