using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// Text box holding ByteCount bytes. In HexMode the text is two-digit hex bytes separated by
    /// spaces ("5E 00 00 00"); in IPMode it is a dotted address written from the last byte to the
    /// first ({1,0,0,127} shows "127.0.0.1"). Typed text is parsed back into the bytes; text that
    /// does not parse is reverted when the box is left.
    /// </summary>
    public class HexTextBox : TextBox
    {
        private byte[] m_data = new byte[0];
        private bool m_hexMode;
        private bool m_ipMode;
        // True after ClearHex (and before any data): the text is blank.
        private bool m_empty = true;
        // Set while the text is written from the bytes, so it is not parsed back.
        private bool m_updating;

        public HexTextBox()
        {
            CharacterCasing = CharacterCasing.Upper;
        }

        public int ByteCount
        {
            get { return m_data.Length; }
            set
            {
                Array.Resize(ref m_data, Math.Max(0, value));
                UpdateText();
            }
        }

        public bool HexMode
        {
            get { return m_hexMode; }
            set
            {
                m_hexMode = value;
                UpdateText();
            }
        }

        public bool IPMode
        {
            get { return m_ipMode; }
            set
            {
                m_ipMode = value;
                UpdateText();
            }
        }

        /// <summary>
        /// When true, leaving the box with its text deleted makes it empty instead of reverting.
        /// </summary>
        public bool HexDelete { get; set; }

        /// <summary>
        /// Copies data into the bytes; missing bytes become 0, surplus bytes are ignored.
        /// </summary>
        public void SetData(byte[] data)
        {
            for (int i = 0; i < m_data.Length; i++)
            {
                m_data[i] = ((data != null) && (i < data.Length)) ? data[i] : (byte)0;
            }
            m_empty = false;
            UpdateText();
        }

        public void SetData(int index, byte value)
        {
            m_data[index] = value;
            m_empty = false;
            UpdateText();
        }

        public byte GetData(int index)
        {
            return m_data[index];
        }

        /// <summary>
        /// Returns a copy of the bytes.
        /// </summary>
        public byte[] GetByteData()
        {
            return (byte[])m_data.Clone();
        }

        public bool IsEmpty()
        {
            return m_empty;
        }

        /// <summary>
        /// Zeroes the bytes and blanks the text until data is set again.
        /// </summary>
        public void ClearHex()
        {
            Array.Clear(m_data, 0, m_data.Length);
            m_empty = true;
            UpdateText();
        }

        // The text for the current bytes.
        private string FormatData()
        {
            if (m_empty)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            if (m_ipMode)
            {
                for (int i = m_data.Length - 1; i >= 0; i--)
                {
                    sb.Append(m_data[i].ToString(CultureInfo.InvariantCulture));
                    if (i > 0)
                    {
                        sb.Append('.');
                    }
                }
            }
            else
            {
                for (int i = 0; i < m_data.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(' ');
                    }
                    sb.Append(m_data[i].ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        private void UpdateText()
        {
            m_updating = true;
            Text = FormatData();
            m_updating = false;
        }

        // Parses text into ByteCount bytes. Returns null when it is malformed.
        private byte[] ParseText(string text)
        {
            byte[] ret = new byte[m_data.Length];
            if (m_ipMode)
            {
                // Exactly ByteCount decimal parts, the first one is the last byte.
                string[] parts = text.Trim().Split('.');
                if (parts.Length != ret.Length)
                {
                    return null;
                }
                for (int i = 0; i < parts.Length; i++)
                {
                    byte b;
                    if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out b))
                    {
                        return null;
                    }
                    ret[ret.Length - 1 - i] = b;
                }
            }
            else
            {
                // One to ByteCount hex bytes separated by spaces or commas; missing bytes are 0.
                string[] parts = text.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if ((parts.Length == 0) || (parts.Length > ret.Length))
                {
                    return null;
                }
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length > 2)
                    {
                        return null;
                    }
                    byte b;
                    if (!byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b))
                    {
                        return null;
                    }
                    ret[i] = b;
                }
            }
            return ret;
        }

        // Makes the text match the bytes again, or takes a deleted text as empty.
        private void CommitText()
        {
            if ((Text.Trim().Length == 0) && (m_empty || HexDelete))
            {
                ClearHex();
                return;
            }
            byte[] b = ParseText(Text);
            if (b != null)
            {
                m_data = b;
                m_empty = false;
            }
            UpdateText();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (!m_updating)
            {
                // Only well-formed text changes the bytes; the rest waits for leaving.
                byte[] b = ParseText(Text);
                if (b != null)
                {
                    m_data = b;
                    m_empty = false;
                }
            }
            base.OnTextChanged(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            bool ok;
            if (m_ipMode)
            {
                ok = ((c >= '0') && (c <= '9')) || (c == '.');
            }
            else
            {
                ok = Uri.IsHexDigit(c) || (c == ' ') || (c == ',');
            }
            if (!char.IsControl(c) && !ok)
            {
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Before the Leave handlers, so they see the committed text.
            CommitText();
            base.OnLeave(e);
        }

        protected override void OnValidating(CancelEventArgs e)
        {
            CommitText();
            base.OnValidating(e);
        }
    }
}
