using System;
using Avalonia.Threading;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Avalonia-backed UI dispatcher used by view models that need to marshal work onto the UI thread.
/// </summary>
public sealed class UiThreadDispatcher
{
    /// <summary>
    /// <c>true</c> when the caller is already on the UI thread.
    /// </summary>
    public bool IsOnUiThread => Dispatcher.UIThread.CheckAccess();

    /// <summary>
    /// Queue <paramref name="action"/> for execution on the UI thread (at default priority).
    /// </summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// Queue <paramref name="action"/> for execution on the UI thread at the specified
    /// <paramref name="priority"/>. Lets hot paths queue at <see cref="DispatcherPriority.Background"/>
    /// so they do not preempt rendering and input.
    /// </summary>
    public void Post(Action action, DispatcherPriority priority) => Dispatcher.UIThread.Post(action, priority);

    /// <summary>
    /// Invoke <paramref name="action"/> on the UI thread and return a task that completes when the
    /// action has finished.
    /// </summary>
    public System.Threading.Tasks.Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
}
