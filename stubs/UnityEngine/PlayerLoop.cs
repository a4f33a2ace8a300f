// A stand-in of the Unity engine for running the game here (not Unity itself): the player loop
// (Awake/OnEnable/Start/Update/coroutines/LateUpdate/OnGUI), coroutines and their yield
// instructions, destruction and quitting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneCheck;
        internal bool finished;
        public bool isDone { get { if (!finished && doneCheck != null && doneCheck()) Finish(); return finished; } }
        /// <summary>
        /// Jumps from 0 to 1 here, whereas Unity reports values in between while the operation
        /// runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        Action<AsyncOperation> completedHandlers;
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            var h = completedHandlers; completedHandlers = null;
            h?.Invoke(this);
        }
    }

    /// <summary>A running coroutine: a stack of enumerators (a yielded enumerator runs nested) and
    /// what it waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { Frame, Seconds, EndOfFrame, Routine, Async }
        internal readonly MonoBehaviour owner;
        readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal bool done;
        Wait wait;
        int waitFrame;
        double until;
        Coroutine waitRoutine;
        AsyncOperation waitAsync;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Add(routine); }
        internal bool WaitsForEndOfFrame => !done && wait == Wait.EndOfFrame;

        internal void Stop()
        {
            if (done) return;
            done = true;
            stack.Clear();
            owner?.standInRoutines.Remove(this);
        }

        internal bool Ready(int frame)
        {
            if (done) return false;
            switch (wait)
            {
                case Wait.Frame: return frame > waitFrame;
                case Wait.Seconds: return frame > waitFrame && Time.timeAsDouble >= until;
                case Wait.Routine: return waitRoutine.done;
                case Wait.Async: return waitAsync.isDone;
                default: return false;
            }
        }

        internal void Step()
        {
            while (!done)
            {
                var top = stack[stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more)
                {
                    stack.RemoveAt(stack.Count - 1);
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                waitFrame = PlayerLoop.frame;
                switch (top.Current)
                {
                    case null: wait = Wait.Frame; return;
                    case WaitForSeconds s: wait = Wait.Seconds; until = Time.timeAsDouble + s.seconds; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; return;
                    case Coroutine c:
                        if (c.done) continue;
                        wait = Wait.Routine; waitRoutine = c; return;
                    case AsyncOperation op:
                        if (op.isDone) { wait = Wait.Frame; return; }
                        wait = Wait.Async; waitAsync = op; return;
                    case IEnumerator nested: stack.Add(nested); continue;
                    default: wait = Wait.Frame; return;
                }
            }
        }
    }

    /// <summary>The loop that drives behaviours frame by frame; the host entry runs it.</summary>
    internal static class PlayerLoop
    {
        internal sealed class Messages
        {
            public Action Awake, OnEnable, OnDisable, Update, LateUpdate, FixedUpdate, OnGUI, OnDestroy, OnApplicationQuit;
            public Func<object> Start;
            public Action<bool> OnApplicationPause, OnApplicationFocus;
        }

        internal static int frame;
        internal static bool quitRequested, hasQuit;
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<MonoBehaviour, (int order, long seq)> orderOf = new Dictionary<MonoBehaviour, (int, long)>();
        static long sequence;
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly List<(Object target, double at)> pendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<Type, MethodInfo[]> methodCache = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] messageNames = { "Awake", "OnEnable", "OnDisable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnDestroy", "OnApplicationQuit", "OnApplicationPause", "OnApplicationFocus" };

        internal static IReadOnlyList<GameObject> GameObjects => gameObjects.ToArray();

        internal static void Reset()
        {
            foreach (var go in gameObjects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            gameObjects.Clear(); behaviours.Clear(); tickers.Clear(); orderOf.Clear(); running.Clear(); pendingDestroy.Clear();
            frame = 0; quitRequested = hasQuit = false;
        }

        static readonly List<Component> tickers = new List<Component>();
        internal static void AddTicker(Component c) { if (!tickers.Contains(c)) tickers.Add(c); }

        internal static void Register(GameObject go) { if (!go.inScene) { go.inScene = true; gameObjects.Add(go); } }
        internal static void Register(Component c)
        {
            if (!(c is MonoBehaviour mb) || orderOf.ContainsKey(mb)) return;
            mb.standInMessages = BuildMessages(mb);
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            var key = (attr != null ? attr.order : 0, sequence++);
            orderOf[mb] = key;
            int i = behaviours.Count;
            while (i > 0 && orderOf[behaviours[i - 1]].order > key.Item1) i--;
            behaviours.Insert(i, mb);
        }

        static Messages BuildMessages(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (!methodCache.TryGetValue(type, out var methods))
            {
                methods = new MethodInfo[messageNames.Length];
                for (int i = 0; i < messageNames.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                        methods[i] = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.Name == messageNames[i] && m.GetParameters().Length == (i >= 10 ? 1 : 0) && !m.IsGenericMethodDefinition);
                methodCache[type] = methods;
            }
            Action A(int i) { return methods[i] == null ? null : (Action)(() => methods[i].Invoke(mb, null)); }
            var start = methods[3];
            return new Messages
            {
                Awake = A(0), OnEnable = A(1), OnDisable = A(2), Update = A(4), LateUpdate = A(5), FixedUpdate = A(6), OnGUI = A(7), OnDestroy = A(8), OnApplicationQuit = A(9),
                Start = start == null ? null : (Func<object>)(() => start.Invoke(mb, null)),
                OnApplicationPause = methods[10] == null ? null : (Action<bool>)(b => methods[10].Invoke(mb, new object[] { b })),
                OnApplicationFocus = methods[11] == null ? null : (Action<bool>)(b => methods[11].Invoke(mb, new object[] { b })),
            };
        }

        internal static void Call(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.standInAwoken || !mb.gameObject.activeInHierarchy) return;
            mb.standInAwoken = true;
            Call(mb.standInMessages.Awake);
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy && !mb.standInEnabled)
            {
                mb.standInEnabled = true;
                Call(mb.standInMessages.OnEnable);
            }
        }

        internal static void EnabledChanged(Behaviour b, bool was)
        {
            if (!(b is MonoBehaviour mb) || !mb.standInAwoken || mb.destroyed) return;
            bool now = mb.isActiveAndEnabled;
            if (now && !was && !mb.standInEnabled) { mb.standInEnabled = true; Call(mb.standInMessages.OnEnable); }
            else if (!now && was && mb.standInEnabled) { mb.standInEnabled = false; Call(mb.standInMessages.OnDisable); }
        }

        internal static List<(GameObject go, bool active)> ActiveStates(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t) { list.Add((t.gameObject, t.gameObject.activeInHierarchy)); foreach (var c in t.children) Walk(c); }
            Walk(root.transform);
            return list;
        }

        internal static void ApplyActiveChanges(List<(GameObject go, bool active)> before)
        {
            foreach (var (go, was) in before)
            {
                if (go.destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (now)
                    {
                        if (!mb.standInAwoken) Awaken(mb);
                        else if (mb.enabled && !mb.standInEnabled) { mb.standInEnabled = true; Call(mb.standInMessages.OnEnable); }
                    }
                    else
                    {
                        if (mb.standInEnabled) { mb.standInEnabled = false; Call(mb.standInMessages.OnDisable); }
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be standInStarted because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            owner.standInRoutines.Add(c);
            running.Add(c);
            c.Step();
            return c;
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroy.Add((target, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        static void ProcessDestroys()
        {
            if (pendingDestroy.Count == 0) return;
            double now = Time.timeAsDouble;
            var due = pendingDestroy.Where(p => p.at <= now).ToList();
            pendingDestroy.RemoveAll(p => p.at <= now);
            foreach (var (target, _) in due) if (target != null) DestroyNow(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                var all = new List<GameObject>();
                void Walk(Transform t) { all.Add(t.gameObject); foreach (var c in t.children) Walk(c); }
                Walk(go.transform);
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.standInEnabled) { mb.standInEnabled = false; Call(mb.standInMessages.OnDisable); }
                foreach (var g in all)
                {
                    foreach (var c in g.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
                    g.transform.destroyed = true;
                    g.destroyed = true;
                    gameObjects.Remove(g);
                }
                go.transform.DetachForDestroy();
            }
            else if (target is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (target is Component comp) DestroyComponent(comp);
            else target.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.standInEnabled) { mb.standInEnabled = false; Call(mb.standInMessages.OnDisable); }
                if (mb.standInAwoken) Call(mb.standInMessages.OnDestroy);
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
                orderOf.Remove(mb);
            }
            c.destroyed = true;
            c.gameObject?.components.Remove(c);
        }

        static bool Live(MonoBehaviour mb) { return !mb.destroyed && mb.isActiveAndEnabled; }

        /// <summary>One frame of the loop.</summary>
        internal static void Frame()
        {
            if (hasQuit) return;
            frame++;
            // No fixed-timestep phase runs in this frame, so FixedUpdate is looked up but not
            // called here, whereas Unity calls it on its fixed timestep.
            Time.Advance(frame);
            Networking.UnityWebRequest.AwaitInFlight();
            InputSystem.InputRuntime.BeginFrame(frame);

            // Start runs before a behaviour's first Update (also for behaviours added by a Start).
            for (int pass = 0; pass < 8; pass++)
            {
                var pending = behaviours.Where(b => !b.standInStarted && Live(b)).ToArray();
                if (pending.Length == 0) break;
                foreach (var b in pending)
                {
                    if (b.standInStarted || !Live(b)) continue;
                    b.standInStarted = true;
                    if (b.standInMessages.Start == null) continue;
                    object r = null;
                    Call(() => r = b.standInMessages.Start());
                    if (r is IEnumerator e && Live(b)) StartCoroutine(b, e);
                }
            }
            foreach (var b in behaviours.ToArray()) if (b.standInStarted && Live(b)) Call(b.standInMessages.Update);
            ProcessDestroys();

            foreach (var c in running.ToArray()) if (c.Ready(frame)) c.Step();
            running.RemoveAll(c => c.done);
            ProcessDestroys();

            foreach (var b in behaviours.ToArray()) if (b.standInStarted && Live(b)) Call(b.standInMessages.LateUpdate);
            tickers.RemoveAll(t => t.destroyed);
            foreach (var t in tickers.ToArray()) if (!t.destroyed && t.gameObject.activeInHierarchy) Call(t.StandInTick);
            ProcessDestroys();

            Rendering.RenderPipelineManager.RenderCameras();
            GUI.RunFrame(behaviours.Where(b => b.standInStarted && b.standInMessages.OnGUI != null).ToArray());
            ProcessDestroys();

            foreach (var c in running.ToArray()) if (c.WaitsForEndOfFrame) c.Step();
            running.RemoveAll(c => c.done);
            ProcessDestroys();

            if (quitRequested) Quit();
        }

        static void Quit()
        {
            quitRequested = false;
            if (!Application.AllowQuit()) return;
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.standInAwoken) Call(b.standInMessages.OnApplicationQuit);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (var go in gameObjects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            hasQuit = true;
        }

        internal static void SendPause(bool paused) { foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.standInAwoken && b.standInMessages.OnApplicationPause != null) Call(() => b.standInMessages.OnApplicationPause(paused)); }

        /// <summary>Runs the methods marked [RuntimeInitializeOnLoadMethod] of the given load type.</summary>
        internal static void RunInitializers(IEnumerable<Assembly> assemblies, bool beforeScene)
        {
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || m.GetParameters().Length != 0) continue;
                        // The four early load types run together in one pass, in assembly and type
                        // order, whereas Unity runs them as separate phases one after another.
                        bool early = a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad || a.loadType == RuntimeInitializeLoadType.SubsystemRegistration
                            || a.loadType == RuntimeInitializeLoadType.AfterAssembliesLoaded || a.loadType == RuntimeInitializeLoadType.BeforeSplashScreen;
                        if (early == beforeScene) Call(() => m.Invoke(null, null));
                    }
            }
        }
    }
}
