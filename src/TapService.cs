using Serilog;
using System;
using System.ServiceProcess;

namespace LorraVex
{
    /// <summary>
    /// Runs the MainController under the service control manager.
    /// </summary>
    class TapService : ServiceBase
    {
        private MainController controller;

        public TapService()
        {
            ServiceName = "TapService";
        }

        protected override void OnStart(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Warning()
                .WriteTo.File(MainController.AppDataPath() + "\\TapService.log")
                .CreateLogger();

            var starting = new MainController();
            if (!starting.Start())
            {
                // Fails the service start; OnStop is not called then.
                throw new Exception("Startup failed");
            }
            controller = starting;
        }

        protected override void OnStop()
        {
            controller?.Stop();
            Log.CloseAndFlush();
        }
    }
}
