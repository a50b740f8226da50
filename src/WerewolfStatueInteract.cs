/*
 * Makes a statue play a one-shot animation clip and a sound when a player interacts with it,
 * sending the request as an RPC to ZNetView.Everybody. The clip and sound are set per instance.
 * Static fields keep the last non-null values as fallbacks for instances that were never given
 * their own. Awake fills in fallbacks, makes sure an Animator exists, adds proxy components to
 * children so interacting with them reaches this component, and registers the RPC handler. Each
 * RPC receiver builds a PlayableGraph, plays the sound, and schedules the graph's teardown after
 * the clip's length. The audio types are reached only through reflection.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DorleTix
{
    public class WerewolfStatueInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The same name is used to register the handler in Awake and to invoke it in Interact, so
        /// both must match on every peer.
        /// </summary>
        private const string RpcName = "RWS_PlayWerewolfAnimation";
        /// <summary>
        /// Matched case-insensitively by EnsureInteractionProxy; when such a child exists, only
        /// that child gets a proxy.
        /// </summary>
        private const string InteractionObjectName = "Interaction";
        /// <summary>
        /// Shared by all instances; each setter overwrites it with its last non-null argument.
        /// </summary>
        private static AnimationClip sharedAnimationClip;
        private static UnityEngine.Object sharedSoundAsset;
        private AnimationClip animationClip;
        private UnityEngine.Object soundAsset;
        private Animator animator;
        private ZNetView netView;
        private PlayableGraph playableGraph;
        private Coroutine stopRoutine;
        private GameObject activeSoundObject;

        /// <summary>
        /// A null clip clears only this instance's field, so later playback falls back to the
        /// shared clip.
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
        /// Values assigned through the setters before Awake are kept; otherwise the shared values
        /// from earlier setter calls are used.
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
                // Without this registration on a peer, the RPC sent by Interact does nothing
                // there.
                netView.Register(RpcName, RPC_PlayAnimation);
            }
        }

        public string GetHoverName()
        {
            return "Werewolf Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return "Werewolf Statue\n[<color=yellow><b>E</b></color>] Howl";
        }

        /// <summary>
        /// A held key returns false, so only a press triggers playback. The method returns true
        /// once any clip is available, whichever path plays it.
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

            // With a valid net view, this method does not call PlayAnimation itself; playback
            // happens through RPC_PlayAnimation.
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
        /// Runs on each receiver. It resolves the clip and Animator, tears down any previous
        /// playback, and plays the clip from time 0 at normal speed on a new graph driven by game
        /// time. It then starts the sound and the timed stop.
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

            // This also cancels the previous stop coroutine; otherwise that coroutine could fire
            // early and destroy the graph created below.
            StopCurrentAnimation();

            playableGraph = PlayableGraph.Create("RWS_Werewolf_Animation");
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(playableGraph, "WerewolfOutput", animator);
            AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(playableGraph, animationClip);
            clipPlayable.SetTime(0.0);
            clipPlayable.SetSpeed(1.0);
            output.SetSourcePlayable(clipPlayable);
            playableGraph.Play();
            // Evaluating at zero applies the clip's first frame right away instead of waiting for
            // the next update.
            playableGraph.Evaluate(0f);
            PlaySound();

            // For example, a 2.5 s clip has its graph destroyed after 2.5 s, and a zero-length
            // clip after StopAfter's 0.05 s floor.
            stopRoutine = StartCoroutine(StopAfter(animationClip.length));
        }

        /// <summary>
        /// Handles two kinds of asset. A GameObject prefab is instantiated and every AudioSource in
        /// it is played. An AudioClip gets a new child object carrying a fresh AudioSource.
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

            // If this name does not resolve to a type, null is returned and no sound plays.
            Type audioSourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (audioSourceType == null)
            {
                return;
            }

            if (soundAsset is GameObject soundObject)
            {
                // The instance is not parented and gets no timed destroy here, so it stays until
                // the next StopCurrentSound or OnDestroy.
                activeSoundObject = Instantiate(soundObject, transform.position, Quaternion.identity);
                activeSoundObject.name = "sfx_RWS_Werewolf";
                bool playedAny = false;

                Transform[] allTransforms = activeSoundObject.GetComponentsInChildren<Transform>(true);
                foreach (Transform candidate in allTransforms)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    Component audioSource = candidate.GetComponent(audioSourceType);
                    if (audioSource == null)
                    {
                        continue;
                    }

                    // Each source is set to full 3D blend, audible from 1 to 25 units, with no
                    // looping. Any property not found is skipped through the null-conditional
                    // call.
                    audioSourceType.GetProperty("playOnAwake")?.SetValue(audioSource, false);
                    audioSourceType.GetProperty("loop")?.SetValue(audioSource, false);
                    audioSourceType.GetProperty("volume")?.SetValue(audioSource, 1f);
                    audioSourceType.GetProperty("spatialBlend")?.SetValue(audioSource, 1f);
                    audioSourceType.GetProperty("minDistance")?.SetValue(audioSource, 1f);
                    audioSourceType.GetProperty("maxDistance")?.SetValue(audioSource, 25f);
                    audioSourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(audioSource, null);
                    playedAny = true;
                }

                // A prefab instance with no AudioSource anywhere is removed at once.
                if (!playedAny)
                {
                    StopCurrentSound();
                }

                return;
            }

            Type audioClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
            // Any asset that is neither a GameObject nor an AudioClip produces no sound.
            if (audioClipType == null || !audioClipType.IsInstanceOfType(soundAsset))
            {
                return;
            }

            activeSoundObject = new GameObject("sfx_RWS_Werewolf");
            activeSoundObject.transform.position = transform.position;
            // Passing true keeps the world position, and parenting means the object is destroyed
            // along with the statue.
            activeSoundObject.transform.SetParent(transform, true);
            Component sourceComponent = activeSoundObject.AddComponent(audioSourceType);
            if (sourceComponent == null)
            {
                StopCurrentSound();
                return;
            }

            audioSourceType.GetProperty("clip")?.SetValue(sourceComponent, soundAsset);
            audioSourceType.GetProperty("playOnAwake")?.SetValue(sourceComponent, false);
            audioSourceType.GetProperty("loop")?.SetValue(sourceComponent, false);
            audioSourceType.GetProperty("volume")?.SetValue(sourceComponent, 1f);
            audioSourceType.GetProperty("spatialBlend")?.SetValue(sourceComponent, 1f);
            audioSourceType.GetProperty("minDistance")?.SetValue(sourceComponent, 1f);
            audioSourceType.GetProperty("maxDistance")?.SetValue(sourceComponent, 25f);
            audioSourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(sourceComponent, null);

            // For example, a 3.0 s clip gets its object destroyed at 3.1 s. A length of 0
            // schedules nothing, so the object stays until the next stop.
            float clipLength = GetSoundLength(soundAsset);
            if (clipLength > 0f)
            {
                Destroy(activeSoundObject, clipLength + 0.1f);
            }
        }

        /// <summary>
        /// Reads "length" through reflection and returns 0 for a null asset, a missing property, or
        /// a value that is not a float.
        /// </summary>
        private static float GetSoundLength(UnityEngine.Object asset)
        {
            if (asset == null)
            {
                return 0f;
            }

            object value = asset.GetType().GetProperty("length")?.GetValue(asset, null);
            // The `as float?` cast yields null for any non-float value, which then becomes 0.
            return value as float? ?? 0f;
        }

        /// <summary>
        /// Destroy takes effect later in the frame, but clearing the field at once keeps later
        /// calls from targeting the same object again.
        /// </summary>
        private void StopCurrentSound()
        {
            if (activeSoundObject != null)
            {
                Destroy(activeSoundObject);
                activeSoundObject = null;
            }
        }

        /// <summary>
        /// Never returns null because it adds an Animator when none exists. AlwaysAnimate keeps the
        /// pose updating even when the renderer is off screen.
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
        /// The root is skipped because it already carries this component. Each child that gets a
        /// proxy takes the root's layer, so layer-filtered checks treat it like the statue.
        /// </summary>
        private void EnsureInteractionProxy()
        {
            Transform interactionTransform = null;
            Transform[] allTransforms = GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in allTransforms)
            {
                if (candidate == null || candidate.gameObject == gameObject)
                {
                    continue;
                }

                if (string.Equals(candidate.name, InteractionObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    interactionTransform = candidate;
                    break;
                }
            }

            if (interactionTransform != null)
            {
                interactionTransform.gameObject.layer = gameObject.layer;
                if (interactionTransform.GetComponent<WerewolfStatueInteractProxy>() == null)
                {
                    interactionTransform.gameObject.AddComponent<WerewolfStatueInteractProxy>();
                }
            }
            else
            {
                // With no named child, every child carrying a component whose full type name
                // starts with "UnityEngine." and ends with "Collider" (for example
                // UnityEngine.BoxCollider) gets a proxy.
                foreach (Transform candidate in allTransforms)
                {
                    if (candidate == null || candidate.gameObject == gameObject)
                    {
                        continue;
                    }

                    Component[] components = candidate.GetComponents<Component>();
                    bool hasCollider = false;
                    foreach (Component component in components)
                    {
                        if (component == null)
                        {
                            continue;
                        }

                        string componentTypeName = component.GetType().FullName;
                        if (!string.IsNullOrEmpty(componentTypeName) &&
                            componentTypeName.StartsWith("UnityEngine.", StringComparison.Ordinal) &&
                            componentTypeName.EndsWith("Collider", StringComparison.Ordinal))
                        {
                            hasCollider = true;
                            break;
                        }
                    }

                    if (!hasCollider)
                    {
                        continue;
                    }

                    candidate.gameObject.layer = gameObject.layer;
                    if (candidate.GetComponent<WerewolfStatueInteractProxy>() == null)
                    {
                        candidate.gameObject.AddComponent<WerewolfStatueInteractProxy>();
                    }
                }
            }
        }

        private IEnumerator StopAfter(float seconds)
        {
            // The 0.05 s floor keeps a zero or negative clip length from stopping playback
            // immediately.
            yield return new WaitForSeconds(Mathf.Max(0.05f, seconds));
            StopCurrentAnimation();
        }

        /// <summary>
        /// Can be called repeatedly; the IsValid check skips a graph that was already destroyed or
        /// never created.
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
        /// Tears down both the graph and the sound object so neither outlives the statue.
        /// </summary>
        private void OnDestroy()
        {
            StopCurrentAnimation();
            StopCurrentSound();
        }
    }

    /// <summary>
    /// Added to child objects; it forwards every call to the WerewolfStatueInteract found on itself
    /// or its parents. The owner is looked up on each call.
    /// </summary>
    public class WerewolfStatueInteractProxy : MonoBehaviour, Hoverable, Interactable
    {
        private WerewolfStatueInteract GetOwner()
        {
            return GetComponentInParent<WerewolfStatueInteract>();
        }

        public string GetHoverName()
        {
            WerewolfStatueInteract owner = GetOwner();
            return owner != null ? owner.GetHoverName() : "Werewolf Statue";
        }

        public virtual float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            WerewolfStatueInteract owner = GetOwner();
            // With no owner, the hover text is empty and both Interact and UseItem return false.
            return owner != null ? owner.GetHoverText() : string.Empty;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            WerewolfStatueInteract owner = GetOwner();
            return owner != null && owner.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            WerewolfStatueInteract owner = GetOwner();
            return owner != null && owner.UseItem(user, item);
        }
    }

}
