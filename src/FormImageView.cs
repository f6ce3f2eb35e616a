using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// Dialog showing one image file at full size in a scrollable panel.
    /// </summary>
    public class FormImageView : Form
    {
        private Panel m_panel;
        private PictureBox m_picture;

        public FormImageView()
        {
            m_panel = new Panel();
            m_panel.Dock = DockStyle.Fill;
            m_panel.AutoScroll = true;

            m_picture = new PictureBox();
            m_picture.Location = new Point(0, 0);
            m_picture.SizeMode = PictureBoxSizeMode.AutoSize;
            m_panel.Controls.Add(m_picture);

            Controls.Add(m_panel);
            Text = "Image viewer";
            ClientSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Shows the image in path. The file is read into memory, so it is not kept locked. A
        /// null, missing or unreadable file shows nothing.
        /// </summary>
        public void SetImage(string path)
        {
            Image old = m_picture.Image;
            m_picture.Image = null;
            if (old != null)
            {
                old.Dispose();
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                {
                    // A copy does not depend on the stream any more.
                    m_picture.Image = new Bitmap(img);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentException)
            {
                // Not an image file.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (m_picture.Image != null))
            {
                m_picture.Image.Dispose();
                m_picture.Image = null;
            }
            base.Dispose(disposing);
        }
    }
}
