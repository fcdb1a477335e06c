/*
 * A small window, in the look of the tray's toast, that says which controller is being paired
 * while Run awaits the pairing. Run has no UI thread, so the dialog is made and runs its own
 * message loop on its own STA thread; the constructor returns once it shows, and Dispose closes it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal sealed class PairDialog : IDisposable
{
    private readonly Thread thread;
    private Form box;

    /// <summary>
    /// The form is made on the dialog's thread, so that the caller's thread gets no Windows Forms
    /// synchronization context that its awaits would then wait for.
    /// </summary>
    internal PairDialog(string name)
    {
        using (var shown = new ManualResetEvent(false))
        {
            thread = new Thread(() =>
            {
                box = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    BackColor = Color.FromArgb(27, 36, 53),
                    ForeColor = Color.White,
                    StartPosition = FormStartPosition.Manual,
                    ClientSize = new Size(300, 62)
                };
                box.Controls.Add(new Label
                {
                    Text = "Pairing " + name + "..",
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14, 0, 12, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = SystemFonts.MessageBoxFont
                });
                // The corner sits 18 px inside the working area of the cursor's screen.
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                box.Location = new Point(area.Right - box.Width - 18, area.Bottom - box.Height - 18);
                box.Shown += (sender, e) => shown.Set();
                Application.Run(box);
                box.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.WaitOne();
        }
    }

    /// <summary>
    /// Close runs on the dialog's thread, which then leaves its message loop.
    /// </summary>
    public void Dispose()
    {
        box.BeginInvoke(new Action(box.Close));
        thread.Join();
    }
}
