// Stand-in for the engine's player (UnityEngine): the frame loop, coroutines, quitting and input typed at the terminal.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames about 60 times a second: typed commands, Start for new behaviours, Update on
    /// active ones, then coroutines, then the end of the frame.
    /// </summary>
    public static class Player
    {
        internal static readonly object sync = new object();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static int frame;
        internal static bool quitRequested;
        private static readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();

        /// <summary>Runs frames until Application.Quit, reading commands from standard input.</summary>
        public static void Run()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) input.Enqueue(line);
            }) { IsBackground = true }.Start();
            while (true) Frame();
        }

        /// <summary>Runs frames until done holds or the time is up; true when done holds.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Frame();
            }
            return true;
        }

        /// <summary>Destroys every scene object, so a new scene can be built.</summary>
        public static void Clear()
        {
            lock (sync)
            {
                // Since DontDestroyOnLoad does nothing in this stub, objects marked with it are
                // destroyed here too.
                foreach (GameObject root in GameObject.roots.ToArray()) Object.Destroy(root);
                coroutines.Clear();
            }
        }

        private static void Frame()
        {
            float start = (float)clock.Elapsed.TotalSeconds;
            lock (sync)
            {
                frame++;
                while (input.TryDequeue(out string line)) Command(line);
                MonoBehaviour[] behaviours = Active();
                foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
                {
                    b.started = true;
                    b.Send("Start");
                }
                foreach (MonoBehaviour b in behaviours.Where(b => b.gameObject.activeInHierarchy)) b.Send("Update");
                foreach (Coroutine co in coroutines.ToArray().Where(c => !(c.routine.Current is WaitForEndOfFrame) && Ready(c))) Resume(co);
                foreach (Coroutine co in coroutines.ToArray().Where(c => c.routine.Current is WaitForEndOfFrame)) Resume(co);
                if (quitRequested)
                {
                    foreach (MonoBehaviour b in Active()) b.Send("OnApplicationQuit");
                    // Unity destroys the scene on quit, sending OnDisable and OnDestroy; this stub
                    // exits right after OnApplicationQuit.
                    Environment.Exit(0);
                }
            }
            int wait = 16 - (int)((clock.Elapsed.TotalSeconds - start) * 1000);
            if (wait > 0) Thread.Sleep(wait);
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds - start;
        }

        private static MonoBehaviour[] Active()
        {
            return GameObject.All().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
        }

        private static bool Ready(Coroutine co)
        {
            object wait = co.routine.Current;
            if (co.frame == frame) return false;
            // Wall-clock time, where Unity's WaitForSeconds uses scaled time.
            if (wait is WaitForSeconds) return clock.Elapsed.TotalSeconds >= co.resumeAt;
            if (wait is WaitUntil until) return until.predicate();
            if (wait is AsyncOperation op) return op.isDone;
            // Anything else, including null, a Coroutine or an IEnumerator, resumes on the next
            // frame; Unity waits for a yielded Coroutine or IEnumerator to finish.
            return true;
        }

        private static void Resume(Coroutine co)
        {
            if (!coroutines.Contains(co)) return;
            if (!Step(co)) coroutines.Remove(co);
        }

        /// <summary>Runs the coroutine to its next yield; false when it has ended or thrown.</summary>
        internal static bool Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
            co.frame = frame;
            if (co.routine.Current is WaitForSeconds w) co.resumeAt = (float)clock.Elapsed.TotalSeconds + w.seconds;
            return true;
        }

        /// <summary>
        /// One typed command: click NAME, enter NAME, exit NAME (pointer events to the active
        /// GameObject NAME, click also invokes its Button) or show (the active hierarchy).
        /// </summary>
        public static void Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            lock (sync)
            {
                if (words[0] == "show")
                {
                    foreach (GameObject root in GameObject.roots.ToArray()) Show(root, 0);
                    return;
                }
                if (words[0] == string.Empty) return;
                if (words.Length < 2 || !new[] { "click", "enter", "exit" }.Contains(words[0]))
                {
                    Console.WriteLine("unknown command: " + line + " (click NAME, enter NAME, exit NAME, show)");
                    return;
                }
                GameObject go = GameObject.Find(words[1]);
                if (go == null)
                {
                    Console.WriteLine("no active GameObject named " + words[1]);
                    return;
                }
                PointerEventData ev = new PointerEventData();
                try
                {
                    if (words[0] == "enter") foreach (IPointerEnterHandler h in go.components.OfType<IPointerEnterHandler>().ToArray()) h.OnPointerEnter(ev);
                    if (words[0] == "exit") foreach (IPointerExitHandler h in go.components.OfType<IPointerExitHandler>().ToArray()) h.OnPointerExit(ev);
                    if (words[0] != "click") return;
                    foreach (IPointerDownHandler h in go.components.OfType<IPointerDownHandler>().ToArray()) h.OnPointerDown(ev);
                    foreach (IPointerUpHandler h in go.components.OfType<IPointerUpHandler>().ToArray()) h.OnPointerUp(ev);
                    Button button = go.GetComponent<Button>();
                    if (button != null) button.onClick.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        private static void Show(GameObject go, int depth)
        {
            if (!go.activeSelf) return;
            string line = new string(' ', depth * 2) + go.name;
            foreach (Component c in go.components)
            {
                if (c is Text t) line += " \"" + t.text + "\"";
                if (c is Slider s) line += " slider " + s.value.ToString("0.00");
                if (c is Image i && i.sprite != null) line += " [" + i.sprite.name + "]";
            }
            Console.WriteLine(line);
            foreach (GameObject child in go.children.ToArray()) Show(child, depth + 1);
        }
    }
}
