// A driver's part of the library, and no more.
// Run: dotnet run --project example -- [text] [host] [port] [key or token]
using System;

using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

class Driver : ICPLLCOwner
{
    static void Main(string[] args)
    {
        string text = args.Length > 0 ? args[0] : "Hello world";
        string host = args.Length > 1 ? args[1] : "127.0.0.1";
        // With no third argument the port is SOLNOTECVestaboard.defPort; int.Parse throws on a
        // port that is not a number.
        int port = args.Length > 2 ? int.Parse(args[2]) : SOLNOTECVestaboard.defPort;
        using (SOLNOTECVestaboard board = new SOLNOTECVestaboard())
        {
            // The handlers are set before Link so that failures while linking are already printed.
            board.onError = message => Console.WriteLine("onError: " + message);
            board.onApiKey = key => Console.WriteLine("onApiKey: " + key);
            board.onInvalidKey = () => Console.WriteLine("onInvalidKey");
            // Because of &&, Show runs only after Link succeeds, and the board is read back only
            // when both succeed.
            if (board.Link(host, port, args.Length > 3 ? args[3] : "local-api-key") && board.Show(text))
                Console.WriteLine("board reads: " + SOLNOTECVestaboard.Text(board.Read(), board.isNote).Replace("\n", " / "));
        }

        // Plays the processor's part: its answer to `version -s`
        CrestronConsole.onCommand = command => "Current version: 2.8001.00033.01";
        Console.WriteLine("firmware: " + SOLNOTECHomeVersion.version());

        // Passing true makes the switch on from the start, so the Log line below is printed and
        // not dropped.
        using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(Driver).Assembly, "Example", true))
        {
            debug.Start();
            debug.Log("a line logged behind the debug switch");
        }

        // Current stays empty until setMode is called, and then holds the latest mode.
        CPLLCSDKDeviceListInterlock inputs = new CPLLCSDKDeviceListInterlock(new Driver(), new SOLNOTECListButtonsDevice("Inputs"), "Input");
        inputs.setMode("HDMI 2");
        Console.WriteLine("current input: " + inputs.Current);
    }
}
