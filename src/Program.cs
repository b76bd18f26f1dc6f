/*
 * Entry point that sets the working directory to the executable's folder and reads Port and BindIP
 * from appsettings.json into static defaults. It then builds an ASP.NET Core web host listening at
 * BindIP:Port. Without a debugger and without --console, the host runs as a Windows service;
 * otherwise it runs in the console with that switch removed. The static fields must be set before
 * CreateWebHostBuilder runs, because it reads them to choose the URLs.
 */
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Meldanix.Logging;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace Meldanix.Diagnostics.NTService
{
    public class Program
    {
        static int _port = 8989;
        static string _bindIP = "http://localhost";

        public static void Main(string[] args)
        {
            var workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The configuration builder loads appsettings.json by relative path, so the current
            // directory must point at the executable's folder first.
            Directory.SetCurrentDirectory(workingDirectory);

            var appSettingsPath = Path.Combine(workingDirectory, Constants.APPSETTINGS);
            if (File.Exists(appSettingsPath))
            {
                var text = File.ReadAllText(appSettingsPath);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
                    if (json != null)
                    {
                        if (json.TryGetValue(Constants.PORT_KEY, out var portStr))
                        {
                            // A missing or non-numeric port makes TryParse set _port to 0, which
                            // then skips UseUrls and keeps the default host URLs.
                            int.TryParse(portStr?.ToString(), out _port);
                        }

                        if (json.TryGetValue(Constants.BINDIP_KEY, out var bindIP))
                        {
                            // A null BindIP leaves _bindIP null, which also skips UseUrls.
                            _bindIP = bindIP?.ToString();
                        }
                    }
                }
            }
            else
            {
                System.Console.WriteLine($"{Constants.APPSETTINGS} not found, defaulting to port {_port}");
            }

            // Most likely running as a windows service.
            if (!Debugger.IsAttached && !args.Contains(Constants.CONSOLE_KEY))
            {
                var hostBuilder = CreateWebHostBuilder(args);
                var host = hostBuilder.Build();
                host.RunAsService();
            }
            else
            {
                // Removing --console keeps AddCommandLine from seeing the bare switch.
                CreateWebHostBuilder(args.Where(arg => arg != Constants.CONSOLE_KEY).ToArray()).Build().Run();
            }
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args)
        {
            var config = new ConfigurationBuilder()
                                .AddJsonFile(Constants.APPSETTINGS, optional: true)
					            .AddEnvironmentVariables(prefix: "ASPNETCORE_")
                                .AddCommandLine(args)
                                .Build();
            var webHost = WebHost.CreateDefaultBuilder(args);

            if (!string.IsNullOrEmpty(_bindIP) && _port > 0)
            {
                webHost.UseUrls($"{_bindIP}:{_port}");
            }

            return webHost.UseConfiguration(config)
                          .UseStartup<Startup>()
                          .ConfigureLogging((hostingContext, logging) => {
                              logging.UseMeldanixLogging(hostingContext.Configuration, Constants.FORWARDER_PROFILE);
                          });
        }
    }
}
