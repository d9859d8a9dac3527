using System;
using System.Linq;
using System.Windows.Forms;

namespace ralrovan.Tests
{
    /// <summary>
    /// While it is in force, answers every captcha window (EnterToken) that opens, as a person would:
    /// types the answer and presses OK.
    /// </summary>
    public class CaptchaWindow : IDisposable
    {
        readonly Func<string> answer;
        public int Shown;

        public CaptchaWindow(Func<string> answer)
        {
            this.answer = answer;
            Application.Idle += Answer;
        }

        void Answer(object sender, EventArgs e)
        {
            foreach (Form window in Application.OpenForms.Cast<Form>().ToArray())
                if (window is EnterToken && window.Visible)
                {
                    Shown++;
                    window.Controls.OfType<TextBox>().Single().Text = answer();
                    window.Controls.OfType<Button>().Single().PerformClick();
                }
        }

        public void Dispose()
        {
            Application.Idle -= Answer;
        }
    }
}
