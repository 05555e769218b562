/*
 * Logs through Serilog to three rolling files split by level, and tags each event with a "group"
 * property. Events below Information go to logs/Verbose.log, Information and Warning to
 * logs/logfile.log, and Error and Fatal to logs/error.log. An optional configer may extend the
 * configuration, and the built logger also replaces Serilog's static Log.Logger. AddSensitive
 * gathers host and endpoint strings taken from a URI into a thread-safe bag.
 */
using Common.Abstracts;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Common.Logging
{
    internal class SerilogWrapper : ISimpleLogger
    {
        private const string LOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] {Message:lj}{NewLine}{Exception}";
        private readonly ILogger logger;
        private ConcurrentBag<string> sensitive;
        /// <summary>
        /// Ports used when a URI has no port and its scheme has no default one.
        /// </summary>
        private int[] defaultPorts = new int[2] { 80, 1883 };

        public SerilogWrapper(ISerilogWrapperConfiger serilogWrapperConfiger = null)
        {
            sensitive = new ConcurrentBag<string>();
            // These switches are locals, so levels cannot change after construction.
            var LevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
            var verboseFileLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
            var infoFileLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            var errorFileLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Error);

            LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                  .Enrich.WithProperty("ver", "1")
                  .MinimumLevel.ControlledBy(LevelSwitch);

            // A Warning, for example, fails the first filter (not below Information), passes the
            // second (at least Information, below Error) and fails the third, so it lands only in
            // logfile.log.
            loggerConfiguration = loggerConfiguration.WriteTo.Logger(l => l
                              .MinimumLevel.Verbose()
                              .Filter.ByIncludingOnly(p => p.Level < LogEventLevel.Information)
                              .WriteTo.File(Path.Combine("logs", "Verbose.log"),
                              outputTemplate: LOG_TEMPLATE,
                              fileSizeLimitBytes: 3145728L,
                              rollingInterval: RollingInterval.Day,
                              restrictedToMinimumLevel: LogEventLevel.Verbose,
                              rollOnFileSizeLimit: true,
                              levelSwitch: verboseFileLevelSwitch))
                    .WriteTo.Logger(l => l
                          .MinimumLevel.Information()
                          .Filter.ByIncludingOnly(p => p.Level >= LogEventLevel.Information && p.Level < LogEventLevel.Error)
                          .WriteTo.File(Path.Combine("logs", "logfile.log"),
                                       outputTemplate: LOG_TEMPLATE,
                                       fileSizeLimitBytes: 3145728L,
                                       rollingInterval: RollingInterval.Day,
                                       restrictedToMinimumLevel: LogEventLevel.Verbose,
                                       rollOnFileSizeLimit: true,
                                       levelSwitch: infoFileLevelSwitch))
                    .WriteTo.Logger(l => l
                              .MinimumLevel.Error()
                              .Filter.ByIncludingOnly(p => p.Level >= LogEventLevel.Error)
                              .WriteTo.File(Path.Combine("logs", "error.log"),
                                       outputTemplate: LOG_TEMPLATE,
                                       fileSizeLimitBytes: 3145728L,
                                       rollingInterval: RollingInterval.Day,
                                       restrictedToMinimumLevel: LogEventLevel.Verbose,
                                       rollOnFileSizeLimit: true,
                                       levelSwitch: errorFileLevelSwitch));
            // Receives the configuration with the three sinks already added; whatever it returns
            // is what gets built.
            if (serilogWrapperConfiger != null)
            {
                loggerConfiguration = serilogWrapperConfiger.Config(loggerConfiguration);
            }
            logger = loggerConfiguration.CreateLogger();
            // Code logging through Serilog's static Log writes to the same files; each new
            // instance replaces the global logger.
            Log.Logger = logger;
        }

        /// <summary>
        /// Accepts only absolute URIs: one that fails to parse returns early and adds nothing, not
        /// even the raw string; null throws an exception the catch does not handle.
        /// </summary>
        public void AddSensitive(string constent)
        {
            try
            {
                Uri uri = new Uri(constent);
                if (IPAddress.TryParse(uri.Host, out IPAddress address))
                {
                    var ports = defaultPorts.AsEnumerable();
                    // Uri reports the scheme's default port when none is written, so an http URI
                    // without a port yields 80 alone; -1, and with it both default ports, comes
                    // only from schemes lacking a default.
                    if (uri.Port != -1)
                    {
                        ports = new int[1] { uri.Port };
                    }
                    foreach (var port in ports)
                    {
                        // Both the IPv4 and the IPv6 form of the address are added for each port.
                        sensitive.Add((new IPEndPoint(address.MapToIPv4(), port)).ToString());
                        sensitive.Add((new IPEndPoint(address.MapToIPv6(), port)).ToString());
                    }

                }
                else
                {
                    // A host name is stored bare and as host:port for each chosen port.
                    sensitive.Add(uri.Host);
                    var ports = defaultPorts.AsEnumerable();
                    if (uri.Port != -1)
                    {
                        ports = new int[1] { uri.Port };
                    }
                    foreach (var port in ports)
                    {
                        sensitive.Add(string.Format("{0}:{1}", uri.Host, port));
                    }
                }
            }
            catch (UriFormatException)
            {
                return;
            }
            sensitive.Add(constent);
        }
        public void Verbose(string message, string group = "DefaultVerbose")
        {
            // group is attached as a scalar property shown in the template's property block; the
            // message text is used as the Serilog message template.
            logger.ForContext("group", group, false).Verbose(ToSensitive(message));
        }

        public void Debug(string message, string group = "DefaultDebug")
        {
            logger.ForContext("group", group, false).Debug(ToSensitive(message));
        }

        public void Information(string message, string group = "DefaultInformation")
        {
            logger.ForContext("group", group, false).Information(ToSensitive(message));
        }

        public void Warning(string message, string group = "DefaultInformation", Exception exception = null)
        {
            // Warning, Error and Fatal fold the exception into the message text, so the template's
            // Exception slot stays empty for them.
            logger.ForContext("group", group, false).Warning(ToSensitive(message, exception));
        }

        public void Error(string message, Exception exception, string group = "DefaultError")
        {
            logger.ForContext("group", group, false).Error(ToSensitive(message, exception));
        }

        public void Fatal(string message, Exception exception, string group = "DefaultFatal")
        {
            logger.ForContext("group", group, false).Fatal(ToSensitive(message, exception));
        }

        private string ToSensitive(string content)
        {
            return content;
        }

        /// <summary>
        /// Appends the message, then for each exception from the outermost inward a "FullName:
        /// Message" line and its stack trace; one exception wrapping one inner exception gives five
        /// lines.
        /// </summary>
        private string ToSensitive(string content, Exception exception)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(ToSensitive(content));
            while (exception != null)
            {
                stringBuilder.AppendLine(exception.GetType().FullName + ": " + ToSensitive(exception.Message));
                stringBuilder.AppendLine(ToSensitive(exception.StackTrace));
                exception = exception.InnerException;
            }
            return stringBuilder.ToString();
        }
    }
}
