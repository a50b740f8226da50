/*
 * Plays a one-shot animation with sound on a dragon statue when it is used, and during the
 * animation it runs a particle effect on a child named Fire_Main. Interact goes through a
 * networked RPC when the ZNetView is valid and plays locally otherwise. PlayAnimation builds a
 * PlayableGraph for the Animator, starts the sound, schedules the fire and schedules teardown
 * after the clip length. The fire runs on a chain of two coroutines, one that waits FireStartDelay
 * and starts the particles and one that stops them after FireDuration, and StopFire cancels both.
 * Particle and audio types are reached only through reflection.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DorleTix
{
    /// <summary>
    /// Uses the same interfaces and proxy arrangement as the dark angel statue, plus fire state;
    /// every timer here counts scaled game time.
    /// </summary>
    public class DragonStatueInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Must match between Register in Awake and InvokeRPC in Interact.
        /// </summary>
        private const string RpcName = "RWS_PlayDragonStatueAnimation";
        private const string InteractionObjectName = "Interaction";
        private const string FireObjectName = "Fire_Main";
        /// <summary>
        /// Seconds from the start of the animation until the fire begins. Example: with a 4 s clip
        /// the fire runs from 1.691 s to 3.441 s.
        /// </summary>
        private const float FireStartDelay = 1.691f;
        /// <summary>
        /// Seconds the particles run before StopFireAfter stops and clears them.
        /// </summary>
        private const float FireDuration = 1.75f;

        /// <summary>
        /// Fallback shared by all instances: the last non-null clip passed to SetAnimationClip.
        /// </summary>
        private static AnimationClip sharedAnimationClip;
        private static UnityEngine.Object sharedSoundAsset;

        private AnimationClip animationClip;
        private UnityEngine.Object soundAsset;
        private Animator animator;
        private ZNetView netView;
        private PlayableGraph playableGraph;
        private Coroutine stopRoutine;
        /// <summary>
        /// Pending StartFireAfter coroutine; the routine clears this handle itself before it calls
        /// PlayFire.
        /// </summary>
        private Coroutine fireStartRoutine;
        /// <summary>
        /// Pending StopFireAfter coroutine; the routine clears this handle itself before it calls
        /// StopFire.
        /// </summary>
        private Coroutine fireRoutine;
        private GameObject activeSoundObject;
        /// <summary>
        /// Held as a Component because the particle type is known only through reflection; null
        /// when no Fire_Main object carries one.
        /// </summary>
        private Component fireParticleSystem;

        /// <summary>
        /// A null clip clears this instance's clip but keeps the shared one, which the instance
        /// then falls back on.
        /// </summary>
        public void SetAnimationClip(AnimationClip clip)
        {
            animationClip = clip;
            if (clip != null)
            {
                sharedAnimationClip = clip;
            }
        }

        public void SetSoundAsset(UnityEngine.Object asset)
        {
            soundAsset = asset;
            if (asset != null)
            {
                sharedSoundAsset = asset;
            }
        }

        /// <summary>
        /// StopFire runs at spawn, so a particle system that plays on awake is stopped and cleared
        /// until the animation calls for it. The RPC handler is registered only when a ZNetView is
        /// present.
        /// </summary>
        private void Awake()
        {
            if (animationClip == null)
            {
                animationClip = sharedAnimationClip;
            }

            if (soundAsset == null)
            {
                soundAsset = sharedSoundAsset;
            }

            netView = GetComponent<ZNetView>();
            animator = ResolveAnimator();
            fireParticleSystem = ResolveFireParticleSystem();
            EnsureInteractionProxy();
            StopFire();

            if (netView != null)
            {
                netView.Register(RpcName, RPC_PlayAnimation);
            }
        }

        public string GetHoverName()
        {
            return "Dragon Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return "Dragon Statue\n[<color=yellow><b>E</b></color>] Animate";
        }

        /// <summary>
        /// Held input and a missing clip both return false; otherwise playback starts and true is
        /// returned. With a valid network view playback goes through the RPC handler, not through
        /// the direct call.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            if (animationClip == null)
            {
                animationClip = sharedAnimationClip;
            }

            if (animationClip == null)
            {
                return false;
            }

            if (netView != null && netView.IsValid())
            {
                netView.InvokeRPC(ZNetView.Everybody, RpcName);
            }
            else
            {
                PlayAnimation();
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void RPC_PlayAnimation(long sender)
        {
            PlayAnimation();
        }

        /// <summary>
        /// StopCurrentAnimation also stops the fire, so a second press restarts animation, sound
        /// and fire from zero instead of overlapping them.
        /// </summary>
        private void PlayAnimation()
        {
            if (animationClip == null)
            {
                animationClip = sharedAnimationClip;
            }

            if (animationClip == null)
            {
                return;
            }

            animator = ResolveAnimator();
            if (animator == null)
            {
                return;
            }

            StopCurrentAnimation();
            playableGraph = PlayableGraph.Create("RWS_DragonStatue_Animation");
            // GameTime advances the graph with scaled game time.
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(playableGraph, "DragonStatueOutput", animator);
            AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(playableGraph, animationClip);
            clipPlayable.SetTime(0.0);
            clipPlayable.SetSpeed(1.0);
            output.SetSourcePlayable(clipPlayable);

            playableGraph.Play();
            // Applies the first frame at once instead of waiting for the next update.
            playableGraph.Evaluate(0f);
            PlaySound();
            ScheduleFire();
            // The stop timer also ends the fire. If the clip is shorter than FireStartDelay, say
            // 1.5 s, the pending start is cancelled and no fire is shown.
            stopRoutine = StartCoroutine(StopAfter(animationClip.length));
        }

        /// <summary>
        /// Cancels any pending start or running fire first, so at most one start timer exists.
        /// </summary>
        private void ScheduleFire()
        {
            StopFire();
            fireStartRoutine = StartCoroutine(StartFireAfter(FireStartDelay));
        }

        /// <summary>
        /// Clearing the handle before PlayFire keeps the StopFire call inside PlayFire from trying
        /// to stop this routine.
        /// </summary>
        private IEnumerator StartFireAfter(float seconds)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, seconds));
            fireStartRoutine = null;
            PlayFire();
        }

        /// <summary>
        /// Looks up the particle system again if none was found earlier, reactivates its object,
        /// and calls Play(true) so child systems start too. Exceptions from the reflected call are
        /// swallowed, and the stop timer starts only if Play returns normally.
        /// </summary>
        private void PlayFire()
        {
            if (fireParticleSystem == null)
            {
                fireParticleSystem = ResolveFireParticleSystem();
            }

            if (fireParticleSystem == null)
            {
                return;
            }

            // Stops and clears anything left over from a previous burst before playing again.
            StopFire();
            if (!fireParticleSystem.gameObject.activeSelf)
            {
                fireParticleSystem.gameObject.SetActive(true);
            }

            Type particleSystemType = fireParticleSystem.GetType();
            MethodInfo playMethod = particleSystemType.GetMethod("Play", new Type[] { typeof(bool) });
            if (playMethod == null)
            {
                return;
            }

            try
            {
                playMethod.Invoke(fireParticleSystem, new object[] { true });
                fireRoutine = StartCoroutine(StopFireAfter(FireDuration));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scans this object and all its descendants, inactive ones included, for objects named
        /// Fire_Main in any case. On each match it first asks for the particle type loaded by
        /// assembly-qualified name, then compares each component's full type name; a match with no
        /// particle component moves the scan on, and null means none was found.
        /// </summary>
        private Component ResolveFireParticleSystem()
        {
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child == null || !string.Equals(child.name, FireObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Type particleSystemType = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule");
                if (particleSystemType != null)
                {
                    Component typedParticleSystem = child.GetComponent(particleSystemType);
                    if (typedParticleSystem != null)
                    {
                        return typedParticleSystem;
                    }
                }

                Component[] components = child.GetComponents<Component>();
                foreach (Component component in components)
                {
                    if (component != null && string.Equals(component.GetType().FullName, "UnityEngine.ParticleSystem", StringComparison.Ordinal))
                    {
                        return component;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clamped to at least 0.05 s. The handle is cleared first so that StopFire does not try to
        /// stop this routine.
        /// </summary>
        private IEnumerator StopFireAfter(float seconds)
        {
            yield return new WaitForSeconds(Mathf.Max(0.05f, seconds));
            fireRoutine = null;
            StopFire();
        }

        /// <summary>
        /// Cancels both fire coroutines. Then, if a particle system is known, it finds a Stop
        /// overload taking a bool and an enum, parses StopEmittingAndClear into that enum, calls it
        /// with children included, and finally calls Clear(true). An exception skips the remaining
        /// steps silently.
        /// </summary>
        private void StopFire()
        {
            if (fireStartRoutine != null)
            {
                StopCoroutine(fireStartRoutine);
                fireStartRoutine = null;
            }

            if (fireRoutine != null)
            {
                StopCoroutine(fireRoutine);
                fireRoutine = null;
            }

            if (fireParticleSystem == null)
            {
                return;
            }

            Type particleSystemType = fireParticleSystem.GetType();
            try
            {
                foreach (MethodInfo method in particleSystemType.GetMethods())
                {
                    if (!string.Equals(method.Name, "Stop", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(bool) && parameters[1].ParameterType.IsEnum)
                    {
                        object behavior = Enum.Parse(parameters[1].ParameterType, "StopEmittingAndClear");
                        method.Invoke(fireParticleSystem, new object[] { true, behavior });
                        break;
                    }
                }

                MethodInfo clear = particleSystemType.GetMethod("Clear", new Type[] { typeof(bool) });
                clear?.Invoke(fireParticleSystem, new object[] { true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows the same two paths as the dark angel statue. A GameObject asset is instantiated
        /// at the statue, unparented and without a timed destroy, and every AudioSource in it is
        /// set to one-shot, full volume and fully 3D with a 1 to 25 m falloff, then played. An
        /// AudioClip gets a new child object with one such source. If the AudioSource type cannot
        /// be loaded, nothing plays.
        /// </summary>
        private void PlaySound()
        {
            if (soundAsset == null)
            {
                soundAsset = sharedSoundAsset;
            }

            if (soundAsset == null)
            {
                return;
            }

            StopCurrentSound();

            Type audioSourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (audioSourceType == null)
            {
                return;
            }

            GameObject soundPrefab = soundAsset as GameObject;
            if (soundPrefab != null)
            {
                activeSoundObject = UnityEngine.Object.Instantiate(soundPrefab, transform.position, Quaternion.identity);
                activeSoundObject.name = "sfx_RWS_Dragon_Statue";
                bool played = false;

                foreach (Transform soundTransform in activeSoundObject.GetComponentsInChildren<Transform>(true))
                {
                    if (soundTransform == null)
                    {
                        continue;
                    }

                    Component soundSource = soundTransform.GetComponent(audioSourceType);
                    if (soundSource == null)
                    {
                        continue;
                    }

                    audioSourceType.GetProperty("playOnAwake")?.SetValue(soundSource, false, null);
                    audioSourceType.GetProperty("loop")?.SetValue(soundSource, false, null);
                    audioSourceType.GetProperty("volume")?.SetValue(soundSource, 1f, null);
                    audioSourceType.GetProperty("spatialBlend")?.SetValue(soundSource, 1f, null);
                    audioSourceType.GetProperty("minDistance")?.SetValue(soundSource, 1f, null);
                    audioSourceType.GetProperty("maxDistance")?.SetValue(soundSource, 25f, null);
                    audioSourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(soundSource, null);
                    played = true;
                }

                // A prefab without any AudioSource is discarded at once.
                if (!played)
                {
                    StopCurrentSound();
                }

                return;
            }

            Type audioClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
            if (audioClipType == null || !audioClipType.IsInstanceOfType(soundAsset))
            {
                return;
            }

            activeSoundObject = new GameObject("sfx_RWS_Dragon_Statue");
            activeSoundObject.transform.position = transform.position;
            // Keeps its world position while parented, so it follows the statue and is destroyed
            // with it.
            activeSoundObject.transform.SetParent(transform, true);

            Component source = activeSoundObject.AddComponent(audioSourceType);
            if (source == null)
            {
                StopCurrentSound();
                return;
            }

            audioSourceType.GetProperty("clip")?.SetValue(source, soundAsset, null);
            audioSourceType.GetProperty("playOnAwake")?.SetValue(source, false, null);
            audioSourceType.GetProperty("loop")?.SetValue(source, false, null);
            audioSourceType.GetProperty("volume")?.SetValue(source, 1f, null);
            audioSourceType.GetProperty("spatialBlend")?.SetValue(source, 1f, null);
            audioSourceType.GetProperty("minDistance")?.SetValue(source, 1f, null);
            audioSourceType.GetProperty("maxDistance")?.SetValue(source, 25f, null);
            audioSourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);

            // Example: a 2.5 s clip is removed 2.6 s later. Without a positive float length the
            // object stays until the next play or OnDestroy.
            float soundLength = GetSoundLength(soundAsset);
            if (soundLength > 0f)
            {
                UnityEngine.Object.Destroy(activeSoundObject, soundLength + 0.1f);
            }
        }

        /// <summary>
        /// Reads a float length property by reflection; returns 0 for null, a missing property or a
        /// non-float value.
        /// </summary>
        private static float GetSoundLength(UnityEngine.Object asset)
        {
            if (asset == null) return 0f;
            object value = asset.GetType().GetProperty("length")?.GetValue(asset, null);
            return value is float ? (float)value : 0f;
        }

        /// <summary>
        /// Unity's null check also counts an object already removed by the timed destroy, so
        /// repeated calls do nothing.
        /// </summary>
        private void StopCurrentSound()
        {
            if (activeSoundObject != null)
            {
                UnityEngine.Object.Destroy(activeSoundObject);
                activeSoundObject = null;
            }
        }

        /// <summary>
        /// Gets or adds the Animator, so it never returns null; AlwaysAnimate keeps the clip
        /// running while the statue is off screen.
        /// </summary>
        private Animator ResolveAnimator()
        {
            Animator statueAnimator = GetComponent<Animator>();
            if (statueAnimator == null)
            {
                statueAnimator = gameObject.AddComponent<Animator>();
            }

            statueAnimator.enabled = true;
            statueAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return statueAnimator;
        }

        /// <summary>
        /// The first descendant other than this object, inactive ones included, named Interaction
        /// in any case, gets this object's layer and a single DragonStatueInteractProxy. With no
        /// such child nothing changes.
        /// </summary>
        private void EnsureInteractionProxy()
        {
            Transform interactionObject = null;
            foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
            {
                if (candidate == null || candidate.gameObject == gameObject)
                {
                    continue;
                }

                if (string.Equals(candidate.name, InteractionObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    interactionObject = candidate;
                    break;
                }
            }

            if (interactionObject == null)
            {
                return;
            }

            interactionObject.gameObject.layer = gameObject.layer;
            if (interactionObject.GetComponent<DragonStatueInteractProxy>() == null)
            {
                interactionObject.gameObject.AddComponent<DragonStatueInteractProxy>();
            }
        }

        /// <summary>
        /// Waits at least 0.05 s, even for a zero-length clip.
        /// </summary>
        private IEnumerator StopAfter(float seconds)
        {
            yield return new WaitForSeconds(Mathf.Max(0.05f, seconds));
            StopCurrentAnimation();
        }

        /// <summary>
        /// Cancels the timer before destroying the graph so an old timer cannot end a newer play,
        /// and ends the fire together with the animation.
        /// </summary>
        private void StopCurrentAnimation()
        {
            if (stopRoutine != null)
            {
                StopCoroutine(stopRoutine);
                stopRoutine = null;
            }

            if (playableGraph.IsValid())
            {
                playableGraph.Destroy();
            }

            StopFire();
        }

        /// <summary>
        /// Destroys the graph, which has to be destroyed explicitly, and the sound object, which in
        /// the prefab path is not a child of the statue.
        /// </summary>
        private void OnDestroy()
        {
            StopCurrentAnimation();
            StopCurrentSound();
        }
    }

    /// <summary>
    /// Forwards every call to the DragonStatueInteract on itself or its nearest parent, looking it
    /// up each time. With no owner it shows the fixed name, returns empty hover text and declines
    /// interaction.
    /// </summary>
    public class DragonStatueInteractProxy : MonoBehaviour, Hoverable, Interactable
    {
        private DragonStatueInteract GetOwner()
        {
            return GetComponentInParent<DragonStatueInteract>();
        }

        public string GetHoverName()
        {
            DragonStatueInteract owner = GetOwner();
            return owner != null ? owner.GetHoverName() : "Dragon Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            DragonStatueInteract owner = GetOwner();
            return owner != null ? owner.GetHoverText() : string.Empty;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            DragonStatueInteract owner = GetOwner();
            return owner != null && owner.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            DragonStatueInteract owner = GetOwner();
            return owner != null && owner.UseItem(user, item);
        }
    }
}
