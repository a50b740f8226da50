/*
 * Makes a statue play a one-shot animation clip with an optional sound when a player uses it,
 * either directly or through a child named Interaction. Interact sends a networked RPC when the
 * ZNetView is valid, and the registered handler runs PlayAnimation on each receiver; without a
 * valid view the animation plays only locally. PlayAnimation builds a temporary PlayableGraph that
 * drives the statue's Animator, starts the sound, and schedules a coroutine that tears the graph
 * down after the clip's length. Clip and sound fall back to static copies shared by all statues of
 * this type.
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
    /// Implements Hoverable and Interactable so the player's hover and use input reach this
    /// component; the proxy class below forwards the same calls from the Interaction child.
    /// </summary>
    public class DarkAngelStatueInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registered in Awake and invoked in Interact, so both uses must carry this exact string.
        /// </summary>
        private const string RpcName = "RWS_PlayDarkAngelAnimation";
        /// <summary>
        /// Child object name that EnsureInteractionProxy searches for, ignoring case.
        /// </summary>
        private const string InteractionObjectName = "Interaction";

        /// <summary>
        /// Last non-null clip passed to SetAnimationClip on any instance; an instance without its
        /// own clip picks it up in Awake, Interact or PlayAnimation.
        /// </summary>
        private static AnimationClip sharedAnimationClip;
        /// <summary>
        /// Last non-null sound passed to SetSoundAsset; it may be a GameObject prefab or an
        /// AudioClip, and PlaySound handles both.
        /// </summary>
        private static UnityEngine.Object sharedSoundAsset;

        private AnimationClip animationClip;
        private UnityEngine.Object soundAsset;
        private Animator animator;
        private ZNetView netView;
        /// <summary>
        /// Struct handle; a new graph is created on each play and destroyed by
        /// StopCurrentAnimation, and IsValid tells whether one is alive.
        /// </summary>
        private PlayableGraph playableGraph;
        /// <summary>
        /// Pending StopAfter timer, kept so a replay can cancel it; otherwise an old timer would
        /// fire in the middle of the new playback and destroy the new graph.
        /// </summary>
        private Coroutine stopRoutine;
        /// <summary>
        /// Sound object owned by this statue; destroyed on replay and in OnDestroy.
        /// </summary>
        private GameObject activeSoundObject;

        /// <summary>
        /// A null clip clears this instance's clip but keeps the shared one, which the instance
        /// then falls back on when it next plays.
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
        /// Fills missing assets from the statics, caches the ZNetView, prepares the Animator and
        /// the proxy, and registers the RPC handler. Without a ZNetView no handler is registered
        /// and Interact plays locally instead.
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
            EnsureInteractionProxy();

            if (netView != null)
            {
                netView.Register(RpcName, RPC_PlayAnimation);
            }
        }

        public string GetHoverName()
        {
            return "The Dark Angel Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return "The Dark Angel Statue\n[<color=yellow><b>E</b></color>] Animate";
        }

        /// <summary>
        /// Returns false for held input so keeping the key down does not retrigger, and false when
        /// neither a local nor a shared clip exists; otherwise returns true after starting
        /// playback.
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

            // With a valid network view the animation starts through RPC_PlayAnimation; the direct
            // call is only the fallback when no valid view exists.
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
        /// Resolves the Animator again because ResolveAnimator re-enables it and may add one.
        /// Stopping first cancels the old timer and destroys any previous graph, so repeated
        /// presses restart from frame zero instead of stacking graphs.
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
            playableGraph = PlayableGraph.Create("RWS_DarkAngel_Animation");
            // GameTime advances the graph with scaled game time, so the clip slows down or pauses
            // along with the game clock.
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(playableGraph, "DarkAngelOutput", animator);
            AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(playableGraph, animationClip);
            clipPlayable.SetTime(0.0);
            clipPlayable.SetSpeed(1.0);
            output.SetSourcePlayable(clipPlayable);

            playableGraph.Play();
            // Applies the first frame immediately instead of waiting for the next update.
            playableGraph.Evaluate(0f);
            PlaySound();
            // Example: a 3.2 s clip has its graph destroyed 3.2 s of scaled time later, because
            // WaitForSeconds also uses scaled time.
            stopRoutine = StartCoroutine(StopAfter(animationClip.length));
        }

        /// <summary>
        /// AudioSource is reached only through reflection, loaded by its assembly-qualified name,
        /// and if that type cannot be loaded no sound plays. A GameObject asset is treated as a
        /// prefab that carries its own sources; any other asset must be an AudioClip.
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

            // The prefab instance is placed at the statue but not parented and gets no timed
            // destroy, so it lives until the next StopCurrentSound.
            GameObject soundPrefab = soundAsset as GameObject;
            if (soundPrefab != null)
            {
                activeSoundObject = UnityEngine.Object.Instantiate(soundPrefab, transform.position, Quaternion.identity);
                activeSoundObject.name = "sfx_RWS_The_Dark_Angel_Statue";
                bool played = false;

                // Inactive children are included. Every AudioSource found is set to one-shot, full
                // volume and fully 3D with a 1 to 25 m falloff, and is then started.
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

                // A prefab with no AudioSource anywhere in it is destroyed at once.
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

            activeSoundObject = new GameObject("sfx_RWS_The_Dark_Angel_Statue");
            activeSoundObject.transform.position = transform.position;
            // Parented while keeping its world position, so it follows the statue and is destroyed
            // along with it.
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

            // Example: a 2.5 s clip has its object destroyed 2.6 s later. A length of 0, or an
            // asset with no float length property, leaves the object in place until the next play
            // or OnDestroy.
            float soundLength = GetSoundLength(soundAsset);
            if (soundLength > 0f)
            {
                UnityEngine.Object.Destroy(activeSoundObject, soundLength + 0.1f);
            }
        }

        /// <summary>
        /// Reads a float property named length by reflection; returns 0 for null, a missing
        /// property or a non-float value.
        /// </summary>
        private static float GetSoundLength(UnityEngine.Object asset)
        {
            if (asset == null) return 0f;
            object value = asset.GetType().GetProperty("length")?.GetValue(asset, null);
            return value is float ? (float)value : 0f;
        }

        /// <summary>
        /// Unity's overloaded null check also treats an object already removed by the timed destroy
        /// as null, so calling this afterwards does nothing.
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
        /// Gets or adds an Animator on this object, so it never returns null; AlwaysAnimate keeps
        /// the clip running while the statue is off screen.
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
        /// Finds the first descendant named Interaction in any case, including inactive ones but
        /// not this object. It copies this object's layer to that child and adds a forwarding proxy
        /// unless one is already there; without such a child nothing changes.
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
            if (interactionObject.GetComponent<DarkAngelStatueInteractProxy>() == null)
            {
                interactionObject.gameObject.AddComponent<DarkAngelStatueInteractProxy>();
            }
        }

        /// <summary>
        /// Clamped to at least 0.05 s, so even a zero-length clip keeps its pose for a short moment
        /// before teardown.
        /// </summary>
        private IEnumerator StopAfter(float seconds)
        {
            yield return new WaitForSeconds(Mathf.Max(0.05f, seconds));
            StopCurrentAnimation();
        }

        /// <summary>
        /// Cancelling the timer before destroying the graph keeps an old timer from later ending a
        /// graph made by a newer play.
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
        }

        /// <summary>
        /// Releases the graph, which has to be destroyed explicitly, and the sound object, which in
        /// the prefab path is not a child of the statue.
        /// </summary>
        private void OnDestroy()
        {
            StopCurrentAnimation();
            StopCurrentSound();
        }
    }

    /// <summary>
    /// Sits on the Interaction child and forwards each call to the DarkAngelStatueInteract on
    /// itself or its nearest parent, looking it up on every call. With no owner it shows the fixed
    /// name, returns empty hover text and refuses interaction.
    /// </summary>
    public class DarkAngelStatueInteractProxy : MonoBehaviour, Hoverable, Interactable
    {
        private DarkAngelStatueInteract GetOwner()
        {
            return GetComponentInParent<DarkAngelStatueInteract>();
        }

        public string GetHoverName()
        {
            DarkAngelStatueInteract owner = GetOwner();
            return owner != null ? owner.GetHoverName() : "The Dark Angel Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            DarkAngelStatueInteract owner = GetOwner();
            return owner != null ? owner.GetHoverText() : string.Empty;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            DarkAngelStatueInteract owner = GetOwner();
            return owner != null && owner.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            DarkAngelStatueInteract owner = GetOwner();
            return owner != null && owner.UseItem(user, item);
        }
    }
}
