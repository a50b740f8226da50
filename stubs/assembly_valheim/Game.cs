// Stand-in for the game's own classes that the mod builds its pieces from. Not the game: pieces
// hold their values, and a network view runs its RPCs for the one local peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup
    {
        None
    }

    public string m_name = "";
    public string m_description = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundOnly;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public EffectList m_destroyedEffect = new EffectList();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    /// <summary>The id of the one peer here, handed to each RPC as its sender.</summary>
    private const long LocalPeer = 1;

    public bool m_persistent;
    public bool m_syncInitialScale;

    private readonly Dictionary<string, Action<long>> rpcs = new Dictionary<string, Action<long>>();
    private bool valid;

    /// <summary>A prefab asset gets no Awake, so only a live object is valid.</summary>
    private void Awake()
    {
        valid = true;
    }

    public bool IsValid() => this && valid;

    public void Register(string name, Action<long> handler) => rpcs[name] = handler;

    /// <summary>Runs the handler registered under that name on every peer: here, the local one.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (rpcs.TryGetValue(method, out Action<long> handler))
            handler(LocalPeer);
    }
}

public class ZSyncTransform : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;

    private void Awake()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (m_playOnAwake && source)
            source.Play();
    }
}

public class Humanoid : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
