/*
 * Checks the reminder popup program through its standard input. Valid JSON is run through Main in
 * this process, and the popup's caption, control texts and exit code are compared. Invalid JSON is
 * run in a separate mono process, which must exit with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

public class ReminderNotifyTests
{
    /// <summary>
    /// Runs Main on its own STA thread with the given standard input, reads the popup's texts and
    /// clicks "Schließen". Returns the texts and the exit code.
    /// </summary>
    private static Tuple<string[], int> Show(string json)
    {
        Console.SetIn(new StringReader(json));
        // Reset so the later check sees only the exit code this run of Main sets, not one left by
        // an earlier test.
        Environment.ExitCode = 0;
        // Main is static and non-public and is invoked with no target and no arguments, so it must
        // take no parameters.
        var main = Assembly.Load("ReminderNotify").GetType("ReminderNotify").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        var thread = new Thread(() => main.Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form form = null;
        // Polls up to 200 times with 100 ms sleeps, so about 20 seconds. The sleep sits in the
        // increment step, so the first check runs at once.
        for (var wait = 0; form == null && wait < 200; wait++, Thread.Sleep(100))
            form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "JarvisReminderForm" && f.Visible);
        Assert.NotNull(form);
        // Read on the popup's own thread. The array is the caption followed by each control's text
        // in Controls order, and the tests compare it exactly.
        var texts = (string[])form.Invoke(new Func<string[]>(() =>
            new[] { form.Text }.Concat(form.Controls.Cast<Control>().Select(c => c.Text)).ToArray()));
        // Single also asserts that the popup has exactly one button.
        form.Invoke(new Action(() => form.Controls.OfType<Button>().Single().PerformClick()));
        Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "the popup did not close");
        return Tuple.Create(texts, Environment.ExitCode);
    }

    [Fact]
    public void ReminderShowsPersonAndTitleAndClosesWithExitCodeZero()
    {
        var run = Show("{\"person\":\"Anna\",\"title\":\"Zahnarzt um 15 Uhr\",\"audio\":null}");
        Assert.Equal(new[] { "JARVIS · Erinnerung", "JARVIS · Anna", "Zahnarzt um 15 Uhr", "Schließen" }, run.Item1);
        Assert.Equal(0, run.Item2);
    }

    [Fact]
    public void UnplayableAudioLeavesThePopupAsItIs()
    {
        // Four arbitrary bytes make audio that cannot be played, yet the expected texts and exit
        // code match the case with no audio.
        var run = Show("{\"person\":\"Ben\",\"title\":\"Müll rausbringen\",\"audio\":\"" + Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }) + "\"}");
        Assert.Equal(new[] { "JARVIS · Erinnerung", "JARVIS · Ben", "Müll rausbringen", "Schließen" }, run.Item1);
        Assert.Equal(0, run.Item2);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{kein json")]
    [InlineData("{\"title\":\"Ohne Person\"}")]
    [InlineData("{\"person\":\"Anna\"}")]
    public void BadInputShowsNoWindowAndExitsWithOne(string json)
    {
        // Run as its own process: a window would keep it open past the wait.
        var program = new ProcessStartInfo("mono", "\"" + Assembly.Load("ReminderNotify").Location + "\"") { RedirectStandardInput = true, UseShellExecute = false };
        using (var process = Process.Start(program))
        {
            process.StandardInput.Write(json);
            // Closing the pipe gives the program end of input after the JSON.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(10000), "a window stayed open");
            Assert.Equal(1, process.ExitCode);
        }
    }
}
