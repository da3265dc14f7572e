/*
 * Sets up Serilog for a host. AddLogging removes the default logging providers and has UseSerilog
 * build the logger through ConfigureLogging from the host configuration. ConfigureLogging does
 * several things: it lowers Microsoft and System sources to Warning, reads levels and sinks from
 * configuration, requires a Serilog:ServiceName, and stamps each event with service and machine
 * names plus LogContext properties. A nested enricher strips five request properties from events.
 * When a Serilog:RabbitMQConfiguration section exists, a RabbitMQ sink is added, bound from that
 * section, and it always writes through CustomJsonFormatter.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;

namespace Storefront.Shared.Extensions
{
    public static class SerilogConfigurationExtensions
    {
        public static IHostBuilder AddLogging(this IHostBuilder hostBuilder)
        {
            hostBuilder
                .ConfigureLogging((hostingContext, logging) =>
                {
                    // Clearing the default providers first keeps events from being written both by
                    // them and by Serilog.
                    logging.ClearProviders();
                    logging.AddSerilog(dispose: true);
                })
                .UseSerilog((hostingContext, loggerConfiguration) =>
                {
                    loggerConfiguration.ConfigureLogging(hostingContext.Configuration);
                });

            return hostBuilder;
        }

        public static LoggerConfiguration ConfigureLogging(this LoggerConfiguration loggerConfiguration, IConfiguration configuration)
        {
            var serilogConfiguration = configuration.GetSection("Serilog");
            loggerConfiguration.MinimumLevel.Override("Microsoft", LogEventLevel.Warning);
            loggerConfiguration.MinimumLevel.Override("System", LogEventLevel.Warning);
            loggerConfiguration.ReadFrom.Configuration(configuration);

            // This is read after ReadFrom.Configuration, so an empty or absent ServiceName throws
            // ArgumentException and stops startup before any enricher below is added.
            var serviceName = serilogConfiguration["ServiceName"];
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("ServiceName is required on AppSettings:Serilog:ServiceName");
            }
            loggerConfiguration.Enrich.WithProperty("service_name", serviceName);
            loggerConfiguration.Enrich.WithProperty("machine_name", Environment.MachineName);
            loggerConfiguration.Enrich.FromLogContext();
            loggerConfiguration.Enrich.With(new RemovePropertiesEnrich());

            var rabbitMQConfiguration = serilogConfiguration?.GetSection("RabbitMQConfiguration");
            // Without this section the logger keeps only the sinks that ReadFrom.Configuration set
            // up.
            if (rabbitMQConfiguration == null || !rabbitMQConfiguration.Exists())
            {
                return loggerConfiguration;
            }

            loggerConfiguration.WriteTo.RabbitMQ((clientConfiguration, sinkConfiguration) =>
            {
                var clientConfigurationSection = rabbitMQConfiguration.GetSection("ClientConfiguration");

                if (clientConfigurationSection != null && clientConfigurationSection.Exists())
                {
                    clientConfigurationSection.Bind(clientConfiguration);
                }

                var sinkConfigurationSection = rabbitMQConfiguration.GetSection("SinkConfiguration");

                if (sinkConfigurationSection != null && sinkConfigurationSection.Exists())
                {
                    sinkConfigurationSection.Bind(sinkConfiguration);
                }

                // This is assigned after binding, so any formatter named in SinkConfiguration is
                // replaced.
                sinkConfiguration.TextFormatter = new CustomJsonFormatter();
            });

            return loggerConfiguration;
        }

        /// <summary>
        /// Runs on every event and drops these five properties when present, so they reach no sink;
        /// absent ones are skipped without error.
        /// </summary>
        class RemovePropertiesEnrich : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                logEvent.RemovePropertyIfPresent("RequestId");
                logEvent.RemovePropertyIfPresent("RequestPath");
                logEvent.RemovePropertyIfPresent("ConnectionId");
                logEvent.RemovePropertyIfPresent("ActionId");
                logEvent.RemovePropertyIfPresent("ActionName");
            }
        }
    }
}
