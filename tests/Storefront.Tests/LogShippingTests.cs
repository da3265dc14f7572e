/*
 * Checks that logging set up by ConfigureLogging ships events to RabbitMQ on localhost. The test
 * declares its own fanout exchange and queue, points the Serilog settings at that exchange and
 * logs one warning. It then reads the message back from the queue to check its JSON shape.
 */
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;
using Serilog;
using Storefront.Shared.Extensions;
using System.Text;
using System.Text.Json;

namespace Storefront.Tests;

public class LogShippingTests
{
    [Fact]
    public async Task A_logged_event_reaches_a_queue_bound_to_the_configured_exchange()
    {
        // A GUID in the exchange name keeps each run apart from others.
        var exchange = "storefront-logs-" + Guid.NewGuid().ToString("N");
        await using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        await channel.ExchangeDeclareAsync(exchange, "fanout", durable: true);
        // QueueDeclareAsync with no arguments gives a server-named queue. Binding it with an empty
        // routing key is enough, because a fanout exchange ignores routing keys.
        var queue = (await channel.QueueDeclareAsync()).QueueName;
        await channel.QueueBindAsync(queue, exchange, "");

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Serilog:ServiceName"] = "storefront-tests",
            ["Serilog:RabbitMQConfiguration:ClientConfiguration:Hostnames:0"] = "localhost",
            ["Serilog:RabbitMQConfiguration:ClientConfiguration:Exchange"] = exchange,
            ["Serilog:RabbitMQConfiguration:ClientConfiguration:ExchangeType"] = "fanout",
        }).Build();
        // The logger is disposed at the end of this block, before the queue is read.
        using (var logger = new LoggerConfiguration().ConfigureLogging(configuration).CreateLogger())
        {
            logger.Warning("Order {OrderId} failed", 42);
        }

        var message = await channel.BasicGetAsync(queue, autoAck: true);
        Assert.NotNull(message);
        var line = Encoding.UTF8.GetString(message.Body.ToArray());
        // The body must be exactly one line, ending in one newline.
        Assert.EndsWith("\n", line);
        Assert.DoesNotContain("\n", line.TrimEnd('\n'));
        using var json = JsonDocument.Parse(line);
        // message holds the template, not the rendered text, and OrderId is kept as its own
        // numeric property.
        Assert.Equal("Order {OrderId} failed", json.RootElement.GetProperty("message").GetString());
        Assert.Equal("storefront-tests", json.RootElement.GetProperty("service_name").GetString());
        Assert.Equal(42, json.RootElement.GetProperty("OrderId").GetInt32());
        Assert.Equal("Warning", json.RootElement.GetProperty("level_name").GetString());
    }
}
