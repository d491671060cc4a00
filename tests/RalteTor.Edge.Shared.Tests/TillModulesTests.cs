/*
 * Tests how till modules map to the cloud's keys: reading a module-disabled refusal, reading the
 * stored on/off switches, and detecting when the switch set really changes.
 */
namespace RalteTor.Edge.Shared.Tests;

public class TillModulesTests
{
    /// <summary>
    /// Only status 403 with the string code MODULE_DISABLED and a known module succeeds; on any
    /// failure the out value is Reservations.
    /// </summary>
    [Theory]
    [InlineData(403, "{\"code\":\"MODULE_DISABLED\",\"module\":\"device_rental\"}", true, TillModule.DeviceRental)]
    [InlineData(403, "{\"code\":\"MODULE_DISABLED\",\"module\":\"unknown\"}", false, TillModule.Reservations)]
    [InlineData(403, "{\"code\":\"FORBIDDEN\",\"module\":\"shifts\"}", false, TillModule.Reservations)]
    [InlineData(409, "{\"code\":\"MODULE_DISABLED\",\"module\":\"shifts\"}", false, TillModule.Reservations)]
    [InlineData(403, "not json", false, TillModule.Reservations)]
    [InlineData(403, "{\"code\":403,\"module\":\"shifts\"}", false, TillModule.Reservations)]
    public void TryReadDisabled(int status, string body, bool expected, TillModule module)
    {
        Assert.Equal(expected, TillModules.TryReadDisabled(status, body, out var read));
        Assert.Equal(module, read);
    }

    [Fact]
    public void Every_module_round_trips_through_its_cloud_key_once()
    {
        // CloudKey and FromCloudKey invert each other for every one of the 8 modules, and
        // RentalStock's key is the same device_rental that TryReadDisabled reads as DeviceRental.
        Assert.Equal(8, TillModules.All.Count);
        Assert.All(TillModules.All, m => Assert.Equal(m, TillModules.FromCloudKey(TillModules.CloudKey(m))));
        Assert.Equal("device_rental", TillModules.CloudKey(TillModule.RentalStock)); // Core's name for the same module
    }

    [Fact]
    public void Switches_are_on_unless_explicitly_false_and_the_watch_sees_only_real_changes()
    {
        // Only a JSON false turns a module off; the string "no" and absent keys leave it on.
        var switches = ModuleSwitches.FromStored("{\"shifts\":false,\"promotions\":\"no\"}");
        Assert.False(switches.IsOn(TillModule.Shifts));
        Assert.True(switches.IsOn(TillModule.Promotions));
        Assert.True(switches.IsOn(TillModule.Customers));

        var watch = new ModuleSignatureWatch();
        // Keys outside the adopted set are ignored, so an extra flag with an unchanged shifts
        // value is no change, while flipping shifts is.
        watch.Adopt(new Dictionary<string, bool> { ["shifts"] = false });
        Assert.False(watch.Changed("{\"extra\":true,\"shifts\":false}"));
        Assert.True(watch.Changed("{\"shifts\":true}"));
    }
}
