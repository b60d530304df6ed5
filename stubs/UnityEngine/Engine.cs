// Stand-in for the Unity engine's objects and player loop: behaviours are created, called each frame,
// run their coroutines and get awaited work back on the main thread, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

public class Object
{
    private static int _lastId;
    private readonly int _id = ++_lastId;

    public int GetInstanceID() => _id;

    /// <summary>Unity destroys at the end of the frame; here it is at once, which no caller can tell apart.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            gameObject.Behaviours.ForEach(Destroy);
        }
        else if (obj is MonoBehaviour behaviour && Engine.Behaviours.Remove(behaviour))
        {
            Engine.Call(behaviour, "OnDestroy");
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
}

public class GameObject(string name) : Object
{
    public string name = name;
    internal readonly List<MonoBehaviour> Behaviours = [];

    public T AddComponent<T>() where T : MonoBehaviour, new()
    {
        T behaviour = new() { gameObject = this };
        Behaviours.Add(behaviour);
        Engine.Behaviours.Add(behaviour);
        Engine.Call(behaviour, "Awake");
        return behaviour;
    }
}

public class MonoBehaviour : Component
{
    internal bool Started;
    internal readonly List<IEnumerator> Coroutines = [];

    /// <summary>As in Unity, the routine runs to its first yield at once.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (Engine.Step(routine))
        {
            Coroutines.Add(routine);
        }

        return new Coroutine();
    }
}

public sealed class Coroutine;

public sealed class WaitForSecondsRealtime(float seconds)
{
    internal readonly float Until = Time.unscaledTime + seconds;
}

/// <summary>
/// The player loop that the host drives. Exceptions thrown by behaviours are logged, as Unity logs
/// them, and kept in Errors for the host and tests.
/// </summary>
public static class Engine
{
    internal static readonly List<MonoBehaviour> Behaviours = [];
    private static readonly MainThreadContext Context = new();

    public static List<Exception> Errors { get; } = [];
    public static int FrameCount { get; private set; }

    /// <summary>The context stays set between frames, so awaited work started by the host's own calls also comes back here.</summary>
    public static void RunFrame()
    {
        SynchronizationContext.SetSynchronizationContext(Context);
        FrameCount++;
        Input.NextFrame();
        Context.RunPosted();
        foreach (MonoBehaviour behaviour in Behaviours.ToArray())
        {
            if (!behaviour.Started && Behaviours.Contains(behaviour))
            {
                behaviour.Started = true;
                Call(behaviour, "Start");
            }
        }

        CallAll("Update");
        foreach (MonoBehaviour behaviour in Behaviours.ToArray())
        {
            foreach (IEnumerator routine in behaviour.Coroutines.ToArray())
            {
                if (!(routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.Until) && !Step(routine))
                {
                    behaviour.Coroutines.Remove(routine);
                }
            }
        }

        CallAll("LateUpdate");
        GUI.BeginFrame();
        CallAll("OnGUI");
    }

    /// <summary>Runs frames until no awaited work is pending; gives up when none comes back within 5 s.</summary>
    public static void Settle()
    {
        while (Context.Pending && Context.WaitForPost())
        {
            RunFrame();
        }
    }

    internal static bool Step(IEnumerator routine)
    {
        try
        {
            return routine.MoveNext();
        }
        catch (Exception ex)
        {
            Report(ex);
            return false;
        }
    }

    internal static void Call(MonoBehaviour behaviour, string message)
    {
        try
        {
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException ex)
        {
            Report(ex.InnerException);
        }
    }

    private static void CallAll(string message)
    {
        foreach (MonoBehaviour behaviour in Behaviours.ToArray())
        {
            if (Behaviours.Contains(behaviour))
            {
                Call(behaviour, message);
            }
        }
    }

    private static void Report(Exception ex)
    {
        Errors.Add(ex);
        Console.Error.WriteLine(ex);
    }

    /// <summary>Like Unity's, it runs posted continuations at the next frame and counts the async void work in flight.</summary>
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly List<(SendOrPostCallback Callback, object State)> _posted = [];
        private int _operations;

        public bool Pending
        {
            get { lock (_posted) return _operations > 0 || _posted.Count > 0; }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_posted)
            {
                _posted.Add((d, state));
                Monitor.PulseAll(_posted);
            }
        }

        public override void OperationStarted()
        {
            lock (_posted) _operations++;
        }

        public override void OperationCompleted()
        {
            lock (_posted) _operations--;
        }

        public bool WaitForPost()
        {
            lock (_posted) return _posted.Count > 0 || Monitor.Wait(_posted, 5000);
        }

        public void RunPosted()
        {
            (SendOrPostCallback Callback, object State)[] batch;
            lock (_posted)
            {
                batch = [.. _posted];
                _posted.Clear();
            }

            foreach (var (callback, state) in batch)
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    Report(ex);
                }
            }
        }
    }
}
