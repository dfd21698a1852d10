/*
 * Reads a JSON object from standard input and builds a fixed-size popup from its "person" and
 * "title" entries, then runs it as the main form of the message loop. A non-null "audio" entry is
 * base64-decoded into a memory stream, and a SoundPlayer plays it when the form is first shown.
 * The close button or a twenty-second timer ends the loop, and the timer, player, stream and form
 * are disposed afterwards. An exception during parsing or setup sets exit code 1, and no window
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class JarvisReminderForm : Form
{
    /// <summary>
    /// Returning true lets the popup appear without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation
    {
        get { return true; }
    }
}

internal class ReminderNotify
{
    [STAThread]
    private static void Main()
    {
        try
        {
            var json = Console.In.ReadToEnd();
            var serializer = new JavaScriptSerializer();
            // A missing "person" or "title" key makes the indexers below throw, which reaches the
            // catch.
            var data = serializer.Deserialize<Dictionary<string, object>>(json);

            Application.EnableVisualStyles();
            var form = new JarvisReminderForm();
            form.Text = "JARVIS · Erinnerung";
            form.Size = new Size(430, 235);
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.TopMost = true;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.BackColor = Color.FromArgb(8, 21, 34);
            form.ForeColor = Color.White;
            form.StartPosition = FormStartPosition.Manual;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Insets the form 18 pixels from the working area's right and bottom edges. For
            // example, a 1920x1040 area puts it at (1472, 787).
            form.Location = new Point(area.Right - form.Width - 18, area.Bottom - form.Height - 18);

            var eyebrow = new Label();
            eyebrow.Text = "JARVIS · " + Convert.ToString(data["person"]);
            eyebrow.Location = new Point(22, 20);
            eyebrow.Size = new Size(380, 28);
            eyebrow.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            eyebrow.ForeColor = Color.FromArgb(108, 236, 255);
            form.Controls.Add(eyebrow);

            var body = new Label();
            body.Text = Convert.ToString(data["title"]);
            body.Location = new Point(22, 58);
            body.Size = new Size(380, 76);
            body.Font = new Font("Segoe UI", 13, FontStyle.Regular);
            form.Controls.Add(body);

            var closeButton = new Button();
            closeButton.Text = "Schließen";
            closeButton.Location = new Point(292, 146);
            closeButton.Size = new Size(105, 32);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.ForeColor = eyebrow.ForeColor;
            closeButton.Click += delegate { form.Close(); };
            form.Controls.Add(closeButton);

            MemoryStream audio = null;
            SoundPlayer player = null;
            if (data.ContainsKey("audio") && data["audio"] != null)
            {
                // The stream stays open until after the loop because the player reads from it.
                audio = new MemoryStream(Convert.FromBase64String(Convert.ToString(data["audio"])));
                player = new SoundPlayer(audio);
                form.Shown += delegate
                {
                    // Errors from unplayable audio are swallowed so the popup still shows.
                    try { player.Play(); } catch { }
                };
            }

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 20000;
            timer.Tick += delegate
            {
                // Stops the timer first so the tick cannot fire again while the form closes.
                timer.Stop();
                form.Close();
            };
            timer.Start();

            // Blocks until the form closes.
            Application.Run(form);
            timer.Dispose();
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }
            if (audio != null) audio.Dispose();
            form.Dispose();
        }
        catch
        {
            Environment.ExitCode = 1;
        }
    }
}
