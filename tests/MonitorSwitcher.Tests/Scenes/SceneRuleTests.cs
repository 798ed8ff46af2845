/*
 * Checks rules that need no Win32 state: parsing a monitor's MCCS capabilities string, picking the
 * schedule variant active at a given time, and matching stored monitor entries to connected ones.
 * Nothing here touches Win32Host.State, so the class stays outside the Win32 collection.
 */
using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Scenes;

namespace MonitorSwitcher.Tests.Scenes;

public sealed class SceneRuleTests
{
    [Fact]
    public void CapabilitiesListCodesAndTheirValuesIncludingNestedLists()
    {
        // Values in brackets after a code belong to that code, and the nested (01 02) under 60 is
        // flattened into 60's list.
        var caps = MccsCapabilities.Parse("(prot(monitor)cmds(01 02)vcp(02 10 12 14(05 08 0B) 60( 0F 11 (01 02)) DC(00 03) DF)mccs_ver(2.1))");

        Assert.Equal([0x02, 0x10, 0x12, 0x14, 0x60, 0xDC, 0xDF], caps.SupportedVcps);
        Assert.Equal([0x0Fu, 0x11, 0x01, 0x02], caps.AllowedValues(0x60));
        Assert.Equal([0x00u, 0x03], caps.AllowedValues(0xDC));
        // DF is listed with no values, so its list is empty, while an unlisted code such as 01
        // gives null.
        Assert.Empty(caps.AllowedValues(0xDF)!);
        Assert.Null(caps.AllowedValues(0x01));
        // Codes run together without spaces are read two hex digits at a time.
        Assert.Equal([0x10, 0x12, 0x14], MccsCapabilities.Parse("(vcp(101214(0508)))").SupportedVcps);
    }

    [Theory]
    [InlineData("(prot(monitor)type(lcd)model(X)cmds(01 02))")]
    [InlineData("")]
    [InlineData(null)]
    public void CapabilitiesWithoutAVcpListAreEmpty(string? text)
    {
        var caps = MccsCapabilities.Parse(text);
        Assert.True(caps.IsEmpty);
        Assert.False(caps.Supports(0x10));
    }

    /// <summary>
    /// Windows include their start and exclude their end, and 20:00–07:00 wraps past midnight. At
    /// 22:30 the 20:00 and 22:00 windows are both open and the later start wins; at 07:00 the first
    /// window has begun and the second has ended; 10:00–10:00 does not cover 12:00.
    /// </summary>
    [Theory]
    [InlineData("08:00", 0)]
    [InlineData("12:00", -1)]
    [InlineData("09:00", -1)]
    [InlineData("21:00", 1)]
    [InlineData("02:00", 1)]
    [InlineData("07:00", 0)]
    [InlineData("22:30", 2)]
    [InlineData("23:00", 1)]
    public void TheVariantWhoseWindowBeganLastIsActive(string now, int expected)
    {
        var scene = new Scene
        {
            variants =
            [
                new SceneVariant { from = "07:00", until = "09:00" },
                new SceneVariant { from = "20:00", until = "07:00" },
                new SceneVariant { from = "22:00", until = "23:00" },
                new SceneVariant { from = "10:00", until = "10:00" },
            ],
        };
        Assert.Equal(expected, SceneSchedule.ActiveVariantIndex(scene, TimeOnly.Parse(now)));
    }

    [Fact]
    public void StoredMonitorsMatchByDevicePathBeforeFriendlyName()
    {
        DdcMonitor[] monitors = [new(0, 1, @"\\?\DISPLAY#A", "Same model", null), new(1, 2, @"\\?\DISPLAY#B", "Same model", null)];

        // Path B picks the monitor with HandleIndex 1; path C matches none, so the friendly name
        // picks the first "Same model", HandleIndex 0; an unknown name with no path gives null.
        var byPath = SceneApplier.FindMonitor(monitors, new() { monitorDevicePath = @"\\?\DISPLAY#B", monitorFriendlyDevice = "Same model" });
        var byName = SceneApplier.FindMonitor(monitors, new() { monitorDevicePath = @"\\?\DISPLAY#C", monitorFriendlyDevice = "Same model" });
        var none = SceneApplier.FindMonitor(monitors, new() { monitorFriendlyDevice = "Other" });

        Assert.Equal((1, 0), (byPath!.HandleIndex, byName!.HandleIndex));
        Assert.Null(none);
    }
}
