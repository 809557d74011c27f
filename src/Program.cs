/*
 * Builds and runs a generic host that can run as a Windows service named by
 * AccessToken.SERVICE_NAME, logs only to console and debug output, and runs Worker as its hosted
 * service.
 */
using ai_phone_service;

CreateHostBuilder(args).Build().Run();

// -----------------------------------------------------------

static IHostBuilder CreateHostBuilder(string[] args)
{
    var builder = Host.CreateDefaultBuilder(args)
        .UseWindowsService(options =>
        {
            options.ServiceName = AccessToken.SERVICE_NAME;
        })
        .ConfigureLogging(logging =>
        {
            logging.ClearProviders(); // Clear default logging providers if needed
            logging.AddConsole();     // Add console logging
            logging.AddDebug();       // Add debug logging
        })
        .ConfigureServices((hostContext, services) =>
        {
            services.AddSingleton<Worker>();
            // Resolving from the singleton makes the hosted service and any injected Worker the
            // same instance.
            services.AddHostedService(sp => sp.GetRequiredService<Worker>());
        });

    return builder;

}
