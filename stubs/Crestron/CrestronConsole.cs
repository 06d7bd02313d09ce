// Stand-in for the processor's SIMPL# SDK (Crestron.SimplSharp), which only a control processor has.
// Only the members the library calls.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        // Plays the processor: its answer to a console command. Unset, or answering null, nothing answers.
        public static Func<string, string> onCommand;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string answer = onCommand?.Invoke(command);
            reply = answer ?? string.Empty;
            return answer != null;
        }
    }
}
