/*
 * Tests the debug switch: made on at start, turned on and off by flag files, turned on by an
 * alsoOn check read at Start, silenced by Dispose, and kept polling when a callback throws. xUnit
 * makes a new instance for each test. The constructor redirects standard output into a buffer and
 * points SOLNOTECFileFlag.folder at a fresh temporary folder, and Dispose undoes both. started
 * builds a switch named Driver that records every onChanged value. The switch polls its flag
 * files, so tests wait by polling or sleeping rather than by events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

// The switches print to standard output, which these tests read: no test runs beside another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DebugSwitchTests : IDisposable
{
    /// <summary>
    /// Saved before the redirect so that Dispose can restore the real output.
    /// </summary>
    TextWriter myOut = Console.Out;
    StringWriter myPrinted = new StringWriter();
    string myFolder = Directory.CreateTempSubdirectory().FullName;
    List<bool> myChanges = new List<bool>();
    string myVersion = typeof(DebugSwitchTests).Assembly.GetName().Version.ToString();

    public DebugSwitchTests()
    {
        // Synchronized because the switch may print from its polling thread while the test thread
        // logs.
        Console.SetOut(TextWriter.Synchronized(myPrinted));
        // The folder is set before any switch is made in a test, so every switch looks for its
        // flags in this test's folder.
        SOLNOTECFileFlag.folder = myFolder;
    }

    public void Dispose()
    {
        Console.SetOut(myOut);
        Directory.Delete(myFolder, true);
    }

    SOLNOTECDebugSwitch started(bool atStart, Func<bool> alsoOn = null)
    {
        SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Driver", atStart);
        // Locked because onChanged runs on the polling side while the test reads the list.
        debug.onChanged = on => { lock (myChanges) myChanges.Add(on); };
        debug.alsoOn = alsoOn;
        debug.Start();
        return debug;
    }

    static void waitFor(Func<bool> done)
    {
        // Tries up to 50 times, 100 ms apart, for about 5 seconds, then asserts once more so that
        // a timeout fails the test.
        for (int i = 0; i < 50 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void MadeOnPrintsAndLogs()
    {
        using (SOLNOTECDebugSwitch debug = started(true))
        {
            Assert.True(debug.isOn);
            debug.Log("x");
        }
        // A switch made on prints "is ON" rather than "turned ON", and the empty myChanges shows
        // it never calls onChanged.
        Assert.Contains($"Driver - {myVersion} CONSOLE (debug switch is ON)", myPrinted.ToString());
        Assert.Contains("Driver - x" + Environment.NewLine, myPrinted.ToString());
        Assert.Empty(myChanges);
    }

    [Fact]
    public void EitherFlagFileTurnsItOn()
    {
        // Made on and given onChanged before Start; the last asserts show that flag files coming
        // and going neither turn it off nor fire its callback.
        SOLNOTECDebugSwitch madeOn = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "On", true);
        bool madeOnChanged = false;
        madeOn.onChanged = on => madeOnChanged = true;
        madeOn.Start();
        using (madeOn)
        using (SOLNOTECDebugSwitch debug = started(false))
        {
            // Logged while the switch is off, so the line is dropped; this is checked at the end.
            debug.Log("unseen");
            File.WriteAllText(Path.Combine(myFolder, "debug.Tests"), string.Empty);     // the program's own flag
            waitFor(() => debug.isOn);
            debug.Log("y");
            File.WriteAllText(Path.Combine(myFolder, "debug.all"), string.Empty);       // the shared flag
            // Both flags exist for a while. After debug.Tests is deleted, debug.all alone keeps
            // the switch on. It turns off only when no flag is left, and the wait after that shows
            // exactly one change each way.
            Thread.Sleep(1500);                                                         // each flag polls on its own
            File.Delete(Path.Combine(myFolder, "debug.Tests"));
            Thread.Sleep(1500);
            Assert.True(debug.isOn);
            File.Delete(Path.Combine(myFolder, "debug.all"));
            waitFor(() => !debug.isOn);
            Thread.Sleep(1500);
            Assert.Equal(new[] { true, false }, myChanges);
            Assert.True(madeOn.isOn);
            Assert.False(madeOnChanged);
        }
        string printed = myPrinted.ToString();
        Assert.Contains($"Driver - {myVersion} CONSOLE (debug switch turned ON)", printed);
        Assert.Contains($"Driver - {myVersion} CONSOLE (debug switch turned OFF)", printed);
        Assert.Contains("Driver - y", printed);
        Assert.DoesNotContain("unseen", printed);
    }

    [Fact]
    public void AlsoOnIsReadAtStart()
    {
        // alsoOn returning true at Start turns the switch on and fires onChanged once, unlike a
        // switch made on, which fires nothing.
        using (SOLNOTECDebugSwitch debug = started(false, () => true)) Assert.True(debug.isOn);
        Assert.Equal(new[] { true }, myChanges);
    }

    [Fact]
    public void NothingFiresAfterDispose()
    {
        // Disposed at once, so the flag written next and the two seconds of waiting produce no
        // onChanged call.
        started(false, () => false).Dispose();
        File.WriteAllText(Path.Combine(myFolder, "debug.all"), string.Empty);
        Thread.Sleep(2000);
        Assert.Empty(myChanges);
    }

    [Fact]
    public void ThrowInPolledCallbackIsReportedAndPollingGoesOn()
    {
        List<Exception> reported = new List<Exception>();
        Exception thrown = new InvalidOperationException("caller's fault");
        using (SOLNOTECDebugSwitch debug = started(false))
        {
            debug.onException = (message, e) => { lock (reported) reported.Add(e); };
            // Replaces the callback set by started. It throws only on the change to on, so the
            // exception reaches onException, and the later change to off still arrives, which
            // shows that polling went on.
            debug.onChanged = on => { lock (myChanges) myChanges.Add(on); if (on) throw thrown; };
            File.WriteAllText(Path.Combine(myFolder, "debug.all"), string.Empty);
            waitFor(() => reported.Count == 1);
            File.Delete(Path.Combine(myFolder, "debug.all"));
            waitFor(() => myChanges.Count == 2);
        }
        // The very instance thrown is reported, not a wrapper.
        Assert.Same(thrown, reported[0]);
        Assert.Equal(new[] { true, false }, myChanges);
    }
}
