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

    private static readonly string[] Messages = { "Awake", "OnEnable", "Start", "Update", "FixedUpdate", "LateUpdate", "OnDisable", "OnDestroy" };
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
        try { if (m.Invoke(this, null) is IEnumerator e) StartCoroutine(e); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
    }

    internal void Awaken()
    {
        if (_awoken || _destroyed) return;
        _awoken = true;
        Send(0);
        if (isActiveAndEnabled && !_destroyed) Send(1);
    }

    internal void EnabledChanged(bool nowOn)
    {
        if (!_awoken) { if (nowOn) Awaken(); return; }
        Send(nowOn ? 1 : 6);
    }

    internal static void ActivationChanged(IEnumerable<Behaviour> all, List<Behaviour> activeBefore)
    {
        foreach (Behaviour b in all)
        {
            if (!(b is MonoBehaviour mb) || mb._destroyed) continue;
            bool was = activeBefore.Contains(b), now = b.gameObject.activeInHierarchy;
            if (was == now) continue;
            if (now && !mb._awoken) mb.Awaken();
            else if (mb.enabled) mb.Send(now ? 1 : 6);
        }
    }

    internal override void OnDestroying()
    {
        if (isActiveAndEnabled && _awoken) Send(6);
        if (_awoken) Send(7);
        StopAllCoroutines();
    }

    // One engine phase: 0 Update, 1 FixedUpdate, 2 LateUpdate on active, enabled behaviours.
    internal static void RunPhase(int phase)
    {
        foreach (MonoBehaviour mb in Object.Live<MonoBehaviour>(false).ToList())
        {
            if (mb._destroyed || !mb.isActiveAndEnabled) continue;
            if (!mb._awoken) mb.Awaken();
            if (!mb._started) { mb._started = true; mb.Send(2); }
            if (!mb._destroyed && mb.isActiveAndEnabled) mb.Send(3 + phase);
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
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
    public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Coroutine.Running.Where(c => c.Owner == this && c.Root == routine).ToList()) c.Stop(); }
    public void StopAllCoroutines() { foreach (Coroutine c in Coroutine.Running.Where(c => c.Owner == this).ToList()) c.Stop(); }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float _seconds;
    public WaitForSeconds(float seconds) { _seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    private readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting => !_predicate();
}

// A running coroutine: a stack of enumerators and what the top one waits for.
public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> Running = new List<Coroutine>();

    internal readonly MonoBehaviour Owner;
    internal readonly IEnumerator Root;
    private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
    private object _wait;
    private float _resumeAt;
    private int _yieldFrame;
    internal bool Done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Root = routine; _stack.Push(routine); }

    internal void Stop() { Done = true; Running.Remove(this); }

    private bool Ready()
    {
        if (Time.frameCount <= _yieldFrame) return false;
        switch (_wait)
        {
            case WaitForSeconds _: return Time.time >= _resumeAt;
            case Coroutine c: return c.Done;
            case CustomYieldInstruction cy: return !cy.keepWaiting;
            default: return true;
        }
    }

    internal void Advance()
    {
        while (!Done)
        {
            IEnumerator top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
            if (!more)
            {
                _stack.Pop();
                if (_stack.Count == 0) { Stop(); return; }
                continue;
            }
            object cur = top.Current;
            if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { _stack.Push(nested); continue; }
            _wait = cur;
            _yieldFrame = Time.frameCount;
            if (cur is WaitForSeconds ws) _resumeAt = Time.time + ws._seconds;
            return;
        }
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
