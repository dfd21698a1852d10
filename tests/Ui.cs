using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a test body on an STA thread with a message loop, as the programs run, and reaches their
/// private members by reflection.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Runs the body on a new STA thread in the message loop of a hidden form, which closes when
    /// the body ends.
    /// </summary>
    public static void Run(Func<Task> body)
    {
        Exception failure = null;
        var thread = new Thread(() =>
        {
            var host = new Form { ShowInTaskbar = false, Opacity = 0 };
            host.Load += async delegate
            {
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new HostContext(host));
                try { await body(); } catch (Exception error) { failure = error; }
                host.Close();
            };
            Application.Run(host);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the test did not end");
        if (failure != null) throw new Exception("test body failed", failure);
    }

    /// <summary>Brings awaits back to the host's thread (Mono's own context, which new controls
    /// would install, serves only the first thread).</summary>
    private sealed class HostContext : SynchronizationContext
    {
        private readonly Control host;
        public HostContext(Control host) { this.host = host; }
        public override void Post(SendOrPostCallback callback, object state) { host.BeginInvoke(callback, state); }
    }

    /// <summary>Closes the next other form that opens (a message box) and returns its caption.</summary>
    public static Func<string> DismissNext(params Form[] known)
    {
        string caption = null;
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms)
                if (Array.IndexOf(known, form) < 0 && form.Text != "" && form.Visible) { caption = form.Text; timer.Stop(); form.Close(); return; }
        };
        timer.Start();
        return () => caption;
    }

    public static T Get<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static object Call(object target, string name, params object[] args)
    {
        var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        var type = target as Type ?? target.GetType();
        return type.GetMethod(name, flags).Invoke(target is Type ? null : target, args);
    }
}
