namespace SOLNOTEC.BaseClass
{
    // A device whose buttons form a list
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; private set; }
        public SOLNOTECDeviceSettings Settings { get; private set; } = new SOLNOTECDeviceSettings();

        public SOLNOTECListButtonsDevice(string name)
        {
            Name = name;
        }
    }

    public class SOLNOTECDeviceSettings
    {
        public string coverType = string.Empty;         // how the device's lists are shown
    }
}
