using System;

namespace SOLNOTEC.Support
{
    // Hands logged messages to displayMessage while started; stopped, it drops them
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        volatile bool myStarted;

        public void Start() { myStarted = true; }

        public void Stop() { myStarted = false; }

        public void Log(string message)
        {
            if (myStarted) displayMessage?.Invoke(message);
        }
    }
}
