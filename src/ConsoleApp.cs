/*
 * Runs the service interactively with verbose console logging. It starts MainController and waits
 * for ENTER before stopping it.
 */
using Serilog;
using System;

namespace LorraVex
{
    class ConsoleApp
    {
        // For running in interactive mode while debugging
        public void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console()
                .CreateLogger();

            Log.Information($"Running in standalone mode");
            MainController Service = new MainController();
            // When Start returns false, Stop is not called.
            if (Service.Start())
            {
                Console.WriteLine("Press ENTER key to exit...");
                Console.ReadLine();
                Service.Stop();
            }
            else
            {
                Console.WriteLine("Startup failed, exiting...");
            }
        }
    }
}
