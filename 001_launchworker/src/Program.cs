/*
 * Starts a generic host that runs the Worker hosted service, with Serilog as the only logging
 * provider and settings read from appsettings.json and the positional command-line arguments.
 */
using launch_worker;
using Serilog;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var processModule = System.Diagnostics.Process.GetCurrentProcess().MainModule;

        try
        {
            // The working directory moves to the executable's folder, so the relative
            // appsettings.json path resolves there however the process was launched.
            var exeDirectory = System.IO.Path.GetDirectoryName(processModule?.FileName);
            if (exeDirectory != null)
            {
                System.IO.Directory.SetCurrentDirectory(exeDirectory);
            }
            
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddSerilog(cfg => cfg.ReadFrom.Configuration(builder.Configuration));

            builder.Services.AddTransient<INPSClientWrapper, NPSClientWrapper>();

            builder.Services.AddHostedService<Worker>();

            builder.Logging.ClearProviders();

            builder.Logging.AddSerilog();
            builder.Configuration.AddJsonFile("appsettings.json", true);
            // This source is added after the JSON file, so command-line values override settings
            // with the same name.
            builder.Configuration.AddInMemoryCollection(CommandLineArgs.GetDictionaryFromArguments(args));

            Serilog.Log.Logger.Information("Starting...");

            var host = builder.Build();
            
            await host.RunAsync();
        }
        finally
        {
            processModule?.Dispose();
        }
    }
}
