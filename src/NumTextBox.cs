using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// Text box for an unsigned decimal number between MinValue and MaxValue. Only digits can be
    /// typed; text that does not parse or lies outside the range is reverted to the last valid
    /// value when the box is left or its panel is taken out of the grid.
    /// </summary>
    public class NumTextBox : TextBox
    {
        // Last text that was a valid number; the box falls back to it.
        private string m_lastValid = "";

        public long MinValue { get; set; } = 0;
        public long MaxValue { get; set; } = long.MaxValue;

        /// <summary>
        /// True when the text parses and lies within MinValue..MaxValue.
        /// </summary>
        public bool IsValid
        {
            get
            {
                ulong v;
                return TryGetValue(Text, out v);
            }
        }

        /// <summary>
        /// The value of the text, 0 when it does not parse. Setting writes the text.
        /// </summary>
        public ulong ulongValue
        {
            get
            {
                ulong v;
                if (!ParseText(Text, out v))
                {
                    return 0;
                }
                return v;
            }
            set
            {
                Text = FormatValue(value);
            }
        }

        // Parses the text without the range check.
        protected virtual bool ParseText(string text, out ulong value)
        {
            return ulong.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        protected virtual string FormatValue(ulong value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        protected virtual bool IsAllowedChar(char c)
        {
            return (c >= '0') && (c <= '9');
        }

        private bool TryGetValue(string text, out ulong value)
        {
            if (!ParseText(text, out value))
            {
                return false;
            }
            // MinValue below 0 puts no lower limit, MaxValue below 0 allows nothing.
            if ((MinValue > 0) && (value < (ulong)MinValue))
            {
                return false;
            }
            if ((MaxValue < 0) || (value > (ulong)MaxValue))
            {
                return false;
            }
            return true;
        }

        // Puts the last valid text back when the current one is not valid.
        private void RefuseInvalid()
        {
            if (!IsValid)
            {
                Text = m_lastValid;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (IsValid)
            {
                m_lastValid = Text;
            }
            base.OnTextChanged(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Control characters (backspace, copy, paste) pass; other keys only when allowed.
            if (!char.IsControl(e.KeyChar) && !IsAllowedChar(e.KeyChar))
            {
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Before the Leave handlers, so they only ever see a valid number.
            RefuseInvalid();
            base.OnLeave(e);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            // The grid closes an editor by taking its panel out; Mono raises no Leave then, so
            // the box falls back when its panel moves, before the grid copies the text.
            if (Parent != null)
            {
                Parent.ParentChanged += delegate { RefuseInvalid(); };
            }
            base.OnParentChanged(e);
        }

        protected override void OnValidating(CancelEventArgs e)
        {
            RefuseInvalid();
            base.OnValidating(e);
        }
    }
}
