using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs FutDetect's forms on one UI thread with its own message loop, as Application.Run does,
/// against the stand-in account server. The profile folder is a fresh temporary one.
/// </summary>
internal static class Desktop
{
    internal static readonly AccountServer Server;
    internal static readonly Type App;
    private static Control host;
    static Desktop()
    {
        string profiles = Path.Combine(Path.GetTempPath(), "futdetect-tests");
        if (Directory.Exists(profiles)) Directory.Delete(profiles, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profiles);
        Server = new AccountServer(ConfigurationManager.AppSettings["AccountServer"]); Server.Start();
        App = typeof(AccountClient).Assembly.GetType("FutDetect", true);
        // The UI thread sets a local: touching this class's fields would wait for this initializer.
        ManualResetEvent ready = new ManualResetEvent(false); Control created = null;
        Thread ui = new Thread(delegate()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            created = new Control(); created.CreateControl(); ready.Set(); Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start(); ready.WaitOne(); host = created;
    }
    internal static T Run<T>(Func<T> work) { return (T)host.Invoke(work); }
    internal static void Run(Action work) { host.Invoke(work); }
    /// <summary>A new dashboard with its window handle, as RunDesktop makes it.</summary>
    internal static Form NewApp() { return Run(delegate { Form app = (Form)Activator.CreateInstance(App, true); IntPtr handle = app.Handle; return app; }); }
    internal static object Get(object target, string name) { return Field(target, name).GetValue(target); }
    internal static void Set(object target, string name, object value) { Field(target, name).SetValue(target, value); }
    internal static string Text(object target, string name) { return Run(delegate { return ((Control)Get(target, name)).Text; }); }
    /// <summary>Calls a private method on the UI thread; a task it returns is waited for here while the UI thread runs its continuations.</summary>
    internal static object Call(object target, string name, params object[] args)
    {
        object result = Run(delegate { return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); });
        Task task = result as Task;
        if (task == null) return result;
        Assert.True(task.Wait(20000), name + " did not finish");
        PropertyInfo value = task.GetType().GetProperty("Result");
        return value == null ? null : value.GetValue(task);
    }
    internal static T Wait<T>(Task<T> task) { Assert.True(task.Wait(20000), "The request did not finish"); return task.Result; }
    internal static void Until(Func<bool> condition, string what)
    {
        for (int i = 0; i < 200; i++) { if (Run(condition)) return; Thread.Sleep(100); }
        Assert.Fail("Timed out waiting for " + what);
    }
    internal static string Profile { get { return (string)App.GetField("Profile", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); } }
    /// <summary>Creates an account on the stand-in and signs in to it on a new dashboard.</summary>
    internal static Form SignedIn(string email)
    {
        Form app = NewApp();
        Assert.StartsWith("Check your email", (string)Call(app, "UpdateAccount", "signup", email, "first-password"));
        Assert.Null(Call(app, "UpdateAccount", "signin", email, "first-password"));
        return app;
    }
    private static FieldInfo Field(object target, string name)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return field;
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }
}
