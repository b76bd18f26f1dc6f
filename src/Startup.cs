/*
 * Registers MVC, SignalR and one MessageForwarder shared by all requests, then builds the
 * pipeline. The /forwarderHub SignalR endpoint is mapped only while AllowDiagnosticsConsole is
 * true or absent. MVC handles the remaining requests, including POSTs to the root.
 */
using Meldanix.Diagnostics.NTService.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Meldanix.Diagnostics.NTService
{
    public class Startup
    {
        public Startup(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            Configuration = configuration;
            LoggerFactory = loggerFactory;
        }

        public IConfiguration Configuration { get; set; }
        public ILoggerFactory LoggerFactory {get; set;}

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMvc(options => options.EnableEndpointRouting = false)
                    .SetCompatibilityVersion(CompatibilityVersion.Version_2_1);

            services.AddSignalR();

            // A factory passes in the startup configuration and logger factory. As a singleton,
            // its constructor replaces the logging context only once, on first resolution.
            services.AddSingleton<IMessageForwarder>(p => {
                return new MessageForwarder(this.Configuration, p.GetService<Microsoft.AspNetCore.SignalR.IHubContext<ForwarderHub>>(), LoggerFactory.CreateLogger<MessageForwarder>());
            });
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        { 
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            if (Configuration.GetValue<bool>(Constants.ALLOW_DIAGNOSTICS_CONSOLE, true))
            {
                app.UseRouting().UseEndpoints(routes =>
                {
                    routes.MapHub<ForwarderHub>("/forwarderHub");
                });
            }

            // Endpoint routing is disabled for MVC, so controllers are served through UseMvc
            // rather than the UseEndpoints block above.
            app.UseMvc();
        }
    }
}
