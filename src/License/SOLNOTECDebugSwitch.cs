using System;
using System.Reflection;

using SOLNOTEC.Support;

using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    // A module's debug switch: on when the module starts on, when alsoOn asks for it,
    // or when the module's own flag file or the shared flag file is set.
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;                  // fires when the switch turns
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public Func<bool> alsoOn;                       // anything beyond the file flags wanting the switch on - polled, there is nothing to hook
        public bool isOn { get; private set; }
        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();
        public string driverVersion { get; private set; } = "no version info!";

        Assembly myAssembly;
        string myModule;
        bool myDefault;
        SOLNOTECFileFlag myFlag;
        SOLNOTECFileFlag myHost;
        SOLNOTECPolling myPolling;
        bool myAlso;
        bool myDead;
        object myLock = new object();

        // CTOR - module names the console output, assembly gives the version and the flag file's name
        // atStart is the per-driver default - a driver can come up already on
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            myAssembly = assembly; myModule = module; myDefault = atStart;
            isOn = atStart;
            // Starts the Logger at once, so a driver that comes up on can log before Start.
            if (isOn) protectedArm();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
            // Set first, so poll or flag callbacks arriving during teardown return without acting.
            myDead = true;
            myPolling?.Dispose();
            myFlag?.Dispose();
            myHost?.Dispose();
            Logger?.Stop();
        }

        // Starts the asking
        public void Start()
        {
            string programName = myAssembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(myAssembly);
            if (driverVersion == string.Empty) driverVersion = "no version info!";
            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start - {programName}");
            if (myDefault) CrestronConsole.PrintLine($"{myModule} - {driverVersion} CONSOLE (debug switch is ON)");
            // One flag for this program and one shared "all" flag. Either being set turns the
            // switch on.
            myFlag = new SOLNOTECFileFlag("debug", programName);                       // the driver we are in right now
            myHost = new SOLNOTECFileFlag("debug", "all");
            foreach (SOLNOTECFileFlag flag in new[] { myFlag, myHost })
            {
                flag.onException = notice;
                flag.onChanged = protectedChanged;
                flag.Start();
            }
            // Without alsoOn nothing is polled.
            if (alsoOn == null) return;                                      // the file flags are all there is
            myPolling = new SOLNOTECPolling();
            myPolling.lowPriority = false;
            myPolling.onException = protectedNotice;
            myPolling.onTimedout = protectedPollAlsoOn;
            myPolling.Start(30);
            // Takes a first reading now rather than waiting for the first poll.
            protectedPollAlsoOn();
        }

        void protectedPollAlsoOn()
        {
            if (myDead) return;
            bool wants = false;
            try { wants = alsoOn?.Invoke() ?? false; } catch (Exception e) { onException?.Invoke("previewing alsoOn", e); }
            // Only a change in what alsoOn returns triggers a re-evaluation.
            if (wants == myAlso) return;
            myAlso = wants;
            protectedChanged();
        }

        // Logs a message through to the SOLNOTECLogger
        public void Log(string message)
        {
            Logger.Log(message);
        }

        // Evaluates what should be on and if that differs from isOn, reports it
        void protectedChanged()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.protectedChanged");
            if (myDead) return;                                     // torn down - nothing to do
            bool ought;
            lock (myLock)
            {
                // myDefault keeps a switch that started on from ever turning off.
                ought = myDefault || myAlso || (myFlag?.isSet ?? false) || (myHost?.isSet ?? false);
                if (ought == isOn) return;
                CrestronConsole.PrintLine($"{myModule} - {driverVersion} CONSOLE (debug switch turned {(ought ? "ON)" : "OFF)")}");
                isOn = ought;
                // protectedArm runs only on turning on. Turning off just clears isOn and prints.
                if (ought) protectedArm();
            }
            onChanged?.Invoke(ought);                               // outside the lock, user code may log in reply
        }

        void protectedArm()         // starts the Logger behind debug and routes its output to the console
        {
            Logger.Start();
            // A display the caller has already set is kept.
            if (Logger.displayMessage == null) Logger.displayMessage = protectedPrint;
        }

        void notice(string message, Exception e)
        {
            onException?.Invoke(message, e);
        }

        void protectedNotice(string message, Exception e) { onException?.Invoke(message, e); }

        /// <summary>
        /// Adapter for the file flags' onChanged. The passed value is ignored and both flags are
        /// reread.
        /// </summary>
        void protectedChanged(bool ignored) { protectedChanged(); }

        void protectedPrint(string message)                    // the Logger's strings, with the module in the lead
        {
            CrestronConsole.PrintLine($"{myModule} - {message}");
        }
    }
}
