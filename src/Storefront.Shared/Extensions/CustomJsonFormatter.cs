using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using System;
using System.IO;


namespace Storefront.Shared.Extensions
{
    public class CustomJsonFormatter : ITextFormatter
    {
        /// <summary>
        /// Each event is written as one JSON object on a single line. The message is the raw
        /// template, not the rendered text.
        /// </summary>
        public void Format(LogEvent logEvent, TextWriter output)
        {
            if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));
            if (output == null) throw new ArgumentNullException(nameof(output));

            // Customize the JSON value formatter to use a different tag key
            var valueFormatter = new JsonValueFormatter("_typeTag");

            // Manually write timestamp to the desired format and key
            output.Write("{\"timestamp\":\"");
            // The round-trip "O" format gives UTC ISO 8601 with fractional seconds and a Z suffix.
            output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));
            output.Write("\",\"message\":");

            // Write the message using the formatter
            JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);

            // Write level if it is not information, using the desired format and key
            if (logEvent.Level != LogEventLevel.Information)
            {
                output.Write(",\"level_name\":\"");
                output.Write(logEvent.Level);
                output.Write('\"');
                output.Write(",\"level\":");
                output.Write((int)logEvent.Level);
            }

            // Write the exception if it exists
            if (logEvent.Exception != null)
            {
                output.Write(",\"exception\":");
                JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
            }

            // Write the other properties
            foreach (var property in logEvent.Properties)
            {
                var name = property.Key;
                // Property names starting with '@' get a second '@'. For example, "@x" becomes
                // "@@x", which keeps them apart from reserved keys.
                if (name.Length > 0 && name[0] == '@')
                {
                    name = '@' + name;
                }

                output.Write(',');
                JsonValueFormatter.WriteQuotedJsonString(name, output);
                output.Write(':');
                valueFormatter.Format(property.Value, output);
            }

            output.Write('}');
            output.WriteLine();
        }
    }
}
