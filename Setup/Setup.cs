/*
 * Collects one or two first names and a weather city, then runs three kinds of hidden child
 * processes through Run: a PowerShell setup script, a login program whose path is read from a JSON
 * file, and a Python import script. Run streams each process's output into the log box and reports
 * the exit result in the status line. The shared busy flag stops a second process from starting,
 * makes RefreshControls disable the buttons, and blocks closing the window while a step runs.
 * Files under the application folder decide button states: the program list plus the Python
 * executable mark the install as present, and a personalization file locks the profile fields.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;

internal sealed class Setup : Form
{
    /// <summary>
    /// Every path is resolved against the application base directory, and so is the working
    /// directory of each child process.
    /// </summary>
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Color ink = Color.FromArgb(223, 244, 252);
    private readonly Color dim = Color.FromArgb(156, 183, 198);
    private readonly Color accent = Color.FromArgb(101, 226, 249);
    private readonly Color card = Color.FromArgb(16, 34, 48);
    private readonly TextBox first;
    private readonly TextBox second;

    private readonly TextBox city;
    private readonly TextBox log;
    private readonly CheckBox reminders;
    private readonly Button install;
    private readonly Button login;
    private readonly Button launch;
    private readonly Button import;
    private readonly Button vault;
    private readonly Label status;
    private readonly ProgressBar progress;
    /// <summary>
    /// Only Run sets this flag, and it stays true while a child process is running.
    /// </summary>
    private bool busy;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The session-local named mutex allows one window per session. A second start sees created
        // as false, shows a message and returns. The using block keeps the mutex held until
        // Application.Run returns.
        using (new Mutex(true, "Local\\JARVISPrivatEinrichtung", out created))
        {
            if (!created)
            {
                MessageBox.Show("Das Einrichtungsfenster ist bereits geöffnet.", "JARVIS Privat");
                return;
            }
            Application.Run(new Setup());
        }
    }

    private Setup()
    {
        Text = "JARVIS Privat | Einrichtung";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(840, 670);
        MinimumSize = new Size(780, 650);
        BackColor = Color.FromArgb(7, 18, 28);
        ForeColor = ink;

        // The seven rows are the header, the three cards, the status line, the log, and the
        // progress bar. The log row takes whatever height the fixed rows leave.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16), ColumnCount = 1, RowCount = 7 };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var height in new[] { 74, 164, 88, 91, 38 }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        Controls.Add(page);

        var header = new Panel { Dock = DockStyle.Fill };
        header.Controls.Add(At(TextLabel("J A R V I S   /   P R I V A T", 21, accent, true), 0, 0));
        header.Controls.Add(At(TextLabel("Dein Assistent für Windows  •  Geführte Einrichtung", 10, dim, false), 1, 43));
        page.Controls.Add(header, 0, 0);

        var profile = Card(page, 1, "01   Dein Profil");
        profile.Controls.Add(At(TextLabel("Dein Vorname", 9, dim, false), 14, 40));
        profile.Controls.Add(At(TextLabel("Zweites Profil (optional)", 9, dim, false), 255, 40));
        profile.Controls.Add(At(TextLabel("Ort für das Wetter", 9, dim, false), 496, 40));
        first = Field(profile, 14, "");
        second = Field(profile, 255, "");
        // The name fields start empty and the city starts as "Berlin", so an untouched city
        // already passes Valid.
        city = Field(profile, 496, "Berlin");
        reminders = new CheckBox { Text = "Erinnerungen auch bei geschlossenem Fenster aktivieren", AutoSize = true, ForeColor = ink, Location = new Point(14, 88) };
        profile.Controls.Add(reminders);
        install = Action(profile, "Programme installieren", 14, 113, 225, true);
        install.Click += async (_, __) => await Install();

        var account = Card(page, 2, "02   Anmeldung und Start");
        login = Action(account, "Bei ChatGPT anmelden", 14, 37, 225, false);
        launch = Action(account, "JARVIS öffnen", 255, 37, 175, true);
        login.Click += async (_, __) => await Login();
        // Open goes through the shell, so a missing executable only shows a message box.
        launch.Click += (_, __) => Open(Path.Combine(root, "Desktop", "JARVIS.exe"));

        var knowledge = Card(page, 3, "03   Wissen und ChatGPT-Verlauf");
        vault = Action(knowledge, "Wissensordner öffnen", 14, 37, 225, false);
        import = Action(knowledge, "ChatGPT-ZIP importieren", 255, 37, 225, false);
        var pdf = Action(knowledge, "PDF-Handbuch", 496, 37, 175, false);
        vault.Click += (_, __) => Open(Path.Combine(root, "Wissen"));
        import.Click += async (_, __) => await Import();
        pdf.Click += (_, __) => Open(Path.Combine(root, "JARVIS-Handbuch.pdf"));

        status = TextLabel("Gib deinen Namen ein und starte die Installation.", 10, accent, true);
        status.Dock = DockStyle.Fill;
        page.Controls.Add(status, 0, 4);

        log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = card, ForeColor = ink, Font = new Font("Consolas", 9), BorderStyle = BorderStyle.FixedSingle, Text = "Hier erscheinen die Schritte und Meldungen der Einrichtung." };
        page.Controls.Add(log, 0, 5);

        progress = new ProgressBar { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 5), Style = ProgressBarStyle.Continuous };
        page.Controls.Add(progress, 0, 6);
        // While a step runs, Run's pending continuation still writes to status and log, so the
        // window must stay open until busy is cleared.
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; MessageBox.Show(this, "Bitte warte, bis der aktuelle Schritt abgeschlossen ist.", "JARVIS Privat"); }
        };
        // Enabled states come from the files on disk at startup, so an existing install opens with
        // its buttons already unlocked.
        RefreshControls();
        if (Installed) status.Text = "Installation vorhanden. Du kannst JARVIS öffnen oder einen Verlauf importieren.";
    }

    private string ProgramFile { get { return Path.Combine(root, "laufzeit", "programme.json"); } }
    private string Python { get { return Path.Combine(root, "laufzeit", "python", "Scripts", "python.exe"); } }
    /// <summary>
    /// Both files must exist; if either is missing, the button reads "Programme installieren" and
    /// login, launch and import stay disabled.
    /// </summary>
    private bool Installed { get { return File.Exists(ProgramFile) && File.Exists(Python); } }
    private bool ProfileExists { get { return File.Exists(Path.Combine(root, "personalization.json")); } }

    private void RefreshControls()
    {
        // Once personalization.json exists, the fields lock, and Install neither validates nor
        // passes the names again.
        first.Enabled = second.Enabled = city.Enabled = !busy && !ProfileExists;
        install.Enabled = reminders.Enabled = !busy;
        install.Text = Installed ? "Programme prüfen" : "Programme installieren";
        login.Enabled = launch.Enabled = import.Enabled = !busy && Installed;
        vault.Enabled = !busy && Directory.Exists(Path.Combine(root, "Wissen"));
        // This overrides the colors Action set. Enabled launch and install use the accent color,
        // other enabled buttons use dark blue, and disabled buttons use grey.
        foreach (var button in new[] { login, import, vault, launch, install })
            button.BackColor = button.Enabled ? (button == launch || button == install ? accent : Color.FromArgb(26, 55, 72)) : Color.FromArgb(135, 154, 165);
        progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // The bar shows full only when idle and installed. In Marquee style the Value is not
        // shown.
        progress.Value = !busy && Installed ? 100 : 0;
    }

    private Label TextLabel(string text, int size, Color color, bool bold)
    {
        return new Label { Text = text, ForeColor = color, AutoSize = true, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
    }

    /// <summary>
    /// At returns the same control so that placement can be nested inside Controls.Add calls.
    /// </summary>
    private Control At(Control control, int x, int y) { control.Location = new Point(x, y); return control; }

    /// <summary>
    /// The title sits at (12, 8), so callers place their controls from y = 37 downward.
    /// </summary>
    private Panel Card(TableLayoutPanel page, int row, string title)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = card, Margin = new Padding(0, 0, 0, 8) };
        panel.Controls.Add(At(TextLabel(title, 12, accent, true), 12, 8));
        page.Controls.Add(panel, 0, row);
        return panel;
    }

    private TextBox Field(Panel panel, int x, string value)
    {
        // A MaxLength of 40 matches the longest string Valid accepts.
        var box = new TextBox { Text = value, MaxLength = 40, Width = 224, BackColor = Color.FromArgb(8, 24, 36), ForeColor = ink, BorderStyle = BorderStyle.FixedSingle };
        panel.Controls.Add(At(box, x, 58));
        return box;
    }

    private Button Action(Panel panel, string text, int x, int y, int width, bool primary)
    {
        var button = new Button { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = primary ? accent : Color.FromArgb(26, 55, 72), ForeColor = primary ? Color.FromArgb(5, 26, 37) : ink, Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        panel.Controls.Add(At(button, x, y));
        return button;
    }

    /// <summary>
    /// A value must start with a letter, followed by 0 to 39 letters, combining marks, spaces or
    /// hyphens, so 1 to 40 characters in all. The exact words in the second pattern are rejected
    /// regardless of case. For example, "Anna-Lena" passes, while "1Anna" and "nul" fail.
    /// </summary>
    private static bool Valid(string value)
    {
        return Regex.IsMatch(value, "^\\p{L}[\\p{L}\\p{M} -]{0,39}$") && !Regex.IsMatch(value, "^(Gemeinsam|CON|PRN|AUX|NUL)$", RegexOptions.IgnoreCase);
    }

    private async Task Install()
    {
        var name = first.Text.Trim();
        var secondName = second.Text.Trim();
        var cityName = city.Text.Trim();
        // These checks run only before a profile exists. The first name and city must pass Valid,
        // the second name only if it is filled in, and the two names must differ ignoring case. An
        // empty second name is compared as "Profil Zwei", so a first name of "profil zwei" is
        // rejected.
        if (!ProfileExists && (!Valid(name) || secondName.Length > 0 && !Valid(secondName) || !Valid(cityName) || string.Equals(name, secondName.Length == 0 ? "Profil Zwei" : secondName, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "Gib einen Vornamen, einen Ort und bei Bedarf einen anderen zweiten Namen ein."; return;
        }
        // Valid's character set has no quote characters, so each quoted name or city stays one
        // argument.
        var args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(root, "Einrichten.ps1")) + " -Grafisch";
        // Example: Anna, Berlin and no second name give "... -Grafisch -Name1 "Anna" -Ort
        // "Berlin"".
        if (!ProfileExists) { args += " -Name1 " + Quote(name) + " -Ort " + Quote(cityName); if (secondName.Length > 0) args += " -Name2 " + Quote(secondName); }
        if (reminders.Checked) args += " -Hintergrund";
        await Run("Installiert die benötigten Programme. Windows kann eine Bestätigung anzeigen.", "powershell.exe", args, "Programme bereit. Melde dich bei ChatGPT an und öffne JARVIS.");
    }

    private async Task Login()
    {
        try
        {
            // The file is read as a string-to-string map, and the "codex" entry is the executable
            // started with "login". A missing file, invalid JSON or a missing key throws here and
            // lands in the catch. Failures after the process starts are handled inside Run.
            var programs = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(ProgramFile));
            await Run("Melde dich im Browser bei OpenAI an und kehre anschließend hierher zurück.", programs["codex"], "login", "Anmeldung abgeschlossen. Du kannst JARVIS öffnen.");
        }
        catch (Exception error) { status.Text = "Anmeldung konnte nicht geöffnet werden."; log.AppendText("\r\n" + error.Message); }
    }

    private async Task Import()
    {
        using (var dialog = new OpenFileDialog { Title = "Wähle deine ChatGPT-Exportdatei", Filter = "ZIP-Archive (*.zip)|*.zip", Multiselect = true, CheckFileExists = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // "-X utf8" turns on Python's UTF-8 mode. Each selected ZIP is added as a quoted
            // argument, so several exports are imported in one run.
            var args = "-X utf8 " + Quote(Path.Combine(root, "import-chatgpt.py"));
            foreach (var file in dialog.FileNames) args += " " + Quote(file);
            await Run("Import läuft. Große Exporte können mehrere Minuten dauern.", Python, args, "Import abgeschlossen. Lade JARVIS neu und öffne Verlauf.");
        }
    }

    private async Task Run(string active, string file, string args, string success)
    {
        // This guard returns at once if a step is already running, which covers re-entry before
        // RefreshControls has disabled the buttons.
        if (busy) return;
        // Clearing the log at the start means it shows only the current step's output.
        busy = true; status.Text = active; log.Clear(); RefreshControls();
        try
        {
            // The process waits on a pool thread so the UI keeps responding. The await resumes on
            // the UI thread, so the later writes to status and busy happen there.
            int result = await Task.Run(delegate()
            {
                // Redirection requires UseShellExecute to be false, and CreateNoWindow hides the
                // console. Both streams are decoded as UTF-8.
                var process = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } };
                try
                {
                    DataReceivedEventHandler output = delegate(object sender, DataReceivedEventArgs e)
                    {
                        // This handler runs on background threads for both stdout and stderr, and
                        // BeginInvoke moves each append onto the UI thread. Blank lines and the
                        // null that ends a stream are dropped.
                        if (!string.IsNullOrWhiteSpace(e.Data)) BeginInvoke(new Action(() => log.AppendText(e.Data + Environment.NewLine)));
                    };
                    process.OutputDataReceived += output;
                    process.ErrorDataReceived += output;
                    process.Start();
                    // Closing stdin right away gives the child end-of-input, so a prompt that
                    // reads input cannot wait forever.
                    process.StandardInput.Close();
                    // The parameterless WaitForExit also waits for the asynchronous output events
                    // to finish, so ExitCode is read after all lines have been queued.
                    process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
                    return process.ExitCode;
                }
                finally { process.Dispose(); }
            });
            // A nonzero exit code keeps the log output and asks the user to retry.
            status.Text = result == 0 ? success : "Der Schritt wurde unterbrochen. Details stehen unten. Du kannst es erneut versuchen.";
        }
        catch (Exception error) { status.Text = "Der Schritt konnte nicht gestartet werden."; log.AppendText(error.Message); }
        finally { busy = false; RefreshControls(); }
    }

    private void Open(string target)
    {
        // Shell execution opens a folder in Explorer and a PDF in its associated viewer, and it
        // also starts the executable.
        try { Process.Start(new ProcessStartInfo(target) { WorkingDirectory = root, UseShellExecute = true }); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "JARVIS Privat"); }
    }

    /// <summary>
    /// The value is wrapped in double quotes so that paths containing spaces stay a single
    /// command-line argument.
    /// </summary>
    private static string Quote(string value) { return "\"" + value + "\""; }
}
