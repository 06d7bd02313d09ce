using System;
using System.Reflection;

using Crestron.SimplSharp;
using SOLNOTEC.License;
using Xunit;

public class HomeVersionTests
{
    // One test: the class keeps a read version for good, so the unreadable path must come first
    [Fact]
    public void UnreadableThenRead()
    {
        int asked = 0;
        string answer = "Bad or Incomplete Command";
        CrestronConsole.onCommand = command => { asked++; Assert.Equal("version -s", command); return answer; };
        for (int i = 0; i < 5; i++)
        {
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 7, true));
        }
        Assert.Equal(3, asked);                         // no fourth attempt within the minute

        // A minute on, the next call asks again
        typeof(SOLNOTECHomeVersion).GetField("myLastAttempt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Environment.TickCount - 60001);
        answer = "Installed version 1.7.3.12\r\nCurrent version: 2.8001.00033.01";
        Assert.Equal("2.8001.00033.01", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8000));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
        Assert.Equal(4, asked);                         // the value read is kept
    }
}
