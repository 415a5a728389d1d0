/*
 * Loads image previews in the background for any Image that has the attached Path set, and shows
 * the result only if it is still current. Each Image gets one lifecycle State, which its Loaded,
 * Unloaded and Path-change handlers and the Realize/Recycle calls all share. A load runs if the
 * image is loaded or has been marked realized. Stop raises the generation counter, and each load
 * keeps the generation it started with, so a load that finishes late is dropped.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IconChanger2026.UiPreview;

public static class AsyncIconPreview
{
    public static readonly DependencyProperty PathProperty = DependencyProperty.RegisterAttached("Path",typeof(string),typeof(AsyncIconPreview),new PropertyMetadata(null, PathChanged));
    /// <summary>
    /// A ConditionalWeakTable keeps the State without keeping the Image alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, State> States = [];

    private sealed class State
    {
        public CancellationTokenSource? Cancellation;
        public int Generation;
        public bool Realized;
    }

    public static string? GetPath(DependencyObject value)
        => (string?)value.GetValue(PathProperty);

    /// <summary>
    /// Creates the state before SetValue because PathChanged fires only when the value changes, and
    /// setting an unchanged path would otherwise leave no handlers attached.
    /// </summary>
    public static void SetPath(DependencyObject value, string? path)
    {
        if (value is Image image)
        {
            EnsureState(image);
        }

        value.SetValue(PathProperty, path);
    }

    public static void Realize(Image image)
    {
        State state = EnsureState(image);
        state.Realized = true;
        Begin(image, state);
    }

    /// <summary>
    /// If a path was set, ClearValue raises PathChanged, which stops the load. Realized is already
    /// false at that point, so no new load begins.
    /// </summary>
    public static void Recycle(Image image)
    {
        State state = EnsureState(image);
        state.Realized = false;
        image.ClearValue(PathProperty);
        Stop(image, state);
    }

    internal static string Describe(Image image)
        => States.TryGetValue(image, out State? state)
            ? $"state={state.Generation}; pending={state.Cancellation != null}; decodes={PreviewBitmapCache.Decodes}; failures={PreviewBitmapCache.Failures}"
            : "No lifecycle state";

    private static State EnsureState(Image image)
    {
        // The handlers are attached once per Image, when its state is first made.
        if (!States.TryGetValue(image, out State? state))
        {
            state = new State();
            States.Add(image, state);
            image.Loaded += (_, _) => Begin(image, state);
            // The check runs later through the dispatcher queue, so an image that is unloaded and
            // loaded again in the same pass keeps its load.
            image.Unloaded += (_, _) => image.DispatcherQueue.TryEnqueue(() =>
            {
                if (!image.IsLoaded && !state.Realized)
                {
                    Stop(image, state);
                }
            });
        }

        return state;
    }

    private static void PathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not Image image)
        {
            return;
        }

        State state = EnsureState(image);
        Stop(image, state);
        if (image.IsLoaded || state.Realized)
        {
            Begin(image, state);
        }
    }

    private static void Stop(Image image, State state)
    {
        state.Generation++;
        state.Cancellation?.Cancel();
        state.Cancellation?.Dispose();
        state.Cancellation = null;

        try
        {
            image.Source = null;
        }
        catch (Exception ex)
        {
            PreviewDiagnostics.Record("preview-unload", ex);
        }
    }

    private static void Begin(Image image, State state)
    {
        // Stop runs first so the new load keeps the raised generation. For example, a load started
        // at generation 3 is pending and the path changes. Two Stops raise the count to 5. When
        // the old load finishes, 3 does not equal 5, so its result is dropped.
        Stop(image, state);
        string? path = GetPath(image);

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var source = new CancellationTokenSource();
        state.Cancellation = source;
        // The task is not awaited, so LoadAndSet handles its own errors.
        _ = LoadAndSet(image, state, path, state.Generation, source.Token);
    }

    private static async Task LoadAndSet(Image image, State state, string path, int generation, CancellationToken token)
    {
        try
        {
            var bitmap = await PreviewBitmapCache.Load(path, token);

            if (!token.IsCancellationRequested && (image.IsLoaded || state.Realized) && state.Generation == generation)
            {
                image.Source = bitmap;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            PreviewDiagnostics.Record("tile-preview", ex);
        }
    }
}
