/*
 * Stand-in for the maker's Mirinex.Log library, which no registry serves. It holds only the
 * members that src/ calls and hands each message template and its values on to a Serilog logger
 * that writes every level from Verbose up to the console.
 */
using Serilog;

namespace Mirinex.Log
{
    /// <summary>
    /// Named logger over one shared Serilog console logger.
    /// </summary>
    public class Logger
    {
        private static readonly ILogger Root = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Console()
            .CreateLogger();

        private readonly ILogger _log;

        private Logger(ILogger log) => _log = log;

        /// <summary>
        /// Creates a logger whose events carry <paramref name="name"/> as their source context.
        /// </summary>
        public static Logger CreateLogger(string name) => new(Root.ForContext(Serilog.Core.Constants.SourceContextPropertyName, name));

        public void Verbose(string template, params object?[] values) => _log.Verbose(template, values);
        public void Debug(string template, params object?[] values) => _log.Debug(template, values);
        public void Info(string template, params object?[] values) => _log.Information(template, values);
        public void Warning(string template, params object?[] values) => _log.Warning(template, values);
        public void Error(string template, params object?[] values) => _log.Error(template, values);
    }
}
