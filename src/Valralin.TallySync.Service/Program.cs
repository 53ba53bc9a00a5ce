/*
 * Entry point that sets the console encoding, creates the log folder, configures Serilog, then
 * builds a generic host that runs as the Windows service ValralinTallySync. It registers shared
 * singletons and hosted workers, links DatabaseTarget into ConnectionString, and runs until
 * shutdown. A normal stop returns 0 and an unhandled exception returns 1; the log is flushed in
 * either case.
 */
using Valralin.TallySync.Service;
using Microsoft.Extensions.Logging.EventLog;
using Serilog;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // This one check decides the console encoding, the log file name and whether Event Log
        // output is added.
        var runningAsService = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers
            .IsWindowsService();

        if (!runningAsService)
        {
            try
            {
                // An interactive Windows console gets UTF-16 so non-ASCII text displays;
                // redirected output gets UTF-8 for readers of a file or pipe.
                Console.OutputEncoding = !Console.IsOutputRedirected && OperatingSystem.IsWindows()
                    ? System.Text.Encoding.Unicode
                    : System.Text.Encoding.UTF8;
            }
            catch (IOException)
            {
                // No console attached - not fatal, keep the default code page.
            }
        }

        // Create the folders first: Serilog opens its file sink at startup.
        var legacyMove = ServicePaths.CarryOverLegacyFolder();
        var logFolder  = ServicePaths.LogFolder;
        // The folder must exist before the file sink below opens its rolling file in it.
        Directory.CreateDirectory(logFolder);

        // Console + rolling text file (+ Event Log below, once the host exists).
        var logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss} {Level:u3} {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(logFolder, runningAsService ? "tallysync-.log" : "tallysync-console-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1_073_741_824L,
                shared: true)
            .CreateLogger();
        // The static logger makes Log.Information and Log.Fatal in this method write to the same
        // sinks as the host.
        Log.Logger = logger;

        // Reported only once the log sinks exist.
        if (legacyMove is not null)
            Log.Information("{Message}", legacyMove);

        try
        {
            // Using the executable's folder as content root resolves relative paths there rather
            // than against the process's working directory.
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new Microsoft.Extensions.Hosting.HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            // Read before anything injects ServiceOptions.
            builder.Configuration.AddJsonFile(ServicePaths.SettingsFile, optional: true, reloadOnChange: true);

            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "ValralinTallySync";
            });

            // Removing the default providers routes all host logging through Serilog; dispose is
            // false because the finally block closes the logger.
            builder.Logging.ClearProviders();
            builder.Logging.AddSerilog(logger, dispose: false);
            if (runningAsService && OperatingSystem.IsWindows())
            {
                // Only when running as a service on Windows, and only warnings and above, so the
                // Application log holds just the problems.
                builder.Logging.AddEventLog(new EventLogSettings
                {
                    SourceName = "Valralin TallySync",
                    LogName    = "Application",
                    Filter     = (_, level) => level >= LogLevel.Warning
                });
            }

            builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options =>
            {
                // Gives hosted services up to 60 seconds to finish stopping before the host gives
                // up on them.
                options.ShutdownTimeout = TimeSpan.FromSeconds(60);
            });

            builder.Services.Configure<ServiceOptions>(builder.Configuration.GetSection(ServiceOptions.Section));

            builder.Services.AddSingleton<ServiceStatus>();
            builder.Services.AddSingleton<SyncSignals>();

            // Singleton, also run as a hosted service, so both share one instance.
            builder.Services.AddSingleton<AuthManager>();
            // Registering the type directly with AddHostedService would construct a second,
            // separate AuthManager.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<AuthManager>());

            builder.Services.AddSingleton<SetupState>();
            builder.Services.AddSingleton<DatabaseTarget>();

            builder.Services.AddSingleton<CommandHandler>();

            builder.Services.AddHostedService<SyncWorker>();
            builder.Services.AddHostedService<ConnectionMonitor>();
            // The pipe server is registered only on Windows; the other workers run on any
            // platform.
            if (OperatingSystem.IsWindows())
                builder.Services.AddHostedService<PipeServer>();

            var host = builder.Build();

            // Bridge the host's database-target settings into the components that build a
            // connection string. Singletons, so resolving once here covers every worker.
            var target = host.Services.GetRequiredService<DatabaseTarget>();
            // The lambda reads the target each time it is invoked, giving null until the target is
            // configured, so settings applied later still reach new connection strings.
            ConnectionString.UseProductDatabase(() => target.Configured ? target.Build() : null);

            await host.RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Valralin TallySync stopped unexpectedly.");
            // A non-zero exit code shows the service manager or the caller that the process
            // failed.
            return 1;
        }
        finally
        {
            // Runs on both paths so buffered file writes, including a fatal entry, reach disk
            // before the process exits.
            await Log.CloseAndFlushAsync();
        }
    }
}
