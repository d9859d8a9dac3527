/*
 * Builds a fixed-size dialog with a picture above a text box and an OK button, and returns
 * whatever was typed once it closes. TokenEventArgs carries either that picture or, without one, a
 * wait in milliseconds and an owner window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ralrovan
{
    /// <summary>
    /// The captcha dialog: shows the picture and asks for the code on it.
    /// </summary>
    public class EnterToken : Form
    {
        PictureBox picture = new PictureBox();
        TextBox code = new TextBox();
        Button ok = new Button();

        public EnterToken(Image image, string text, string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;

            picture.Image = image;
            picture.SizeMode = PictureBoxSizeMode.AutoSize;
            picture.Location = new Point(8, 8);
            // The dialog is at least 200 wide so the box and button fit under small pictures: a
            // 120-pixel image gives width 200, a 112-pixel box at x 8 and the button from x 128 to
            // 200.
            int width = Math.Max(image.Width, 200);
            code.Text = text;
            code.SetBounds(8, image.Height + 16, width - 88, 20);
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(width - 72, image.Height + 14, 72, 24);
            AcceptButton = ok;
            Controls.AddRange(new Control[] { picture, code, ok });
            ClientSize = new Size(width + 16, image.Height + 48);
        }

        public string[] Ret()
        {
            // The DialogResult is ignored, so the text comes back whether the user pressed OK or
            // Enter, or closed the window.
            ShowDialog();
            return new string[] { code.Text };
        }
    }

    public class TokenEventArgs : EventArgs
    {
        /// <summary>A picture to read, or a wait in milliseconds.</summary>
        public readonly Image Image;
        public readonly int Milliseconds;
        public readonly Form Parent;

        /// <summary>
        /// Milliseconds stays 0 and Parent null here.
        /// </summary>
        public TokenEventArgs(Image image)
        {
            Image = image;
        }

        public TokenEventArgs(Image image, int milliseconds, Form parent)
        {
            Image = image;
            Milliseconds = milliseconds;
            Parent = parent;
        }
    }
}
