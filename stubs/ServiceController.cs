// A plain stand-in for the Windows Service Control Manager, as System.ServiceProcess.ServiceController
// shows it, compiled in only off Windows. Each service is a file named after it in the folder named by
// the environment variable SERVICES_DIR, holding its status word (Stopped, Running).
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController
    {
        public string ServiceName { get; set; }

        private string StatusFile => Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "", ServiceName);

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile)) throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StatusFile).Trim());
            }
        }

        public void Start() => File.WriteAllText(StatusFile, nameof(ServiceControllerStatus.Running));

        public void Stop() => File.WriteAllText(StatusFile, nameof(ServiceControllerStatus.Stopped));

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus) Thread.Sleep(250);
        }
    }
}
