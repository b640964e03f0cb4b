namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>Writes a plug-in's log lines, tagged with its log id and the level, to standard error.</summary>
    public class Logger(string logId)
    {
        public Logger Verbose(string message) => Write("VERBOSE", message);
        public Logger Debug(string message) => Write("DEBUG", message);
        public Logger Info(string message) => Write("INFO", message);
        public Logger Error(string message) => Write("ERROR", message);

        /// <summary>
        /// Every level is written, with no filtering. Returning this lets calls chain, as in an
        /// error followed by its detail.
        /// </summary>
        private Logger Write(string level, string message)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {message}");
            return this;
        }
    }
}
