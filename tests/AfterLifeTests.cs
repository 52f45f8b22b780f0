/*
 * Runs the after-life plug-in through whole game sessions and checks what a player and the world
 * see. Each test writes a config file, starts a host with a set number of players, and then drives
 * it with text commands such as scene loads, deaths, waits, movement and damage. Small helpers
 * read the result back from the scene by looking up the single monster, a player's head by name,
 * and the countdown label. Console output is captured so the tests can assert on the plug-in's log
 * lines.
 */
using System;
using System.IO;
using System.Linq;
using MivaDor.Example;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaDor.Tests;

/// <summary>
/// Each job of the plug-in, run through the example's world as the game would run it.
/// </summary>
public class AfterLifeTests
{
    /// <summary>
    /// Receives all console output once Start redirects it, so tests can match the log messages.
    /// </summary>
    private readonly StringWriter _console = new StringWriter();

    /// <summary>
    /// Read on every access rather than cached, so a test sees whichever instance is current after
    /// scene loads.
    /// </summary>
    private AfterLifeManager Manager => AfterLifeManager.Instance;

    /// <summary>
    /// The config file is written before the host starts, so the plug-in reads these settings on
    /// load. An empty string leaves every setting at its default.
    /// </summary>
    private void Start(int players, string config = "")
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText($"BepInEx/config/{Plugin.Guid}.cfg", config);
        Console.SetOut(_console);
        GameHost.Start(players);
    }

    private static void Run(params string[] commands)
    {
        foreach (string command in commands)
            GameHost.Execute(command);
    }

    /// <summary>
    /// Returns null when no monster exists and throws if there is more than one.
    /// </summary>
    private static EnemyParent Monster() => UnityEngine.Object.FindObjectsOfType<EnemyParent>().SingleOrDefault();

    /// <summary>
    /// Reads the private "dead" field by reflection and assumes a monster exists.
    /// </summary>
    private static bool MonsterDead() => (bool)HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "dead").GetValue(Monster().GetComponentInChildren<EnemyHealth>());

    private static PlayerDeathHead Head(int actor) => UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>().Single(head => head.gameObject.name == "Head " + actor);

    /// <summary>
    /// Also checks renderers on inactive children, and counts the head as hidden if any one of them
    /// is disabled.
    /// </summary>
    private static bool HeadShown(int actor) => Head(actor).GetComponentsInChildren<Renderer>(true).All(renderer => renderer.enabled);

    /// <summary>
    /// Returns null once no countdown label is left in the scene.
    /// </summary>
    private static string Countdown() => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().SingleOrDefault()?.text;

    [Theory]
    [InlineData("[General]\nEnabled = false", 2, "level")]
    [InlineData("[General]\nMinimumPlayers = 3", 2, "level")]
    [InlineData("", 2, "lobby")]
    public void NothingStarts_WhenDisabled_WithTooFewPlayers_OrOutsideALevel_AndTheManagerOutlivesSceneLoads(string config, int players, string scene)
    {
        // Each case blocks for a single reason: the plug-in is switched off, two players are below
        // a minimum of three, or the scene is a lobby.
        Start(players, config);
        AfterLifeManager manager = Manager;

        // The second lobby load checks that the same manager survives a scene change.
        Run(scene, "die 2", "wait 2", "lobby");

        Assert.False(manager.HasActivePossession);
        Assert.Null(Monster());
        Assert.True(manager && AfterLifeManager.Instance == manager);
        // The defaults are written back into the file, even though the file started with other
        // keys.
        Assert.Contains("MinimumSpawnDistance = 10", File.ReadAllText($"BepInEx/config/{Plugin.Guid}.cfg"));
    }

    [Fact]
    public void FirstDeath_PossessesAMonsterFarAndHidden_HidesTheHead_AndHandsAuthorityOver()
    {
        Start(3);

        // One second after the death nothing has happened yet, so the possession starts between
        // one and two seconds after it.
        Run("level", "die 2", "wait 1");
        Assert.False(Manager.HasActivePossession);
        Run("wait 1");

        Assert.Equal(2, Manager.ActiveActor);
        Assert.Equal(new Vector3(6f, 0f, 25f), Monster().transform.position);
        Assert.Equal(90f, Monster().spawnedTimerPause);
        // The dead player has become master client.
        Assert.Equal(2, PhotonNetwork.MasterClient.ActorNumber);
        Assert.False(HeadShown(2));
        Assert.True(Head(2).GetComponent<PhysGrabObject>().grabDisabledTimer > 0f);
        Assert.Matches(@"Player 2 became (Robe|Huntsman) for 60 seconds\.", _console.ToString());
    }

    [Fact]
    public void Catalog_OffersOnlyVerifiedKnownMonsters_AndWithoutOneNothingIsPossessed()
    {
        Start(2);
        EnemyDirector director = EnemyDirector.instance;
        // A monster registered at runtime is still left out of the catalog.
        director.enemiesDifficulty2.Add(new EnemySetup { spawnObjects = { GameHost.RegisterMonster("Enemy - Slow Walker", false) } });

        Assert.Equal(new[] { "robe", "huntsman" }, MonsterCatalog.GetAvailableVanillaCandidates().Select(c => c.Definition.Key));

        // Only the custom monster is kept, so no verified candidate is left.
        director.enemiesDifficulty1.RemoveAll(setup => setup.spawnObjects[0].PrefabName != "Enemy - Custom Slime");
        Run("level", "die 2", "wait 2");
        Assert.False(Manager.HasActivePossession);
        Assert.Contains("No verified vanilla monster", _console.ToString());
    }

    [Fact]
    public void PossessedPlayer_SeesTheCountdown_WalksTheMonster_AndTimeUpKillsItAndReturnsTheHead()
    {
        Start(2);
        Run("level", "die 1", "wait 1.5");
        Camera camera = Camera.main;
        Transform rig = camera.transform.parent;

        // The countdown shows 1:00, then 0:58 after two seconds of walking. The further 58.5
        // seconds pass the full 60.
        Assert.Equal("1:00", Countdown());
        Assert.False(SpectateCamera.instance.enabled);
        Assert.Equal(70f, camera.fieldOfView);
        Assert.Equal(1000f, camera.farClipPlane);

        Run("move 1 0", "wait 2", "move 0 0");
        Assert.Equal("0:58", Countdown());
        Assert.Equal(12f, Monster().transform.position.x, 0.01f);
        // The camera follows the monster.
        Assert.Equal(12f, camera.transform.position.x, 0.01f);

        Run("wait 58.5");
        Assert.False(Manager.HasActivePossession);
        Assert.True(MonsterDead());
        Assert.True(HeadShown(1));
        Assert.Equal(12f, Head(1).transform.position.x, 0.01f);
        Assert.Null(Countdown());
        // The camera goes back to its original parent.
        Assert.Same(rig, camera.transform.parent);
        Assert.True(SpectateCamera.instance.enabled);

        // A second death in the same level does not start another possession.
        Run("die 2", "wait 2");
        Assert.False(Manager.HasActivePossession);
    }

    [Theory]
    [InlineData(2, "leave 2", false)]
    [InlineData(1, "hurt 1000", true)]
    public void PossessionEnds_WhenThePlayerLeavesOrTheMonsterDies(int actor, string command, bool headShown)
    {
        Start(3);
        Run("level", $"die {actor}", "wait 2", command, "wait 0.5");

        Assert.False(Manager.HasActivePossession);
        Assert.True(MonsterDead());
        Assert.Equal(headShown, HeadShown(actor));
        // When the monster dies, the head reappears at its z position. When the player leaves, the
        // head stays hidden at z 0.
        Assert.Equal(headShown ? Monster().transform.position.z : 0f, Head(actor).transform.position.z, 0.01f);
        Assert.Equal(1, PhotonNetwork.MasterClient.ActorNumber);
    }

    [Fact]
    public void EndForAPlayerWhoLeft_NeitherShowsNorMovesTheHead()
    {
        Start(2);
        Run("level", "die 1", "wait 1.5");

        // Sent from actor 1 with the flag false. The possession ends, but the head is neither
        // shown nor moved to z 9.
        NetworkedEvent.Deliver("MivaDor.State", new object[] { (byte)2, 1, false, 0f, 0f, 9f }, 1);

        Assert.False(Manager.HasActivePossession);
        Assert.False(HeadShown(1));
        Assert.Equal(0f, Head(1).transform.position.z, 0.01f);
    }

    [Fact]
    public void SceneLoad_ResetsThePossession_AndTheNextLevelCanStartAnother()
    {
        Start(2);
        // Loading a level again in the middle of a possession clears it.
        Run("level", "die 1", "wait 1.5", "level");

        Assert.False(Manager.HasActivePossession);
        Assert.Null(Countdown());
        Assert.True(HeadShown(1));

        Run("die 1", "wait 1.5");
        Assert.Equal(1, Manager.ActiveActor);
    }

    [Fact]
    public void StateEvents_FromUntrustedSenders_AreIgnored()
    {
        Start(3);
        Run("level", "die 2", "wait 2");

        // Events from actor 3 can neither end nor replace the possession. The same end event from
        // actor 2, the master after the handover, takes effect.
        NetworkedEvent.Deliver("MivaDor.State", new object[] { (byte)0 }, 3);
        NetworkedEvent.Deliver("MivaDor.State", new object[] { (byte)2, 2, true, 0f, 0f, 0f }, 3);
        Assert.Equal(2, Manager.ActiveActor);

        NetworkedEvent.Deliver("MivaDor.State", new object[] { (byte)0 }, 2);
        Assert.False(Manager.HasActivePossession);
    }
}
