/*
 * Entry point. The --standalone argument runs ConsoleApp interactively. Otherwise a TapService is
 * handed to the Windows service control manager through ServiceBase.Run.
 */
using System;
using System.Linq;
using Autofac;
using Serilog;
using System.ServiceProcess;
using System.Configuration.Install;

namespace LorraVex
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (args.Contains("--standalone"))
            {
                new ConsoleApp().Main(args);
            }
            else //to run as service
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new TapService() };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
