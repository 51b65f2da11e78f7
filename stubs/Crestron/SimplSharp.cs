// Stand-in for the Crestron SIMPL# libraries (Crestron.SimplSharp and Crestron.SimplSharp.CrestronIO):
// only the members this driver calls, working on an ordinary machine. Not Crestron's code.
using System;
using System.IO;

namespace Crestron.SimplSharp
{
    /// <summary>
    ///     The control system's console: prints to standard output.
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        ///     Answers "version" with the text of the environment variable CRESTRON_VERSION; any other
        ///     command, or no such variable, gives false and an empty response.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            var version = Environment.GetEnvironmentVariable("CRESTRON_VERSION");

            response = command == "version" && !String.IsNullOrEmpty(version) ? version : String.Empty;

            return response != String.Empty;
        }
    }

    /// <summary>
    ///     The control system's error log: written to standard error.
    /// </summary>
    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>
    ///     Files of the processor; its absolute paths, such as /user/..., lie under the current folder.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(Path.Combine(Directory.GetCurrentDirectory(), path.TrimStart('/')));
        }
    }
}
