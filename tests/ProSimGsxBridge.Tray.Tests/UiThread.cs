[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProSimGsxBridge.Tray.Tests;

/// <summary>
/// Runs a test body on its own STA thread inside a WinForms message loop, with a shown Form as the
/// owner and a WindowsFormsSynchronizationContext, as the program's UI thread has.
/// </summary>
public static class UiThread
{
    public static void Run(Func<Form, Task> body, int timeoutSeconds = 60)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            using var form = new Form { Text = "Test owner", ShowInTaskbar = false };
            form.Shown += async (_, _) =>
            {
                try { await body(form).WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)); }
                catch (Exception exception) { failure = exception; }
                finally { Application.ExitThread(); }
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// Runs an application context's message loop on its own STA thread, as Program does, with the
    /// test body queued into it. The loop ends when the body ends or the context exits.
    /// </summary>
    public static void RunContext<T>(Func<T> create, Func<T, Task> body, int timeoutSeconds = 90) where T : ApplicationContext
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using var context = create();
            SynchronizationContext.Current!.Post(async _ =>
            {
                try { await body(context).WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)); }
                catch (Exception exception) { failure = exception; }
                finally { context.ExitThread(); }
            }, null);
            Application.Run(context);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>Polls on the UI thread, so the message loop keeps running while it waits.</summary>
    public static async Task Until(Func<bool> condition, int timeoutSeconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();
}
