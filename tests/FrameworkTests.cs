/*
 * Checks the paired-appliance companion and the list interlock without a cloud. The constructor
 * builds a Platform whose onChanged callback records each enabled flag, then creates the companion
 * for a fridge from the shared test data. Both tests then read that one changes list. xUnit builds
 * a fresh instance per test, so the list starts empty in each.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SubZero.Platform;
using Xunit;

public class FrameworkTests
{
    readonly List<bool> changes = new List<bool>();
    readonly CPLLCSDKPairedAppliance paired;

    public FrameworkTests()
    {
        // Only the enabled flag is kept, so the tests can check how many changes were raised and
        // in what order.
        var platform = new Platform(new DriverControllerCreationArgs { onChanged = (id, enabled, shown) => changes.Add(enabled) }, new DriverImplementationResources());
        var fridge = new SubZeroAppliance("127.0.0.1:1", Help.State("fridge"));
        paired = (CPLLCSDKPairedAppliance)PlatformPair.CreatePairedObject("CPLLCSDKPairedAppliance", platform, fridge);
        // An unknown type name gives null rather than throwing.
        Assert.Null(PlatformPair.CreatePairedObject("CPLLCSDKNothing", platform, fridge));
    }

    [Fact]
    public void CompanionFollowsLicenceDebuggingAndItsAppliedPage()
    {
        Assert.Equal(DeviceUxCategory.Refrigerator, paired.UxCategory);
        paired.onLicenseStateChanged(false);
        Assert.False(paired.isEnabled);
        paired.onLicenseStateChanged(true);
        Assert.True(paired.isEnabled);
        // Construction adds nothing, and each licence change raises exactly one change.
        Assert.Equal(new[] { false, true }, changes);

        paired.onDebuggingStateChange(true);
        Assert.True(paired.isTesting && paired.Settings.isTesting);

        string applied = null;
        // The value must exist before the apply. The callback reads it back as "{}", so the
        // applied value is stored before onApplied runs.
        paired.EISC.addString("tgsetup", "Select Values", "Select Values", string.Empty, false, false);
        paired.onApplied = p => applied = p.EISC.getString("tgsetup");
        paired.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Edit, "",
            new Dictionary<string, DriverEntityValue?> { ["tgsetup"] = "{}" });
        Assert.True(paired.hasApplied);
        Assert.Equal("{}", applied);
    }

    [Fact]
    public void InterlockKeepsOneButtonSelected()
    {
        var device = new SOLNOTECListButtonsDevice { Name = "modes", buttons = { "Eco", "Normal", "Boost" } };
        var list = new CPLLCSDKDeviceListInterlock(paired, device, "mode");
        Assert.Equal("", list.Current);
        list.setMode("Normal");
        // A name not in the device's buttons is ignored and the selection stays at "Normal".
        list.setMode("Unknown");
        Assert.Equal("Normal", list.Current);
        list.setMode("Boost");
        Assert.Equal("Boost", list.Current);
        // Only "Normal" and "Boost" raised changes, so an ignored name raises none.
        Assert.Equal(2, changes.Count);
    }
}
