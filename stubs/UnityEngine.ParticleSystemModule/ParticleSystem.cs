// Stand-in for the Unity engine's particle system: nothing is drawn; starting and stopping the
// emission is reported on the game clock's list of what a player sees and hears.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        private bool playing;

        public void Play(bool withChildren)
        {
            playing = true;
            Time.Report($"{gameObject.name}: particles start");
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (playing)
                Time.Report($"{gameObject.name}: particles stop");
            playing = false;
        }

        public void Clear(bool withChildren)
        {
        }
    }
}
