/*
 * Finds the control system firmware version by running the "version" console command, taking the
 * first dotted three-part number after "Firmware" (or, failing that, "Version"), and caching it.
 * version and atLeast share one lock and both call refresh first. Once a version is cached, the
 * command is never run again. After three failed attempts, further tries are limited to one per
 * minute. An unknown version appears as empty text from version and as the caller's unknown
 * argument from atLeast.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    using SOLNOTEC.Support;

    public static class SOLNOTECHomeVersion
    {
        /// <summary>
        /// Console action (Debug.)
        /// </summary>
        public static Action<string> onConsole;

        /// <summary>
        /// Exception handler.
        /// </summary>
        public static Action<string, Exception> onException;

        /// <summary>
        /// Return Cap/ti version.  Return empty if version cannot be determined (e.g. DM-NVX.)
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke($"{nameof( SOLNOTECHomeVersion )}.{nameof( version )}()");

            lock( sync )
            {
                refresh();
                return versionText;
            }
        }

        /// <summary>
        /// Return true if Cap/ti version is at least major and minor.
        /// </summary>
        public static bool atLeast( int major, int minor, bool unknown = false )
        {
            onConsole?.Invoke($"{nameof( SOLNOTECHomeVersion )}.{nameof( atLeast )}( {major}, {minor} )");

            lock (sync)
            {
                refresh();
                if (versionText == string.Empty)
                {
                    return unknown;
                }
                // With version 2.3.1, atLeast(2, 0) and atLeast(1, 9) are true, while atLeast(2,
                // 4) is false; the patch number is ignored.
                return majorVersion > major || (majorVersion == major && minorVersion >= minor);
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        private readonly static object sync = new object();
        private static int majorVersion;
        private static int minorVersion;
        private static int attempts;
        private static int lastAttempt;
        /// <summary>
        /// Empty means not yet determined; this is the only value refresh retries on.
        /// </summary>
        private static string versionText = string.Empty;

        private static void refresh()
        {
            if (versionText != string.Empty)
            {
                return;
            }
            // The first three attempts run on every call; after that, a new attempt waits until
            // 60000 ms have passed since the last one.
            if (attempts >= 3)
            {
                if (Environment.TickCount - lastAttempt < 60000)
                {
                    return;
                }
            }

            // The attempt is counted before the command runs, so failures and exceptions both
            // count toward the limit.
            ++attempts;
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke($"{nameof( SOLNOTECHomeVersion )}.{nameof( refresh )}(): iteration {attempts}.");

            try
            {
                var response = string.Empty;
                // The success flag is only logged, and the parse result alone decides the outcome.
                var success = CrestronConsole.SendControlSystemCommand("version", ref response);
                var match = parse(response);
                onConsole?.Invoke($"{nameof( SOLNOTECHomeVersion )}.{nameof( refresh )}(): {nameof( success )}: {success}, {nameof( match.Success )}: {match.Success}.");
                if (!match.Success)
                {
                    return;
                }
                // For "Version 1.2.3", group 1 is "1.2.3", group 2 is 1 and group 3 is 2. A number
                // too large for int throws here and is caught below.
                majorVersion = int.Parse(match.Groups[2].Value);
                minorVersion = int.Parse(match.Groups[3].Value);
                // Assigned last, so if a parse throws, the text stays empty and a later call tries
                // again.
                versionText = match.Groups[1].Value;
            }
            catch( Exception ex )
            {
                onException?.Invoke($"{nameof(SOLNOTECHomeVersion)}.{nameof(refresh)}(): exception: {ex}", ex);
            }
        }

        private static Match parse( string text )
        {
            onConsole?.Invoke($"{nameof(SOLNOTECHomeVersion)}.{nameof(parse)}(...)");

            var match = Match.Empty;
            foreach (var keyword in new[] { "Firmware", "Version" })
            {
                // After the keyword, only non-digits may come before the number, and parts with
                // leading zeros are not matched; "Firmware 1.2" matches nothing, so "Version" is
                // tried next.
                match = Regex.Match(text ?? string.Empty, Regex.Escape(keyword) + "[^0-9]*((0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*))");
                if (match.Success)
                {
                    break;
                }
            }
            return match;
        }
    }
}
