using System;
using System.Globalization;

namespace WB2FSupportTool
{
    /// <summary>
    /// Number box like NumTextBox but with upper-case hex text: 0x200 shows "200" whatever
    /// MaxLength is. Only hex digits can be typed.
    /// </summary>
    public class HexNumTextBox : NumTextBox
    {
        public HexNumTextBox()
        {
            CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
        }

        protected override bool ParseText(string text, out ulong value)
        {
            return ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }

        protected override string FormatValue(ulong value)
        {
            return value.ToString("X", CultureInfo.InvariantCulture);
        }

        protected override bool IsAllowedChar(char c)
        {
            return Uri.IsHexDigit(c);
        }
    }
}
