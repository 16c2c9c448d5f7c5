using MacropadHud.Core;

namespace MacropadHud.Tests;

public class DeviceModelTests
{
    [Fact]
    public void Cells_are_protected_from_either_set_until_unlocked_and_out_of_range_slots_read_zero()
    {
        var dev = TestEnvironment.Pad("EEEE:0001", layers: 2, rows: 2, cols: 2, encoders: 1);
        // "0,1" (row,col) protects every layer; "1,1,0" (layer,row,col) protects one cell of one
        // layer, and only that kind is unlocked below.
        dev.ProtectedCells.Add("0,1");
        dev.ProtectedLayerCells.Add("1,1,0");

        Assert.True(dev.IsCellProtected(0, 0, 1) && dev.IsCellProtected(1, 0, 1));
        Assert.True(dev.IsCellProtected(1, 1, 0));
        Assert.False(dev.IsCellProtected(0, 1, 0));
        dev.UnlockLayerCell(1, 1, 0);
        Assert.False(dev.IsCellProtected(1, 1, 0));

        // Writes outside layer 2 of 2, column 5 of 2, encoder 1 of 1 and row -1 are ignored, and
        // reads there give 0.
        dev.SetKeycode(2, 0, 0, 0x0004);
        dev.SetKeycode(0, 0, 5, 0x0004);
        dev.SetEncoderKeycode(0, 1, true, 0x0004);
        Assert.Equal(0, dev.GetKeycode(2, 0, 0) + dev.GetKeycode(0, -1, 0) + dev.GetEncoderKeycode(0, 1, true));
        Assert.All(dev.Keymap.SelectMany(l => l).SelectMany(r => r), code => Assert.Equal(0, code));
    }

    [Fact]
    public void Firmware_custom_codes_depend_on_the_via_version()
    {
        // The custom range moves with the VIA version, so the same code can count at one version
        // and not at another.
        Assert.True(DeviceModel.IsFirmwareCustomKeycode(0x5F80, viaVersion: 9));
        Assert.False(DeviceModel.IsFirmwareCustomKeycode(0x7E00, viaVersion: 9));
        Assert.True(DeviceModel.IsFirmwareCustomKeycode(0x7E1F, viaVersion: 10));
        Assert.True(DeviceModel.IsFirmwareCustomKeycode(0x7F40, viaVersion: 12));
        Assert.False(DeviceModel.IsFirmwareCustomKeycode(0x7E20, viaVersion: 12));
        Assert.False(DeviceModel.IsFirmwareCustomKeycode(0x5FFF, viaVersion: 12));
    }

    [Fact]
    public void The_tray_badge_prefix_comes_from_the_product_then_the_maker_then_the_id()
    {
        // A blank product falls back to the maker. The prefix skips the '#' and is upper-cased,
        // and an id starting with a digit gives that digit.
        var dev = new DeviceModel { Id = "0A12:0001", Product = "  ", Manufacturer = "#keeb lab" };
        Assert.Equal(("#keeb lab", "K"), (dev.DisplayName, dev.ShortBadgePrefix));
        dev.Manufacturer = "";
        Assert.Equal(("0A12:0001", "0"), (dev.DisplayName, dev.ShortBadgePrefix));
    }
}
