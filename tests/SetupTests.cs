/*
 * Drives the setup form by reflection on the message-loop thread that Ui.Run provides, with the
 * test's base directory as the folder the program reads and writes. xunit builds a new instance
 * for each test, so the constructor first removes laufzeit, Wissen, Desktop and
 * personalization.json, and each test starts from an empty folder. The helpers read private fields
 * by name and await private methods that return Task. Tests cover the start state, install and
 * recheck runs, name rules, sign-in, refusing to close during a step, launching, and importing
 * chat exports into Markdown notes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    private static readonly Type SetupType = Assembly.Load("Setup").GetType("Setup");
    /// <summary>
    /// Tests create files here and then inspect what the program has written here.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    public SetupTests()
    {
        foreach (var name in new[] { "laufzeit", "Wissen", "Desktop" })
            if (Directory.Exists(Path.Combine(Root, name))) Directory.Delete(Path.Combine(Root, name), true);
        // Done after the folders are cleared. Wissen is only removed here while it is a directory,
        // which is why the failing-step test deletes its own file named Wissen.
        File.Delete(Path.Combine(Root, "personalization.json"));
    }

    /// <summary>
    /// The true argument lets Activator use a non-public parameterless constructor.
    /// </summary>
    private static Form NewSetup() { return (Form)Activator.CreateInstance(SetupType, true); }
    private static string Text(Form setup, string field) { return Ui.Get<Control>(setup, field).Text; }
    private static bool Enabled(Form setup, string field) { return Ui.Get<Control>(setup, field).Enabled; }
    /// <summary>
    /// The cast means every method called this way must return Task, so the test can await the
    /// whole step.
    /// </summary>
    private static Task Step(Form setup, string name, params object[] args) { return (Task)Ui.Call(setup, name, args); }

    /// <summary>
    /// Fills the four profile inputs exactly as a user would and then runs Install, so validation
    /// sees the form's current values.
    /// </summary>
    private static Task Install(Form setup, string first, string second, string city, bool reminders)
    {
        Ui.Get<TextBox>(setup, "first").Text = first;
        Ui.Get<TextBox>(setup, "second").Text = second;
        Ui.Get<TextBox>(setup, "city").Text = city;
        Ui.Get<CheckBox>(setup, "reminders").Checked = reminders;
        return Step(setup, "Install");
    }

    [Fact]
    public void StartStateFollowsTheFolder()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            // In an empty folder the button offers installation, every later step is disabled, and
            // the name fields can be edited.
            Assert.Equal("Programme installieren", Text(setup, "install"));
            Assert.False(Enabled(setup, "login") || Enabled(setup, "launch") || Enabled(setup, "import") || Enabled(setup, "vault"));
            Assert.True(Enabled(setup, "first"));

            // Creates the files and folders that mark an existing install. The form reads them
            // only when it is built, so a new form is created afterwards.
            Directory.CreateDirectory(Path.Combine(Root, "laufzeit", "python", "Scripts"));
            File.WriteAllText(Path.Combine(Root, "laufzeit", "programme.json"), "{}");
            File.WriteAllText(Path.Combine(Root, "laufzeit", "python", "Scripts", "python.exe"), "");
            File.WriteAllText(Path.Combine(Root, "personalization.json"), "{}");
            Directory.CreateDirectory(Path.Combine(Root, "Wissen"));
            setup = NewSetup();
            Assert.Equal("Programme prüfen", Text(setup, "install"));
            Assert.True(Enabled(setup, "login") && Enabled(setup, "launch") && Enabled(setup, "import") && Enabled(setup, "vault"));
            Assert.StartsWith("Installation vorhanden.", Text(setup, "status"));
            Assert.False(Enabled(setup, "first") || Enabled(setup, "second") || Enabled(setup, "city"));
            // Gives the async body an await, as Ui.Run expects a Task.
            await Task.Yield();
        });
    }

    [Fact]
    public void InstallRunsTheScriptAndASecondRunOnlyChecks()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            setup.Show();
            // A blank second name becomes "Profil Zwei", both in the log and in
            // personalization.json. Checking reminders produces erinnerungen.json.
            await Install(setup, "Anna", "", "Köln", true);
            Assert.Equal("Programme bereit. Melde dich bei ChatGPT an und öffne JARVIS.", Text(setup, "status"));
            Assert.Contains("Profile werden angelegt: Anna und Profil Zwei, Wetter für Köln.", Text(setup, "log"));
            Assert.Contains("\"Profil Zwei\"", File.ReadAllText(Path.Combine(Root, "personalization.json")));
            Assert.True(File.Exists(Path.Combine(Root, "laufzeit", "erinnerungen.json")));
            Assert.Equal("Programme prüfen", Text(setup, "install"));
            Assert.False(Enabled(setup, "first"));
            Assert.True(Enabled(setup, "login") && Enabled(setup, "vault"));

            // A second run with empty fields still succeeds. It only checks what is there and
            // writes no profiles.
            await Install(setup, "", "", "", false);
            Assert.Contains("Python ist vorhanden.", Text(setup, "log"));
            Assert.DoesNotContain("Profile werden", Text(setup, "log"));

            // A failing step: Wissen cannot be made where a file stands.
            Directory.Delete(Path.Combine(Root, "Wissen"));
            // A file named Wissen blocks the folder the install needs, so the step fails. The
            // status then reports the interruption and the log contains an error line.
            File.WriteAllText(Path.Combine(Root, "Wissen"), "");
            try
            {
                await Install(setup, "", "", "", false);
                Assert.StartsWith("Der Schritt wurde unterbrochen.", Text(setup, "status"));
                Assert.Contains("Fehler:", Text(setup, "log"));
            }
            finally { File.Delete(Path.Combine(Root, "Wissen")); }
            setup.Close();
        });
    }

    [Fact]
    public void InvalidProfileStartsNothing()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            // Rejected cases, in order: everything blank, a leading digit, "nul", a second name
            // differing only in case, "Profil Zwei" as first name, a digit in the second name, and
            // a blank city.
            foreach (var names in new[] { new[] { "", "", "Berlin" }, new[] { "1Anna", "", "Berlin" }, new[] { "nul", "", "Berlin" }, new[] { "Anna", "anna", "Berlin" }, new[] { "Profil Zwei", "", "Berlin" }, new[] { "Anna", "Ben2", "Berlin" }, new[] { "Anna", "", "" } })
            {
                await Install(setup, names[0], names[1], names[2], false);
                Assert.Equal("Gib einen Vornamen, einen Ort und bei Bedarf einen anderen zweiten Namen ein.", Text(setup, "status"));
                // The log keeps its placeholder, which shows that no step started for any rejected
                // input.
                Assert.Equal("Hier erscheinen die Schritte und Meldungen der Einrichtung.", Text(setup, "log"));
            }
            // Valid is static, so it is called through the Type with no target; a hyphenated first
            // name passes.
            Assert.True((bool)Ui.Call(SetupType, "Valid", "Anna-Lena"));
        });
    }

    [Fact]
    public void LoginRunsTheSignInProgramOrSaysWhyNot()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            setup.Show();
            // With no programme.json at all, sign-in cannot start.
            await Step(setup, "Login");
            Assert.Equal("Anmeldung konnte nicht geöffnet werden.", Text(setup, "status"));

            Directory.CreateDirectory(Path.Combine(Root, "laufzeit"));
            // A programme.json without a codex entry also fails, and the log names codex.
            File.WriteAllText(Path.Combine(Root, "laufzeit", "programme.json"), "{\"python\":\"x\"}");
            await Step(setup, "Login");
            Assert.Equal("Anmeldung konnte nicht geöffnet werden.", Text(setup, "status"));
            Assert.Contains("codex", Text(setup, "log"));

            // With codex pointing at the stub program under Root, sign-in runs through to the
            // success status.
            File.WriteAllText(Path.Combine(Root, "laufzeit", "programme.json"), "{\"codex\":\"" + Path.Combine(Root, "stubs", "codex") + "\"}");
            await Step(setup, "Login");
            Assert.Equal("Anmeldung abgeschlossen. Du kannst JARVIS öffnen.", Text(setup, "status"));
            Assert.Contains("Anmeldung abgeschlossen.", Text(setup, "log"));
        });
    }

    [Fact]
    public void ClosingIsRefusedWhileAStepRuns()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            setup.Show();
            // Not awaited, so the step is still running when Close is called.
            var install = Install(setup, "Anna", "Ben", "Berlin", false);
            // Armed before Close because the message box appears while Close runs. The box must be
            // dismissed before Close can return.
            var caption = Ui.DismissNext(setup);
            setup.Close();
            Assert.Equal("JARVIS Privat", caption());
            // Closing was refused, so the form is still usable. After the step ends, a second
            // Close disposes it.
            Assert.False(setup.IsDisposed);
            await install;
            setup.Close();
            Assert.True(setup.IsDisposed);
        });
    }

    [Fact]
    public void LaunchOpensJarvisOrShowsTheMessage()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            setup.Show();
            var caption = Ui.DismissNext(setup);
            // Desktop/JARVIS.exe does not exist yet, so Open shows a message box instead of
            // starting anything.
            Ui.Call(setup, "Open", Path.Combine(Root, "Desktop", "JARVIS.exe"));
            Assert.Equal("JARVIS Privat", caption());

            // After an install, Desktop/JARVIS.exe exists, so the launch button can start it.
            await Install(setup, "Anna", "", "Berlin", false);
            Ui.Get<Button>(setup, "launch").PerformClick();
            await Task.Delay(500);
            // Finds the started process through /proc, where each folder name is a process id and
            // cmdline holds its command line. It is then killed so no window outlives the test.
            var started = Array.Find(Directory.GetDirectories("/proc"), dir => File.Exists(dir + "/cmdline") && File.ReadAllText(dir + "/cmdline").Contains("Desktop/JARVIS.exe"));
            Assert.NotNull(started);
            System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();
            setup.Close();
        });
    }

    /// <summary>
    /// Builds a zip in the temp folder. With titles, it holds conversations.json, where each
    /// conversation is an empty root r, a user message a and an assistant reply b, with
    /// current_node at b. With no titles, the only entry is chat.html, so the export has no
    /// conversations.json.
    /// </summary>
    private static string Export(string name, params string[] titles)
    {
        var path = Path.Combine(Path.GetTempPath(), name);
        File.Delete(path);
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(titles.Length > 0 ? "conversations.json" : "chat.html").Open()))
        {
            var conversations = new System.Collections.Generic.List<string>();
            foreach (var title in titles)
                conversations.Add("{\"id\":\"" + Guid.NewGuid() + "\",\"title\":\"" + title + "\",\"current_node\":\"b\",\"mapping\":{" +
                    "\"r\":{\"message\":null,\"parent\":null}," +
                    "\"a\":{\"message\":{\"author\":{\"role\":\"user\"},\"content\":{\"parts\":[\"Frage zu " + title + "\"]}},\"parent\":\"r\"}," +
                    "\"b\":{\"message\":{\"author\":{\"role\":\"assistant\"},\"content\":{\"parts\":[\"Antwort zu " + title + "\"]}},\"parent\":\"a\"}}}");
            writer.Write("[" + string.Join(",", conversations) + "]");
        }
        return path;
    }

    [Fact]
    public void ImportWritesOneNotePerConversationAndReportsAZipWithoutThem()
    {
        Ui.Run(async () =>
        {
            var setup = NewSetup();
            setup.Show();
            await Install(setup, "Anna", "", "Berlin", false);
            // Removing Wissen means the notes counted below can only come from this import run.
            Directory.Delete(Path.Combine(Root, "Wissen"));
            var python = Path.Combine(Root, "laufzeit", "python", "Scripts", "python.exe");
            var script = "-X utf8 \"" + Path.Combine(Root, "import-chatgpt.py") + "\" ";
            // Run takes the status shown while running, the program, its arguments and the status
            // on success. Two zips with two conversations each should give 4 notes.
            await Step(setup, "Run", "Import läuft.", python, script + "\"" + Export("eins.zip", "Urlaub", "Rezepte") + "\" \"" + Export("zwei.zip", "Steuern", "Garten") + "\"", "Import abgeschlossen.");
            Assert.Equal("Import abgeschlossen.", Text(setup, "status"));
            Assert.True(Enabled(setup, "vault"));
            var notes = Directory.GetFiles(Path.Combine(Root, "Wissen"), "*.md");
            Assert.Equal(4, notes.Length);
            var urlaub = File.ReadAllText(Array.Find(notes, note => Path.GetFileName(note).StartsWith("Urlaub")));
            // Each note starts with the title as a heading. Then each message follows in order
            // from the user question to the assistant reply, with its role in bold and a blank
            // line around its text.
            Assert.Equal("# Urlaub\n\n**user:**\n\nFrage zu Urlaub\n\n**assistant:**\n\nAntwort zu Urlaub\n", urlaub);

            // A zip holding no conversations.json interrupts the step. The log names that file.
            await Step(setup, "Run", "Import läuft.", python, script + "\"" + Export("leer.zip") + "\"", "Import abgeschlossen.");
            Assert.StartsWith("Der Schritt wurde unterbrochen.", Text(setup, "status"));
            Assert.Contains("leer.zip: keine conversations.json im Export.", Text(setup, "log"));
            setup.Close();
        });
    }
}
