using System;
using System.IO;

namespace SOLNOTEC.Support
{
    // A flag that is set while its file "<kind>.<name>" exists in folder, checked about once a second
    public class SOLNOTECFileFlag : IDisposable
    {
        public static string folder = "/user";          // the processor's user folder

        public Action<bool> onChanged;                  // fires when isSet changes
        public Action<string, Exception> onException;
        public bool isSet { get; private set; }

        string myFile;
        SOLNOTECPolling myPolling;

        public SOLNOTECFileFlag(string kind, string name)
        {
            myFile = kind + "." + name;
        }

        // Takes a first reading now, then polls
        public void Start()
        {
            myPolling = new SOLNOTECPolling();
            myPolling.onException = (message, e) => onException?.Invoke(message, e);
            myPolling.onTimedout = check;
            check();
            myPolling.Start(1);
        }

        void check()
        {
            bool now = File.Exists(Path.Combine(folder, myFile));
            if (now == isSet) return;
            isSet = now;
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            myPolling?.Dispose();
        }
    }
}
