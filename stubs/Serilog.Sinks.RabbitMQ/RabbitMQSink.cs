// Stand-in for Serilog's RabbitMQ sink, which the registry here does not serve: only the members
// that SerilogConfigurationExtensions calls and its configuration binds. It publishes every event,
// written by the configured TextFormatter, to the configured exchange through RabbitMQ.Client.
using RabbitMQ.Client;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using System.Text;

namespace Serilog.Sinks.RabbitMQ
{

public class RabbitMQClientConfiguration
{
    public List<string> Hostnames { get; set; } = new();
    public int Port { get; set; } = 5672;
    public string Username { get; set; } = "guest";
    public string Password { get; set; } = "guest";
    public string VHost { get; set; } = "/";
    public string Exchange { get; set; } = "";
    public string ExchangeType { get; set; } = "fanout";
    public string RouteKey { get; set; } = "";
}

public class RabbitMQSinkConfiguration
{
    public ITextFormatter TextFormatter { get; set; } = new JsonFormatter();
}

public sealed class RabbitMQSink(RabbitMQClientConfiguration client, RabbitMQSinkConfiguration sink) : ILogEventSink, IDisposable
{
    private readonly object _lock = new();
    private IConnection? _connection;
    private IChannel? _channel;

    /// <summary>
    /// Each event is formatted and published at once on the logging thread, under the lock, and the
    /// first event opens the connection. The library's sink instead queues events and sends them in
    /// batches.
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        var output = new StringWriter();
        sink.TextFormatter.Format(logEvent, output);
        var body = Encoding.UTF8.GetBytes(output.ToString());
        lock (_lock)
        {
            var channel = _channel ??= Open();
            channel.BasicPublishAsync(client.Exchange, client.RouteKey, body).AsTask().GetAwaiter().GetResult();
        }
    }

    private IChannel Open()
    {
        var factory = new ConnectionFactory
        {
            Port = client.Port, UserName = client.Username, Password = client.Password, VirtualHost = client.VHost
        };
        var endpoints = client.Hostnames.Select(host => new AmqpTcpEndpoint(host, client.Port)).ToList();
        _connection = factory.CreateConnectionAsync(endpoints).GetAwaiter().GetResult();
        var channel = _connection.CreateChannelAsync().GetAwaiter().GetResult();
        if (client.Exchange != "")
            channel.ExchangeDeclareAsync(client.Exchange, client.ExchangeType, durable: true).GetAwaiter().GetResult();
        return channel;
    }

    public void Dispose()
    {
        _channel?.Dispose();
        _connection?.Dispose();
    }
}

}

namespace Serilog
{
using Serilog.Sinks.RabbitMQ;

public static class LoggerConfigurationRabbitMQExtensions
{
    public static LoggerConfiguration RabbitMQ(
        this LoggerSinkConfiguration loggerConfiguration,
        Action<RabbitMQClientConfiguration, RabbitMQSinkConfiguration> configure)
    {
        var client = new RabbitMQClientConfiguration();
        var sink = new RabbitMQSinkConfiguration();
        configure(client, sink);
        return loggerConfiguration.Sink(new RabbitMQSink(client, sink));
    }
}
}
