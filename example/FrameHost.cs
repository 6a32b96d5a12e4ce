// What both hosts share: the game's frames in real time on one thread, and the work other threads hand to it.
using System.Collections.Concurrent;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Example;

public abstract class FrameHost
{
    public const float FrameSeconds = 1f / 30;

    private readonly ConcurrentQueue<Action> _work = new();

    public World World { get; protected set; }

    // Runs after each frame, on the frame thread.
    public event Action Framed;

    // The game's own frame.
    protected abstract void Step();

    // One frame: what other threads asked for, then the game's frame.
    public void Frame()
    {
        while (_work.TryDequeue(out Action action)) action();
        Step();
        Framed?.Invoke();
    }

    // Frames in real time until stopped.
    public void Run(CancellationToken stop)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 1; !stop.IsCancellationRequested; frame++)
        {
            Frame();
            int ahead = (int)(frame * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
    }

    // Runs the action on the frame thread before the next frame and waits for it (call from other threads).
    public T Do<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        _work.Enqueue(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Do(Action action) => Do(() => { action(); return 0; });

    // Blocks until the game's clock has moved on by the given seconds.
    public void Wait(double seconds)
    {
        double until = Do(() => Time.timeAsDouble) + seconds;
        while (Do(() => Time.timeAsDouble) < until) Thread.Sleep(10);
    }
}
