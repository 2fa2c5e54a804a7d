// Stand-in for UnityThreading: a main-thread dispatcher run by a hidden behaviour, and worker threads.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace UnityThreading
{
    /// <summary>Thread-safe queue of actions, run in order by the helper's Update on the main thread.</summary>
    public class Dispatcher
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public void Dispatch(Action action)
        {
            queue.Enqueue(action);
        }

        internal void ProcessQueue()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out Action action); n--) action();
        }
    }

    public class UnityThreadHelper : MonoBehaviour
    {
        private static UnityThreadHelper instance;
        private readonly Dispatcher dispatcher = new Dispatcher();

        /// <summary>Creates, once, the hidden GameObject whose Update runs the dispatcher's queue.</summary>
        public static void EnsureHelper()
        {
            lock (typeof(UnityThreadHelper))
            {
                if (instance != null && !instance.gameObject.destroyed) return;
                GameObject go = new GameObject("[UnityThreadHelper]");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<UnityThreadHelper>();
            }
        }

        public static Dispatcher Dispatcher
        {
            get
            {
                EnsureHelper();
                return instance.dispatcher;
            }
        }

        void Update()
        {
            dispatcher.ProcessQueue();
        }

        public static ActionThread CreateThread(Action action)
        {
            return CreateThread(thread => action(), true);
        }

        public static ActionThread CreateThread(Action<ActionThread> action, bool autoStartThread)
        {
            ActionThread thread = new ActionThread(action);
            if (autoStartThread) thread.Start();
            return thread;
        }
    }

    /// <summary>
    /// A background thread. .NET has no Thread.Abort: Exit and Abort interrupt the thread, asking
    /// it to end, without killing it.
    /// </summary>
    public class ActionThread : IDisposable
    {
        private readonly Thread thread;

        public ActionThread(Action<ActionThread> action)
        {
            thread = new Thread(() =>
            {
                try
                {
                    action(this);
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e);
                }
            }) { IsBackground = true };
        }

        public System.Threading.ThreadPriority Priority
        {
            get { return thread.Priority; }
            set { thread.Priority = value; }
        }

        public void Start()
        {
            thread.Start();
        }

        public void Exit()
        {
            Abort();
        }

        public void Abort()
        {
            if (thread.IsAlive) thread.Interrupt();
        }

        /// <summary>Asks the thread to end and waits at most that long for it.</summary>
        public void AbortWaitForSeconds(float seconds)
        {
            Abort();
            if (thread.IsAlive) thread.Join(TimeSpan.FromSeconds(seconds));
        }

        public void Dispose()
        {
        }
    }
}
