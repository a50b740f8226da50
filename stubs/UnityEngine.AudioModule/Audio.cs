// Stand-in for the Unity engine's audio: nothing is heard; a source that plays unmuted is reported
// on the game clock's list of what a player sees and hears.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool mute { get; set; }

        /// <summary>A disabled source does not play; a muted one plays unheard.</summary>
        public void Play()
        {
            if (!enabled)
                return;
            playing = true;
            if (!mute)
                Time.Report($"{gameObject.name}: sound plays" + (clip ? $" clip {clip.name}" : ""));
        }

        public void Stop()
        {
            if (playing && !mute)
                Time.Report($"{gameObject.name}: sound stops");
            playing = false;
        }
    }
}
