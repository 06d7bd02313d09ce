using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    // The control system's firmware version, read with `version -s` at runtime.
    // Best effort: a few attempts, then at most one attempt a minute until it succeeds.
    public static class SOLNOTECHomeVersion
    {
        /// <summary>
        /// The first three attempts run on every call. After that, at most one attempt per pause.
        /// </summary>
        const int retries = 3;                          // success sticks
        /// <summary>
        /// In milliseconds, measured with Environment.TickCount.
        /// </summary>
        const int pause = 60000;                        // ...and then the verdict waits the minute out

        static readonly object myLock = new object();
        static string myValue = string.Empty;
        static int myMajor, myMinor = 0;
        static int myTried = 0;
        /// <summary>
        /// Unchecked int subtraction keeps TickCount - myLastAttempt correct across the counter's wrap.
        /// </summary>
        static int myLastAttempt = 0;                   // when the last attempt was made

        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // The dotted version, or empty when it could not be read.
        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (myLock)
            {
                protectedEnsure();
                return myValue;
            }
        }

        // A runtime capability gate e.g. atLeast(1,7)
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast - {major},{minor}");
            lock (myLock)
            {
                protectedEnsure();
                // unknown is returned while the version could not be read.
                if (myValue == string.Empty) return unknown;
                return myMajor > major || (myMajor == major && myMinor >= minor);
            }
        }

        static void protectedEnsure()
        {
            // Once read, the value is kept and never asked for again.
            if (myValue != string.Empty) return;
            if (myTried >= retries && Environment.TickCount - myLastAttempt < pause) return;   // stop hammering - the verdict waits
            myTried++;
            myLastAttempt = Environment.TickCount;
            onConsole?.Invoke($"SOLNOTECHomeVersion - version -s attempt {myTried}");
            try
            {
                string echo = string.Empty;
                bool ran = CrestronConsole.SendControlSystemCommand("version -s", ref echo);
                Match m = protectedParse(echo);
                onConsole?.Invoke($"SOLNOTECHomeVersion - ran {ran} - match {m.Success}");
                if (!m.Success) return;                 // no match - try again later
                // int.Parse throws on a digit run too long for int. The catch below then leaves
                // myValue empty, so it is retried.
                myMajor = int.Parse(m.Groups[2].Value);
                myMinor = int.Parse(m.Groups[3].Value);
                // Assigned last, so myValue is non-empty only when major and minor both parsed.
                myValue = m.Groups[1].Value;
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECHomeVersion.protectedEnsure", e); }
        }

        static Match protectedParse(string echo)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.protectedParse");
            Match m = Match.Empty;
            foreach (string banner in new[] { "Current version", "Installed version" })
            {
                m = Regex.Match(echo ?? string.Empty, Regex.Escape(banner) + @"[^\d]*((\d+)\.(\d+)\.\d+\.\d+)");
                if (m.Success) break;
            }
            return m;
        }
    }
}
