/*
 * The platform's plumbing, as a phone or Windows would lend it to MAUI: a single-threaded loop
 * that counts the app's async work, a dispatcher on that loop, handlers that mark the window and
 * its pages as shown and finish navigation, and a MauiContext that answers the alert service.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace BriraRo.Host;

/// <summary>
/// The UI thread: runs posted work one item at a time and knows when the app's async void
/// handlers (which report OperationStarted/OperationCompleted) have all ended.
/// </summary>
public class HostLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();
    private int operations;
    private Thread? thread;

    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    public Action<Exception> OnError { get; set; } = _ => { };

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    public override void OperationStarted() => Interlocked.Increment(ref operations);

    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref operations);
        Post(_ => { }, null);
    }

    /// <summary>Runs the action on this loop, then everything it set going, until all has ended.</summary>
    public void Run(Action action)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        thread = Thread.CurrentThread;
        try
        {
            Post(_ => action(), null);
            while (queue.Count > 0 || Volatile.Read(ref operations) > 0)
            {
                if (!queue.TryTake(out var item, IdleTimeout))
                {
                    OnError(new TimeoutException("the app is still busy; giving up waiting"));
                    return;
                }
                try { item.Work(item.State); }
                catch (Exception ex) { OnError(ex); }
            }
        }
        finally
        {
            thread = null;
            SetSynchronizationContext(previous);
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        OperationStarted();
        Task.Delay(delay).ContinueWith(_ => Post(_ => { action(); OperationCompleted(); }, null));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("the host has no timers");

    public IDispatcher? GetForCurrentThread() => this;
}

/// <summary>
/// Handler of the window, of each shown page and of the NavigationPage: it maps no property
/// (nothing is drawn) and finishes each navigation at once, giving the pages of the new stack
/// their handlers so they count as shown.
/// </summary>
public class HostViewHandler : ViewHandler<IView, object>
{
    private static readonly CommandMapper<IView, HostViewHandler> Commands = new()
    {
        ["RequestNavigation"] = (handler, view, arg) =>
        {
            var stack = ((NavigationRequest)arg!).NavigationStack;
            foreach (var page in stack) Attach((VisualElement)page, handler.MauiContext!);
            ((IStackNavigation)view).NavigationFinished(stack);
        },
    };

    public HostViewHandler() : base(new PropertyMapper<IView, HostViewHandler>(), Commands) { }

    protected override object CreatePlatformView() => new();

    public static void Attach(VisualElement element, IMauiContext context)
    {
        if (element.Handler != null) return;
        var handler = new HostViewHandler();
        handler.SetMauiContext(context);
        element.Handler = handler;
    }
}

public class HostWindowHandler : ElementHandler<IWindow, object>
{
    public HostWindowHandler() : base(new PropertyMapper<IWindow, HostWindowHandler>()) { }

    protected override object CreatePlatformElement() => new();
}

/// <summary>The app's services, plus the alert service that MAUI's window looks up by key.</summary>
public class HostMauiContext(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert)
    : IMauiContext, IServiceProvider, IKeyedServiceProvider
{
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public IServiceProvider Services => this;

    public IMauiHandlersFactory Handlers => services.GetRequiredService<IMauiHandlersFactory>();

    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        AlertKey.Equals(serviceKey) && serviceType == alert.GetType() ? alert
        : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");
}
