/*
 * Builds a generic host that runs as a Windows service under a fixed service name, registers
 * Worker as its only hosted service, then blocks in Run until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceXUpdater;

internal class Program
{
    static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(config =>
            {
                config.ServiceName = "PritaVel - ClientControl v2 Updater";
            })
            .ConfigureServices(services =>
            {
                services.AddHostedService<Worker>();
            })
            .Build();

        host.Run();
    }
}
