/*
 * Places single relics and checks, through World.Seen, the timed log of clips, sounds and
 * particles that each one produces. World.Place clears the log and marks the start time, so every
 * expected time counts seconds since placement. Time.Advance moves the clock that ends clips and
 * fires timed effects.
 */
using System.Linq;
using DorleTix;
using UnityEngine;
using Xunit;

public class PieceTests
{
    [Fact]
    public void ARuneRockSetToFalseIsSilentWhenPlacedAndAnotherStillSounds()
    {
        // RuneRock1 is set to false in World's config, so placing it logs nothing, while RuneRock2
        // has no setting and still plays its sound at once.
        World.Place("RWS_Statue_RuneRock1");
        Assert.Empty(World.Seen());
        World.Place("RWS_Statue_RuneRock2");
        Assert.Equal(new[] { "0.000 sfx_Wisplight: sound plays" }, World.Seen());
    }

    [Fact]
    public void PlaceAndDestroyEffectsFollowTheStoneLists()
    {
        (string, string) Effects(string name) => (Host.Effects(World.Piece(name).PiecePrefab.GetComponent<Piece>().m_placeEffect),
            Host.Effects(World.Piece(name).PiecePrefab.GetComponent<WearNTear>().m_destroyedEffect));
        // Host.Effects joins a list's names with a plus; the medal pairs a stone place sound with
        // a metal destroy sound, unlike the other two.
        Assert.Equal(("sfx_build_hammer_stone", "vfx_destroyed + sfx_rock_destroyed"), Effects("RWS_Lion_Statue"));
        Assert.Equal(("sfx_build_hammer_stone", "vfx_destroyed + sfx_build_hammer_metal"), Effects("RWS_Medal_Cthulhu"));
        Assert.Equal(("sfx_build_hammer_metal", "vfx_destroyed + sfx_build_hammer_metal"), Effects("RWS_Heimdall_Armour"));
    }

    [Fact]
    public void TheDarkAngelAnimatesForAPressOnItsInteractionChildAndRestartsOnTheNext()
    {
        // LookedAt yields the collider a player would aim at, which here is a child named
        // Interaction rather than the statue root.
        GameObject child = Host.LookedAt(World.Place("RWS_The_Dark_Angel_Statue"));
        Assert.Equal("Interaction", child.name);
        Assert.Equal("The Dark Angel Statue\n[<color=yellow><b>E</b></color>] Animate", child.GetComponent<Hoverable>().GetHoverText());
        Interactable statue = child.GetComponent<Interactable>();
        // The second argument is the hold flag, and a held press returns false and logs nothing,
        // since the first log entry comes at 1.000.
        Assert.False(statue.Interact(null, true, false));
        UnityEngine.Time.Advance(1f);
        Assert.True(statue.Interact(null, false, false));
        UnityEngine.Time.Advance(1f);
        // A press while the clip still plays stops it and starts it again at once, so the clip
        // ends 4.2 seconds after this second press, at 6.200.
        Assert.True(statue.Interact(null, false, false));
        UnityEngine.Time.Advance(5f);
        string clip = "RWS_The_Dark_Angel_Statue(Clone): clip Mon_BlackDragon31_Btl_Skl08";
        string sound = "sfx_RWS_The_Dark_Angel_Statue: sound plays clip sfx_RWS_The_Dark_Angel_Statue";
        Assert.Equal(new[]
        {
            $"1.000 {clip} starts", $"1.000 {sound}",
            $"2.000 {clip} stops", $"2.000 {clip} starts", $"2.000 {sound}",
            $"6.200 {clip} stops"
        }, World.Seen());
    }

    [Fact]
    public void TheDragonBreathesFireFrom1691To3441MillisecondsIntoItsClip()
    {
        GameObject dragon = World.Place("RWS_Dragon_Statue");
        Assert.True(Host.LookedAt(dragon).GetComponent<Interactable>().Interact(null, false, false));
        // Fire starts 1.691 and stops 3.441 seconds into the 4.5-second clip, all timed from the
        // press at 0.
        UnityEngine.Time.Advance(5f);
        string clip = "RWS_Dragon_Statue(Clone): clip Qishilong_skill09";
        Assert.Equal(new[]
        {
            $"0.000 {clip} starts", "0.000 sfx_RWS_Dragon_Statue: sound plays",
            "1.691 Fire_Main: particles start", "3.441 Fire_Main: particles stop", $"4.500 {clip} stops"
        }, World.Seen());
    }

    [Fact]
    public void DestroyingTheDragonMidFireStopsTheFireAndTheClip()
    {
        GameObject dragon = World.Place("RWS_Dragon_Statue");
        Host.LookedAt(dragon).GetComponent<Interactable>().Interact(null, false, false);
        UnityEngine.Time.Advance(2f);
        Object.Destroy(dragon);
        UnityEngine.Time.Advance(5f);
        // Skip(3) drops the clip start, the sound and the fire start; destroying at 2.000 stops
        // clip and fire at once, and nothing more is logged in the next five seconds.
        Assert.Equal(new[] { "2.000 RWS_Dragon_Statue(Clone): clip Qishilong_skill09 stops", "2.000 Fire_Main: particles stop" },
            World.Seen().Skip(3));
    }

    [Fact]
    public void TheWerewolfHowlsThroughAProxyOnEachColliderChild()
    {
        GameObject werewolf = World.Place("RWS_Werewolf");
        // Passing true also finds proxies on inactive children, returned in hierarchy order, Body
        // then Base.
        WerewolfStatueInteractProxy[] proxies = werewolf.GetComponentsInChildren<WerewolfStatueInteractProxy>(true);
        Assert.Equal(new[] { "Body", "Base" }, proxies.Select(proxy => proxy.name));
        Assert.Equal("Werewolf Statue\n[<color=yellow><b>E</b></color>] Howl", proxies[1].GetHoverText());
        // Pressing the Base proxy plays the clip on the statue root, whose name appears in the
        // log, and the clip stops 2.8 seconds later.
        Assert.True(proxies[1].Interact(null, false, false));
        UnityEngine.Time.Advance(3f);
        string clip = "RWS_Werewolf(Clone): clip werewolf_skeleton_howl";
        Assert.Equal(new[] { $"0.000 {clip} starts", "0.000 sfx_RWS_Werewolf: sound plays clip sfx_RWS_Werewolf", $"2.800 {clip} stops" },
            World.Seen());
    }
}
