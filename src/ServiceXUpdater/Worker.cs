/*
 * Performs a one-shot update of the WindowsServiceX2 Windows service. A polling loop stops that
 * service, replaces its executable beside this app with a download from a configurable URL,
 * restarts the service, then stops the ServiceXUpdater service. Three static flags carry progress
 * between loop passes: DownloadingInProgress blocks overlapping downloads, DownloadDone triggers
 * the restart, and UpdateIsDone suppresses further stops and triggers the self-stop. Before
 * downloading, the current executable is copied to a .bak file, which is copied back if the
 * download throws. Steps log UTC-stamped lines through WriteToFile into a daily file under the
 * common application data folder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceXUpdater
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// DownloadNecessaryFiles sets this at its start and clears it at its end. A failed
        /// download therefore leaves the service Stopped with DownloadDone false, so the next pass
        /// retries the download three seconds later.
        /// </summary>
        private static bool DownloadingInProgress = false;
        private static bool DownloadDone = false;
        private static bool UpdateIsDone = false;
        /// <summary>
        /// This is the default, used when configuration has no "UpdateUrl" key. It is static, so
        /// each constructed Worker overwrites it.
        /// </summary>
        private static string UpdateUrl = "https://updates.example/WindowsServiceX2.exe";

        public static string LocalConfigFolderHelper = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ServiceX2\\";

        /// <summary>
        /// This is created without a service name; StartAsync binds it to WindowsServiceX2.
        /// </summary>
        private ServiceController sc;

        public Worker(ILogger<Worker> logger, IConfiguration configuration)
        {
            UpdateUrl = configuration["UpdateUrl"] ?? UpdateUrl;
            sc = new ServiceController();
            _logger = logger;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // The name must be set before base.StartAsync launches ExecuteAsync, which reads
            // sc.Status on its first pass.
            sc.ServiceName = "WindowsServiceX2";
            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Updater service stopped!");
            return base.StopAsync(cancellationToken);
        }
        /// <summary>
        /// Example pass sequence: on the first pass the service is Running, so StopOriginalService
        /// blocks until it is Stopped. On the next pass, Stopped starts the download. Once
        /// DownloadDone is set, StartServiceX brings the service to Running and sets UpdateIsDone,
        /// and the same pass calls StopThisService.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Logic to stop ServiceX
                if (sc.Status == ServiceControllerStatus.Running && !UpdateIsDone)
                {
                    StopOriginalService();
                }
                // Check if the service has finished stopping before downloading
                else if (sc.Status == ServiceControllerStatus.Stopped && !DownloadingInProgress && !DownloadDone)
                {
                    // The call returns at the first incomplete await inside the method, so the
                    // loop keeps polling while the transfer runs; DownloadingInProgress prevents a
                    // second download from starting meanwhile.
                    DownloadNecessaryFiles();
                }

                if (DownloadDone)
                {
                    // This is called on each pass while DownloadDone is true. It acts only when
                    // the service reports Stopped.
                    StartServiceX();
                }
                if (UpdateIsDone)
                {
                    StopThisService();
                }
                // The delay ends early with an exception once stoppingToken is cancelled, which
                // leaves the loop.
                await Task.Delay(3000, stoppingToken);
            }
        }

        /// <summary>
        /// This asks the Service Control Manager to stop the service named ServiceXUpdater and
        /// returns without waiting for it to stop.
        /// </summary>
        private static void StopThisService()
        {
            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Stopping updater service");
            ServiceController myservice = new ServiceController();
            myservice.ServiceName = "ServiceXUpdater";
            // call the Stop() Method of the service component
            myservice.Stop();
        }

        private void StartServiceX()
        {
            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Starting ServiceX2");
            // If the status isn't Stopped, nothing happens and UpdateIsDone stays false.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Start();
                    // WaitForStatus has no timeout, so this blocks until the service reports
                    // Running. If Start throws, the error is logged and the next pass tries again.
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                    UpdateIsDone = true;
                    WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: ServiceX2 started");
                }
                catch (Exception ex)
                {
                    // ERROR(W-n) carries the stack-trace line number from LineNumber, or -1 when
                    // none can be parsed.
                    WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] ERROR(W-{ex.LineNumber()}):{ex.Message}");
                }
            }
        }

        private void StopOriginalService()
        {
            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Stop ServiceX2");

            // The stop is issued as "net stop" through a shell-executed cmd.exe with the runas
            // verb, rather than through sc.Stop.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                Process processToRun = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = "cmd.exe",
                    Arguments = "/C net stop \"WindowsServiceX2\"",
                    Verb = "runas",
                    UseShellExecute = true
                };

                processToRun.StartInfo = startInfo;
                processToRun.Start();

                // This blocks the polling loop with no timeout until the service reports Stopped.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);

                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: ServiceX2 stopped");
            }
        }

        private static void CreateDirAndGrantAccess(string dir)
        {
            //Everyone may read
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Get a DirectoryInfo object.
            var info = new DirectoryInfo(dir);

            var security = info.GetAccessControl();

            // This grants the world SID read-and-execute, inherited by subfolders and files.
            // NoPropagateInherit limits that inheritance to direct children only.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit, AccessControlType.Allow));

            info.SetAccessControl(security);
        }

        private static async void DownloadNecessaryFiles()
        {
            DownloadingInProgress = true;
            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Start downloading..");

            // AppContext.BaseDirectory ends with a separator, and GetDirectoryName drops it, e.g.
            // "C:\App\" becomes "C:\App". That is why each path below adds "\\".
            string appPath = Path.GetDirectoryName(AppContext.BaseDirectory);

            WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: App path: {appPath}");

            // Backup order is: remove the old .bak, copy the executable to .bak, then delete the
            // executable. If any of these steps throws, the rest are skipped, but the download
            // below still runs.
            try
            {
                if (File.Exists(appPath + "\\WindowsServiceX2.exe.bak")) File.Delete(appPath + "\\WindowsServiceX2.exe.bak");
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Deleting BAK file");

                if (File.Exists(appPath + "\\WindowsServiceX2.exe")) File.Copy(appPath + "\\WindowsServiceX2.exe", appPath + "\\WindowsServiceX2.exe.bak", true);
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Making BAK file");

                File.Delete(appPath + "\\WindowsServiceX2.exe");
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Deleting EXE");
            }
            catch (Exception ex)
            {
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] ERROR(W-{ex.LineNumber()}):{ex.Message}");
            }
            try
            {
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Downloading string => -o {appPath}\\WindowsServiceX2.exe {UpdateUrl}");

                using (HttpClient client = new HttpClient())
                {
                    using (Stream s = await client.GetStreamAsync(UpdateUrl))
                    {
                        // FileMode.Create overwrites any existing file.
                        using (FileStream fs = new FileStream(appPath + "\\WindowsServiceX2.exe", FileMode.Create))
                        {
                            await s.CopyToAsync(fs);
                        }
                    }
                }
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] INFO: Downloading done");
                // This is set only after the whole stream is copied, so the loop restarts the
                // service only after a download that completed without throwing.
                DownloadDone = true;
            }
            catch (Exception ex)
            {
                WriteToFile($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}] ERROR(W-{ex.LineNumber()}):{ex.Message}");
                // The backup is restored so the service can start from its previous executable;
                // the download is still retried on later passes.
                if (File.Exists(appPath + "\\WindowsServiceX2.exe.bak")) File.Copy(appPath + "\\WindowsServiceX2.exe.bak", appPath + "\\WindowsServiceX2.exe", true);
            }
            // Both try blocks catch every exception, so this reset is reached whether the download
            // succeeds or fails.
            DownloadingInProgress = false;
        }

        public static void WriteToFile(string Message)
        {
            // LocalConfigFolderHelper already ends in a backslash, so the path contains a doubled
            // separator before "Logs".
            string logDir = LocalConfigFolderHelper + "\\Logs";
            if (!Directory.Exists(logDir))
            {
                CreateDirAndGrantAccess(logDir);
            }
            // The file name uses the local date in the current culture's short pattern, with
            // slashes turned into underscores. Message timestamps are UTC, so near midnight they
            // can differ from the file's date.
            string filepath = LocalConfigFolderHelper + "\\Logs\\UpdateLog_" + DateTime.Now.ToShortDateString().Replace('/', '_') + ".txt";
            if (!System.IO.File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = System.IO.File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = System.IO.File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
    }
}
