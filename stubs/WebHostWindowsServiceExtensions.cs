// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices, which no registry serves: written from
// Program's one call. RunAsService runs the web host as a service through ServiceBase.Run; the service
// control manager starts it on Windows, mono-service under Mono.
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        public static void RunAsService(this IWebHost host)
        {
            ServiceBase.Run(new WebHostService(host));
        }
    }

    public class WebHostService : ServiceBase
    {
        private readonly IWebHost _host;

        public WebHostService(IWebHost host)
        {
            _host = host;
        }

        protected override void OnStart(string[] args)
        {
            _host.Start();
        }

        protected override void OnStop()
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }
    }
}
