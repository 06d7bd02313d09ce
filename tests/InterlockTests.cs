/*
 * Checks that the interlock keeps one current mode: Current starts empty and each setMode replaces
 * it. Each setMode also sends one trace line to onConsole, prefixed with the device name in
 * brackets. The test class serves as its own owner.
 */
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

public class InterlockTests : ICPLLCOwner
{
    [Fact]
    public void OneCurrentModeAtATime()
    {
        List<string> traced = new List<string>();
        CPLLCSDKDeviceListInterlock inputs = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice("Inputs"), "Input");
        inputs.onConsole = traced.Add;
        Assert.Equal(string.Empty, inputs.Current);
        inputs.setMode("HDMI 2");
        Assert.Equal("HDMI 2", inputs.Current);
        inputs.setMode("Cable");
        Assert.Equal("Cable", inputs.Current);
        Assert.Equal(new[] { "[Inputs] CPLLCSDKDeviceListInterlock setMode: HDMI 2", "[Inputs] CPLLCSDKDeviceListInterlock setMode: Cable" }, traced);
    }
}
