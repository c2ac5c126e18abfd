using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceXUpdater;
using Xunit;

public class UpdateCycleTests
{
    [Fact]
    public async Task UpdaterReplacesAndRestartsServiceX2ThenStopsItselfAfterAFailedDownload()
    {
        var servicesDir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("SERVICES_DIR", servicesDir);
        File.WriteAllText(Path.Combine(servicesDir, "WindowsServiceX2"), "Stopped");
        File.WriteAllText(Path.Combine(servicesDir, "ServiceXUpdater"), "Running");
        var configDir = Directory.CreateTempSubdirectory().FullName;
        Worker.LocalConfigFolderHelper = configDir + "/";
        Directory.CreateDirectory(Worker.LocalConfigFolderHelper + "\\Logs");
        var exe = Path.GetDirectoryName(AppContext.BaseDirectory) + "\\WindowsServiceX2.exe";
        File.WriteAllText(exe, "old");

        // Binding port 0 lets the OS pick a free port, and the listener is stopped so HttpListener
        // can take it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Answers exactly two requests: the first with status 503, the second with the body new.
        _ = Task.Run(async () =>
        {
            var failed = await server.GetContextAsync();
            failed.Response.StatusCode = 503;
            failed.Response.Close();
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("new"u8.ToArray());
            context.Response.Close();
        });

        // The default builder maps the --UpdateUrl argument to the UpdateUrl configuration key.
        IHost host = Host.CreateDefaultBuilder(new[] { $"--UpdateUrl={url}WindowsServiceX2.exe" })
            .UseWindowsService(config => config.ServiceName = "PritaVel - ClientControl v2 Updater")
            .ConfigureServices(services => services.AddHostedService<Worker>())
            .Build();
        await host.StartAsync();
        var clock = Stopwatch.StartNew();
        // Polls every 200 ms and gives up after 30 seconds, so a stuck worker fails the assertions
        // instead of hanging.
        while (File.ReadAllText(Path.Combine(servicesDir, "ServiceXUpdater")) != "Stopped" && clock.Elapsed.TotalSeconds < 30)
            await Task.Delay(200);
        await host.StopAsync();

        Assert.Equal("Stopped", File.ReadAllText(Path.Combine(servicesDir, "ServiceXUpdater")));
        Assert.Equal("Running", File.ReadAllText(Path.Combine(servicesDir, "WindowsServiceX2")));
        Assert.Equal("new", File.ReadAllText(exe));
        Assert.Equal("old", File.ReadAllText(exe + ".bak"));
        var log = File.ReadAllText(Directory.GetFiles(configDir, "*UpdateLog_*")[0]);
        Assert.Contains("Downloading done", log);
        Assert.Contains("ServiceX2 started", log);
    }
}
