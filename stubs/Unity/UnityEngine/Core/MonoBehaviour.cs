// Stand-in for UnityEngine.MonoBehaviour and UnityEngine.Coroutine: scripts whose messages World and Host send.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal World.Messages messages;
        internal long sequence;
        internal bool awoken;
        internal bool started;
        internal bool enabledCalled;    // OnEnable was sent and OnDisable not yet

        // Runs the routine up to its first yield at once; the rest after Update, frame by frame.
        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int resumeFrame;
        internal Coroutine waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
