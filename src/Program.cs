/*
 * Builds an ASP.NET Core web host and runs it as a Windows service. The content root is the
 * application's base directory rather than the current directory, so configuration and content are
 * found beside the executable. Logging reads the Logging configuration section and adds the debug
 * provider, and Startup configures the rest.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Diagnostics;

namespace ScanningRemote
{
    public class Program
    {
        public static void Main(string[] args)
      => CreateWebHostBuilder(args)
        .Build()
          .RunAsService();

        public static IWebHostBuilder CreateWebHostBuilder(string[] args)
        {
            var pathToExe = Process.GetCurrentProcess().MainModule.FileName;
            var pathToContentRoot = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

            return WebHost.CreateDefaultBuilder(args)
                .UseContentRoot(pathToContentRoot)
                .ConfigureLogging((hostingContext, logging) =>
                {
                    logging.AddConfiguration(hostingContext.Configuration.GetSection("Logging"));
                    logging.AddDebug();
                })
                .UseStartup<Startup>();
        }
    }
}
