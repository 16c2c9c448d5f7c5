using System.Text.Json;
using MacropadHud.Core;

namespace MacropadHud.Tests;

public class BackupTests
{
    [Fact]
    public void A_backup_restores_keys_encoders_and_tap_dances_into_a_fresh_model()
    {
        var dev = TestEnvironment.Pad("CCCC:0001", layers: 2, rows: 2, cols: 2, encoders: 1, tapDances: 2);
        dev.Keymap[0] = [[0x0004, 0x0313], [0x5601, 0x00A8]];
        dev.Keymap[1] = [[0x0001, 0x0000], [0x5222, 0x0059]];
        dev.EncoderMap[1][0] = [0x00AA, 0x00A9];
        dev.TapDances[1] = new TapDanceData { OnTap = 0x0029, OnHold = 0x0104, OnDoubleTap = 0x0005, OnTapHold = 0x0006, TappingTerm = 175 };

        // Spot checks that codes are written as expression strings and the term as a number.
        var json = BackupCodec.SerializeBackup(dev);
        using (var doc = JsonDocument.Parse(json))
        {
            Assert.Equal("C_S(KC_P)", doc.RootElement.GetProperty("layout")[0][0][1].GetString());
            Assert.Equal("KC_VOLU", doc.RootElement.GetProperty("encoder_layout")[1][0][1].GetString());
            Assert.Equal(175, doc.RootElement.GetProperty("tap_dance")[1][4].GetInt32());
        }

        var restored = TestEnvironment.Pad("CCCC:0001", layers: 2, rows: 2, cols: 2, encoders: 1, tapDances: 2);
        var (ok, message) = BackupCodec.RestoreIntoDevice(json, restored);

        Assert.True(ok);
        // 8 keys = 2 layers × 2 × 2; 4 encoder slots = 2 layers × 1 encoder × 2 directions. Both
        // tap dances are counted even though only one was set.
        Assert.Equal("Restored 8 keys, 4 encoder slots and 2 tap dances into Test Pad — click Apply to flash.", message);
        Assert.Equal(dev.Keymap, restored.Keymap);
        Assert.Equal(dev.EncoderMap, restored.EncoderMap);
        var td = restored.TapDances[1];
        Assert.Equal((0x0029, 0x0104, 0x0005, 0x0006, 175), (td.OnTap, td.OnHold, td.OnDoubleTap, td.OnTapHold, (int)td.TappingTerm));
        Assert.True(restored.Dirty);
    }

    [Fact]
    public void A_vial_file_restores_numbers_and_names_and_skips_missing_protected_and_outside_cells()
    {
        // Layer 0 restores 4 and "LCTL(KC_Z)". "bogus" keeps 0x0030, column 2 and row 2 are
        // outside, and the 5 at (1,1) is protected. Layer 1 is all -1, and layer 2 is outside.
        var vil = """
            {
              "version": 1, "uid": 123, "vial_protocol": 6,
              "layout": [
                [[4, "bogus", "KC_MUTE"], ["LCTL(KC_Z)", 5, 5], [6, 7, 8]],
                [[-1, -1, -1]],
                [[9]]
              ],
              "encoder_layout": [[["KC_VOLD", 169], [1, 1]]],
              "tap_dance": [["KC_A", -1, "KC_B", 0, 250], ["KC_C", "KC_D", "KC_E", "KC_F", 200]],
              "macro": [], "combo": []
            }
            """;
        var dev = TestEnvironment.Pad("CCCC:0002", layers: 2, rows: 2, cols: 2, encoders: 1, tapDances: 1);
        dev.Keymap[0][0][1] = 0x0030;
        dev.Keymap[0][1][1] = 0x0031;
        dev.TapDances[0].OnHold = 0x0010;
        // A "row,col" entry protects that cell on every layer.
        dev.ProtectedCells.Add("1,1");

        var (ok, message) = BackupCodec.RestoreIntoDevice(vil, dev);

        Assert.True(ok);
        Assert.Equal("Restored 2 keys, 2 encoder slots and 1 tap dances into Test Pad — click Apply to flash.", message);
        Assert.Equal([0x0004, 0x0030], dev.Keymap[0][0]);
        Assert.Equal([0x011D, 0x0031], dev.Keymap[0][1]);
        Assert.Equal([0x00AA, 0x00A9], dev.EncoderMap[0][0]);
        var td = dev.TapDances[0];
        // The -1 skips OnHold, so it keeps 0x0010. A literal 0 is a valid code, so OnTapHold
        // becomes 0.
        Assert.Equal((0x0004, 0x0010, 0x0005, 0, 250), (td.OnTap, td.OnHold, td.OnDoubleTap, td.OnTapHold, (int)td.TappingTerm));
    }

    [Fact]
    public void Unreadable_json_and_a_file_without_a_layout_are_refused_and_leave_the_model_alone()
    {
        var dev = TestEnvironment.Pad("CCCC:0003", layers: 1, rows: 1, cols: 1);
        var (ok, message) = BackupCodec.RestoreIntoDevice("{ nope", dev);
        Assert.False(ok);
        Assert.StartsWith("Could not read the backup:", message);

        (ok, message) = BackupCodec.RestoreIntoDevice("""{"version": 1, "keymap": []}""", dev);
        Assert.False(ok);
        Assert.Contains("no \"layout\"", message);
        // Both refusals return before the model is touched.
        Assert.False(dev.Dirty);
    }

    [Fact]
    public void The_latest_auto_backup_is_the_newest_one_of_that_device()
    {
        var dev = TestEnvironment.Pad("CCCC:0004", layers: 1, rows: 1, cols: 1);
        Assert.Null(BackupCodec.FindLatestAutoBackup(dev));

        BackupCodec.CreateAutoBackup(dev, "First Preset");
        // The pause gives the two backups different millisecond stamps, so the order by name is
        // certain.
        Thread.Sleep(5);
        dev.Keymap[0][0][0] = 0x0004;
        BackupCodec.CreateAutoBackup(dev, "second");
        // Another device gets its own folder, which is why the count below stays at 2.
        BackupCodec.CreateAutoBackup(TestEnvironment.Pad("CCCC:0005", 1, 1, 1), "other-device");

        var latest = BackupCodec.FindLatestAutoBackup(dev);
        Assert.EndsWith("-second.json", latest);
        // These tests write into the real backup folder under the user's application data.
        Assert.StartsWith(BackupCodec.AutoBackupsRoot, latest);
        // KC_A appears only in the newer file, after the cell was changed.
        Assert.Contains("KC_A", File.ReadAllText(latest!));
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(latest)!).Length);
    }
}
