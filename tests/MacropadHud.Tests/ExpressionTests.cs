using MacropadHud.Core;

namespace MacropadHud.Tests;

public class ExpressionTests
{
    [Fact]
    public void Formatted_expressions_parse_back_to_the_same_code()
    {
        // Covers plain keys, modifier-wrapped keys, tap dances and codes with no usable name; each
        // must survive format then parse unchanged.
        ushort[] codes =
        [
            0x0000, 0x0001, 0x0004, 0x0028, 0x003A, 0x0068, 0x00A8, 0x00AE, 0x00D9,
            0x0113, 0x0313, 0x0A16, 0x0F2B, 0x5603, 0x5222, 0x5241, 0x5203, 0x0059, 0x7E00,
        ];
        foreach (var code in codes)
        {
            var expr = KeycodeCatalog.FormatExpression(code, isVialLegacyMouse: false);
            // Both sides use the same mouse layout, since the layout changes what the wheel names
            // map to.
            Assert.Equal(code, KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse: false));
        }
        Assert.Equal("C_S(KC_P)", KeycodeCatalog.FormatExpression(0x0313, false));
        Assert.Equal("TD(3)", KeycodeCatalog.FormatExpression(0x5603, false));
        // Keypad labels hold a space, so those codes print as hex.
        Assert.Equal("0x0059", KeycodeCatalog.FormatExpression(0x0059, false));
    }

    [Fact]
    public void Parsing_accepts_nested_wrappers_aliases_and_numbers_and_refuses_the_rest()
    {
        Assert.Equal((ushort)0x0313, KeycodeCatalog.ParseExpression("C(S(KC_P))", false));
        Assert.Equal((ushort)0x0313, KeycodeCatalog.ParseExpression(" lctl(lsft(p)) ", false));
        Assert.Equal((ushort)0x0028, KeycodeCatalog.ParseExpression("KC_ENTER", false));
        // A TD index keeps only its low byte: 300 wraps to 44 (0x2C), giving 0x5600 + 0x2C =
        // 0x562C instead of an error.
        Assert.Equal((ushort)0x562C, KeycodeCatalog.ParseExpression("TD(300)", false));
        Assert.Equal((ushort)0x010D, KeycodeCatalog.ParseExpression("0x010D", false));
        // A bare digit is a number, not the digit key.
        Assert.Equal((ushort)0x0001, KeycodeCatalog.ParseExpression("1", false));
        Assert.Equal((ushort)0x001E, KeycodeCatalog.ParseExpression("KC_1", false));
        Assert.Null(KeycodeCatalog.ParseExpression("   ", false));
        // Parentheses need a known wrapper name in front, or the whole expression is refused.
        Assert.Null(KeycodeCatalog.ParseExpression("(KC_A)", false));
        Assert.Null(KeycodeCatalog.ParseExpression("FOO(KC_A)", false));
        // 70000 is over 65535, so it is refused rather than truncated.
        Assert.Null(KeycodeCatalog.ParseExpression("70000", false));
    }

    [Fact]
    public void Wheel_codes_follow_the_pads_mouse_layout()
    {
        // The same name maps to a different code on a legacy-mouse Vial pad.
        Assert.Equal((ushort)0x00F9, KeycodeCatalog.ParseExpression("KC_WH_U", isVialLegacyMouse: true));
        Assert.Equal((ushort)0x00D9, KeycodeCatalog.ParseExpression("KC_WH_U", isVialLegacyMouse: false));
        Assert.Equal("KC_WH_D", KeycodeCatalog.FormatExpression(0x00FA, true));
        // A wheel code from the other layout has no name on this pad and prints as hex.
        Assert.Equal("0x00D9", KeycodeCatalog.FormatExpression(0x00D9, true));
        Assert.True(KeycodeCatalog.CodesEquivalent(0x00F9, 0x00D9));
        Assert.Equal("Scroll Up", KeycodeCatalog.Decode(0x00F9, true, true, new Dictionary<string, string>(), new Dictionary<ushort, FocusAppBinding>()).Title);
        // Vial protocol 9 with Vial version 5 counts as legacy; a VIA pad at 10 does not.
        Assert.True(new DeviceProtocol(ProtocolKind.Vial, 9, VialVersion: 5).IsVialLegacyMouse);
        Assert.False(new DeviceProtocol(ProtocolKind.Via, 10).IsVialLegacyMouse);
    }
}
