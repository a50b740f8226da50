// Stand-in for the Unity engine's playable graph: it only reports when a clip starts playing on an
// animator and when the graph that plays it is destroyed.
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        GameTime
    }

    public struct PlayableGraph
    {
        internal sealed class State
        {
            internal Animator animator;
            internal AnimationClip clip;
            internal bool playing;
            internal bool destroyed;
        }

        internal State state;

        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State() };

        public void SetTimeUpdateMode(DirectorUpdateMode mode)
        {
        }

        public bool IsValid() => state != null && !state.destroyed;

        public void Play()
        {
            state.playing = true;
            Report("starts");
        }

        /// <summary>
        /// Evaluate, SetTime, SetSpeed and SetTimeUpdateMode have no effect here, whereas Unity's
        /// Evaluate advances the graph by deltaTime.
        /// </summary>
        public void Evaluate(float deltaTime)
        {
        }

        public void Destroy()
        {
            if (state.playing)
                Report("stops");
            state.playing = false;
            state.destroyed = true;
        }

        private void Report(string what)
        {
            if (state.clip && state.animator)
                Time.Report($"{state.animator.name}: clip {state.clip.name} {what}");
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationPlayableOutput
    {
        private Playables.PlayableGraph graph;
        private Animator animator;

        public static AnimationPlayableOutput Create(Playables.PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { graph = graph, animator = target };

        public void SetSourcePlayable(AnimationClipPlayable source)
        {
            graph.state.animator = animator;
            graph.state.clip = source.clip;
        }
    }

    public struct AnimationClipPlayable
    {
        internal AnimationClip clip;

        public static AnimationClipPlayable Create(Playables.PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { clip = clip };

        public void SetTime(double time)
        {
        }

        public void SetSpeed(double speed)
        {
        }
    }
}
