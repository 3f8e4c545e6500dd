// Stand-in for Behaviour, MonoBehaviour and coroutines (not the real ones): message methods found by reflection, coroutines stepped per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Behaviour : Component
{
    private bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            bool was = isActiveAndEnabled;
            _enabled = value;
            if (this is MonoBehaviour mb && was != isActiveAndEnabled) mb.EnabledChanged(!was);
        }
    }
    public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] private bool _awoken, _started;

    private static readonly string[] Messages = { "Awake", "Start", "Update", "FixedUpdate", "LateUpdate", "OnDestroy" };
    private static readonly Dictionary<Type, MethodInfo[]> _messages = new Dictionary<Type, MethodInfo[]>();

    private MethodInfo Message(int index)
    {
        Type type = GetType();
        if (!_messages.TryGetValue(type, out MethodInfo[] found))
        {
            found = new MethodInfo[Messages.Length];
            for (int i = 0; i < Messages.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(Messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            _messages[type] = found;
        }
        return found[index];
    }

    private void Send(int index)
    {
        MethodInfo m = Message(index);
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
    }

    internal void Awaken()
    {
        if (_awoken || _destroyed) return;
        _awoken = true;
        Send(0);
    }

    /// <summary>
    /// Only wakes the behaviour. Unlike Unity, this stub never sends OnEnable or OnDisable, here or
    /// in ActivationChanged.
    /// </summary>
    internal void EnabledChanged(bool nowOn)
    {
        if (!_awoken && nowOn) Awaken();
    }

    internal static void ActivationChanged(IEnumerable<Behaviour> all, List<Behaviour> activeBefore)
    {
        foreach (Behaviour b in all)
        {
            if (!(b is MonoBehaviour mb) || mb._destroyed) continue;
            bool was = activeBefore.Contains(b), now = b.gameObject.activeInHierarchy;
            if (was == now) continue;
            if (now && !mb._awoken) mb.Awaken();
        }
    }

    internal override void OnDestroying()
    {
        if (_awoken) Send(5);
        StopAllCoroutines();
    }

    // One engine phase: 0 Update, 1 FixedUpdate, 2 LateUpdate on active, enabled behaviours.
    internal static void RunPhase(int phase)
    {
        foreach (MonoBehaviour mb in Object.Live<MonoBehaviour>(false).ToList())
        {
            if (mb._destroyed || !mb.isActiveAndEnabled) continue;
            if (!mb._awoken) mb.Awaken();
            if (!mb._started) { mb._started = true; mb.Send(1); }
            if (!mb._destroyed && mb.isActiveAndEnabled) mb.Send(2 + phase);
        }
    }

    // ---- coroutines ----
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        var c = new Coroutine(this, routine);
        Coroutine.Running.Add(c);
        c.Advance();
        return c;
    }
    public void StopAllCoroutines() { foreach (Coroutine c in Coroutine.Running.Where(c => c.Owner == this).ToList()) c.Stop(); }
}

// A running coroutine: each yield waits one frame.
public sealed class Coroutine
{
    internal static readonly List<Coroutine> Running = new List<Coroutine>();

    internal readonly MonoBehaviour Owner;
    private readonly IEnumerator _routine;
    private int _yieldFrame;
    internal bool Done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _routine = routine; }

    internal void Stop() { Done = true; Running.Remove(this); }

    private bool Ready() => Time.frameCount > _yieldFrame;

    internal void Advance()
    {
        if (Done) return;
        bool more;
        // The value the routine yields is never read, so WaitForSeconds, WaitForEndOfFrame or a
        // nested Coroutine each wait one frame, where Unity would honour them.
        try { more = _routine.MoveNext(); }
        catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
        if (!more) { Stop(); return; }
        _yieldFrame = Time.frameCount;
    }

    internal static void StepAll()
    {
        foreach (Coroutine c in Running.ToList())
        {
            if (c.Done) continue;
            if (Object.IsNull(c.Owner) || !c.Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
            if (c.Ready()) c.Advance();
        }
    }
}
