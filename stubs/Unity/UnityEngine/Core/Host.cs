// Stand-in for the Unity player loop (stand-in only): starts the game's assemblies, steps frames, quits.
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        // True from Start until the run quits or is reset.
        public static bool Running { get; private set; }

        // Application.Quit was called; the current frame still finishes.
        public static bool QuitRequested { get; private set; }

        internal static void RequestQuit() => QuitRequested = true;

        // A fresh world, then the game's [RuntimeInitializeOnLoadMethod] hooks: BeforeSceneLoad, the (empty) scene, AfterSceneLoad.
        public static void Start(params Assembly[] game)
        {
            Reset();
            Running = true;
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            // The scene itself is empty: the game's own start code builds everything.
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // One frame. Returns false once the run has quit.
        public static bool Step(float deltaTime)
        {
            if (!Running) return false;
            Time.BeginFrame(Math.Max(0f, deltaTime));
            TypedInput.NextFrame();
            RunStarts();
            FixedSteps();
            RunStarts();
            SendToLive(m => m.Update);
            World.ResumeCoroutines();
            SendToLive(m => m.LateUpdate);
            Rendering.RenderPipelineManager.RenderFrame();
            Gui();
            World.DestroyDue();
            if (QuitRequested) Shutdown();
            return Running;
        }

        // Start, then frames in real time paced to Application.targetFrameRate (60 when unset), until Quit,
        // with betweenFrames (when given) run before each frame after the first.
        // The first Ctrl+C quits as Application.Quit does; a second one ends the process at once.
        public static void Run(Action betweenFrames, params Assembly[] game)
        {
            bool interrupted = false;
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                if (interrupted) return;
                interrupted = true;
                e.Cancel = true;
                RequestQuit();
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                Start(game);
                var clock = Stopwatch.StartNew();
                double previous = 0.0, deadline = 0.0;
                float delta = 1f / FrameRate();
                while (Step(delta))
                {
                    deadline += 1.0 / FrameRate();
                    double now = clock.Elapsed.TotalSeconds;
                    if (deadline > now) Thread.Sleep(TimeSpan.FromSeconds(deadline - now));
                    else if (now - deadline > 0.25) deadline = now;   // far behind: the lost time is not made up
                    now = clock.Elapsed.TotalSeconds;
                    delta = (float)(now - previous);
                    previous = now;
                    betweenFrames?.Invoke();
                }
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        static int FrameRate() => Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;

        // The first live script of a type in the running scene, for a test that looks into it.
        public static T Find<T>() where T : MonoBehaviour
        {
            foreach (MonoBehaviour script in World.Ordered())
                if (script is T found && found) return found;
            return null;
        }

        // Destroys everything (with OnDisable/OnDestroy) and resets Time and the other engine statics.
        public static void Reset()
        {
            World.Clear();
            Time.Reset();
            Application.Reset();
            Screen.Reset();
            Resources.Reset();
            GameObject.ResetPrimitives();
            TypedInput.Reset();
            GuiHost.Reset();
            Cursor.Reset();
            Physics.Reset();
            QuitRequested = false;
            Running = false;
        }

        static void RunInitializers(Assembly[] game, RuntimeInitializeLoadType when)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly assembly in game)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null) continue;
                    foreach (MethodInfo method in type.GetMethods(flags))
                    {
                        var hook = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (hook == null || hook.loadType != when || method.GetParameters().Length != 0) continue;
                        try
                        {
                            method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
            }
        }

        // Start (a coroutine when it returns IEnumerator) for every live script that hasn't had it, including ones added meanwhile.
        static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour script in World.Ordered())
                {
                    if (script.started || script.destroyed || !script.enabledCalled) continue;
                    script.started = true;
                    any = true;
                    if (World.Send(script, script.messages.Start) is IEnumerator routine && !script.destroyed && script.gameObject.activeInHierarchy)
                        World.StartCoroutine(script, routine);
                }
            }
        }

        // Fixed steps of Time.fixedDeltaTime, each FixedUpdate then physics, until fixed time catches up with frame time.
        static void FixedSteps()
        {
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.frameTime)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    SendToLive(m => m.FixedUpdate);
                    Simulation.Step(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
        }

        // One IMGUI pass a frame: OnGUI to every live script, each from the default GUI state.
        static void Gui()
        {
            GuiHost.BeginPass();
            SendToLive(m => m.OnGUI, GuiHost.BeginScript);
            GuiHost.EndPass();
        }

        // Started, enabled scripts on active objects, by execution order.
        static void SendToLive(Func<World.Messages, MethodInfo> pick, Action before = null)
        {
            foreach (MonoBehaviour script in World.Ordered())
            {
                MethodInfo message = pick(script.messages);
                if (message != null && script.started && script.enabledCalled && !script.destroyed)
                {
                    before?.Invoke();
                    World.Send(script, message);
                }
            }
        }

        // OnApplicationQuit to every script that woke, the prefs saved, then everything destroyed.
        static void Shutdown()
        {
            foreach (MonoBehaviour script in World.Ordered())
            {
                if (script.awoken && !script.destroyed) World.Send(script, script.messages.OnApplicationQuit);
            }
            PlayerPrefs.Save();
            World.Clear();
            Running = false;
        }
    }
}
