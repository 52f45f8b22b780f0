/*
 * Runs a console session that plays the game's part: Start fills a room, builds the kept managers
 * and the enemy catalog, then adds the plug-in, and Execute turns each typed command into engine
 * calls. Start must come first, because Execute relies on the room, the director and the
 * registered prefabs it makes. A "level" or "lobby" command goes through SceneManager.LoadScene,
 * which destroys every root object that was not kept and then calls BuildScene, so cameras,
 * players and level points are rebuilt on each load while the managers survive. All state is
 * shared through the static engine, network and game classes rather than kept here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MivaDor.Example;

/// <summary>
/// Does the game's part on the stand-ins: the room, the plug-in loaded as BepInEx loads it, the enemy
/// setups, the scenes, and the typed commands.
/// </summary>
public static class GameHost
{
    /// <summary>
    /// Length of one simulated frame, so "wait 3" runs 30 frames of 0.1 s each.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    // Two vanilla monsters that the catalog knows, and one that it doesn't.
    private static readonly string[] MonsterPrefabs = { "Enemy - Robe", "Enemy - Hunter", "Enemy - Custom Slime" };

    public static void Start(int players)
    {
        // Destroys every live object, kept ones included, and clears the networked events, so a
        // second Start begins from an empty world.
        Host.Reset();
        // Zeroes the movement input so that a "move" from an earlier session does not carry over.
        SemiFunc.SetMovementInput(0f, 0f);
        // Actors 1..players make up the room, and this client is actor 1 and the master.
        PhotonNetwork.FillRoom(players);
        // Kept puts these managers under DontDestroyOnLoad, so later scene loads leave them in
        // place.
        Kept("Run Manager").AddComponent<RunManager>();
        EnemyDirector director = Kept("Enemy Director").AddComponent<EnemyDirector>();
        // Each prefab becomes its own one-prefab setup in the difficulty-1 list, and all three are
        // registered with an Enemy component.
        foreach (string prefabName in MonsterPrefabs)
            director.enemiesDifficulty1.Add(new EnemySetup { spawnObjects = { RegisterMonster(prefabName, true) } });
        // Added last: AddComponent sends Awake at once, so the plug-in's Awake already finds the
        // room, the run manager and the filled enemy director.
        Kept("BepInEx_Manager").AddComponent<Plugin>();
        Console.WriteLine($"A room of {players} players; you are player 1, the master. Commands: level, lobby, die N, move X Y, wait S, hurt D, leave N, status.");
    }

    /// <summary>
    /// Builds a monster prefab as the game does (an EnemyParent root, a child with Enemy, PhotonView
    /// and EnemyHealth) and registers it under its resource path.
    /// </summary>
    public static PrefabRef RegisterMonster(string prefabName, bool withEnemy)
    {
        // The root is kept across scene loads and made inactive, so the template itself is left
        // out of FindObjectsOfType, of Status's monster list and of Update; only copies that are
        // activated on spawn show up.
        GameObject root = Kept(prefabName);
        root.SetActive(false);
        root.AddComponent<EnemyParent>();
        // With withEnemy false, the body still gets a PhotonView and an EnemyHealth but no Enemy.
        GameObject body = Child("Enable", root, Vector3.zero);
        if (withEnemy)
            body.AddComponent<Enemy>();
        body.AddComponent<PhotonView>();
        body.AddComponent<EnemyHealth>();
        // The returned PrefabRef loads by the same path, so "Enemy - Robe" is found under
        // "Enemies/Enemy - Robe"; registering a name twice replaces the earlier root.
        Resources.Register("Enemies/" + prefabName, root);
        return new PrefabRef { PrefabName = prefabName, ResourcePath = "Enemies/" + prefabName };
    }

    public static void Execute(string line)
    {
        // Empty entries are dropped, so "  move  1 0" gives ["move", "1", "0"]; an empty line
        // gives no words, FirstOrDefault returns null, and the default help is printed.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Parses with the invariant culture, so "0.5" reads the same on any locale; a missing
        // argument or a non-number throws, and nothing here catches it.
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        switch (words.FirstOrDefault())
        {
            case "level":
                // Only the level gets a floor, a wall and a level generator; the lobby builds
                // players and cameras alone.
                SceneManager.LoadScene("Level", () => BuildScene(true));
                break;
            case "lobby":
                SceneManager.LoadScene("Lobby", () => BuildScene(false));
                break;
            case "die":
                // Picks the avatar whose PhotonView belongs to actor N; when there is none (the
                // player left, or no scene has been built), the call is skipped.
                Avatar((int)Number(1))?.PlayerDeath(-1);
                break;
            case "move":
                // The pair stays in effect for SemiFunc.InputMovementX/Y until the next "move" or
                // Start.
                SemiFunc.SetMovementInput(Number(1), Number(2));
                break;
            case "wait":
                // Runs S / 0.1 frames, rounded, and each one advances the clock by 0.1 s; S = 2.5
                // gives 25 frames, and zero or a negative S gives none.
                for (int frame = 0; frame < Math.Round(Number(1) / FrameSeconds); frame++)
                    Host.RunFrame(FrameSeconds);
                break;
            case "hurt":
                // Hurts only the first active EnemyHealth found, so the inactive prefab templates
                // are never hit; with no monster spawned, nothing happens.
                UnityEngine.Object.FindObjectsOfType<EnemyHealth>().FirstOrDefault()?.Hurt((int)Number(1), Vector3.zero);
                break;
            case "leave":
                // Removes the actor, destroys the objects its PhotonViews are owned by, and hands
                // the master role to the lowest remaining actor if N was master.
                PhotonNetwork.PlayerLeft((int)Number(1));
                break;
            case "status":
                // ToList runs the lazy Status iterator to its end before anything is printed.
                Status().ToList().ForEach(Console.WriteLine);
                break;
            default:
                Console.WriteLine("Commands: level, lobby, die N, move X Y, wait S, hurt D, leave N, status.");
                break;
        }
    }

    /// <summary>
    /// Matches on the OwnerActorNr that BuildScene gives each avatar, and returns null when no
    /// avatar matches.
    /// </summary>
    private static PlayerAvatar Avatar(int actor) => SemiFunc.PlayerGetAll().FirstOrDefault(avatar => avatar.photonView.OwnerActorNr == actor);

    /// <summary>
    /// Lines come in a fixed order: clock and master, possession, each active monster, countdown,
    /// camera, then each death head by name.
    /// </summary>
    private static IEnumerable<string> Status()
    {
        AfterLifeManager manager = AfterLifeManager.Instance;
        // With no master, the actor number is blank; the invariant culture keeps the decimal point
        // in the time.
        yield return string.Create(CultureInfo.InvariantCulture, $"time {PhotonNetwork.Time:F1} s, master: player {PhotonNetwork.MasterClient?.ActorNumber}");
        // Unity's bool conversion treats a missing or destroyed manager as no possession.
        yield return manager && manager.HasActivePossession ? $"possession: player {manager.ActiveActor}" : "possession: none";
        foreach (EnemyParent monster in UnityEngine.Object.FindObjectsOfType<EnemyParent>())
        {
            // Searches inactive children too, so health is read even while the monster's body is
            // switched off.
            EnemyHealth health = monster.GetComponentInChildren<EnemyHealth>(true);
            // healthCurrent and dead are private in EnemyHealth, so both are read through
            // reflection.
            yield return $"monster {monster.gameObject.name} at {monster.transform.position}, health {Field(health, "healthCurrent")}" + ((bool)Field(health, "dead") ? ", dead" : ", alive");
        }
        // The first text component found is taken as the countdown; with none, the line says it is
        // hidden.
        TextMeshProUGUI countdown = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault();
        yield return countdown ? "countdown: " + countdown.text : "countdown: hidden";
        yield return Camera.main ? $"camera at {Camera.main.transform.position}" : "camera: none";
        // Sorted by name so the output is stable; as plain strings, "Head 10" would come before
        // "Head 2".
        foreach (PlayerDeathHead head in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>().OrderBy(head => head.gameObject.name))
        {
            // The head counts as shown if any renderer on it or on its children, inactive ones
            // included, is enabled.
            bool shown = head.GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.enabled);
            // A timer above zero means grabbing is still disabled.
            string grab = head.GetComponent<PhysGrabObject>().grabDisabledTimer > 0f ? ", can't be grabbed" : "";
            yield return $"{head.gameObject.name}: {(shown ? "shown" : "hidden")} at {head.transform.position}{grab}";
        }
    }

    // The game's non-public fields, read as mods read them.
    private static object Field(object instance, string name) => AccessTools.Field(instance.GetType(), name).GetValue(instance);

    private static void BuildScene(bool level)
    {
        // The rig stands at (2, 1.5, -2) and the camera sits at its origin, so the camera is at
        // that world point.
        GameObject rig = new GameObject("Camera Rig");
        rig.transform.position = new Vector3(2f, 1.5f, -2f);
        Camera camera = Child("Main Camera", rig, Vector3.zero).AddComponent<Camera>();
        new GameObject("Game Director").AddComponent<GameDirector>().MainCamera = camera;
        // Created after the camera, because SpectateCamera's Awake reads Camera.main's far clip
        // plane.
        new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
        new GameObject("Camera Zoom").AddComponent<CameraZoom>();
        new GameObject("Post Processing").AddComponent<PostProcessing>();
        new GameObject("Audio Manager").AddComponent<AudioManager>().AudioListener = new GameObject("Audio Listener").AddComponent<AudioListenerFollow>();

        // Player N stands at (2N, 0, 0), with its death head on its shoulders.
        foreach (int actor in PhotonNetwork.CurrentRoom.Players.Keys)
        {
            // One avatar per actor still in the room, so players who left get no avatar on the
            // next load.
            GameObject avatar = new GameObject("Player " + actor);
            avatar.transform.position = new Vector3(2f * actor, 0f, 0f);
            PhotonView view = avatar.AddComponent<PhotonView>();
            // For actor 2 the view id is 2001 and the owner is 2, which is what Avatar and
            // PlayerLeft look up.
            view.ViewID = actor * 1000 + 1;
            view.OwnerActorNr = actor;
            // Visuals, head and grab object are added before PlayerAvatar, because each Awake
            // caches its component lookups at the moment it is added, and PlayerAvatar must find
            // all of them.
            Child("Visuals", avatar, Vector3.zero).AddComponent<PlayerAvatarVisuals>();
            // Local (0, 1.5, 0) under the avatar, so for actor 2 the head is at world (4, 1.5, 0).
            GameObject head = Child("Head " + actor, avatar, Vector3.up * 1.5f);
            head.AddComponent<Renderer>();
            Child("Eyes", head, Vector3.zero).AddComponent<Renderer>();
            head.AddComponent<PhysGrabObject>();
            head.AddComponent<PlayerDeathHead>();
            avatar.AddComponent<PlayerAvatar>();
        }

        // The lobby stops here with no level generator, so SemiFunc.RunIsLevel is false there.
        if (!level)
            return;

        // A 60 m floor, a wall at z = 15 that hides what lies behind it from the players, and level
        // points near, far but in sight, and far behind the wall.
        new GameObject("Floor").AddComponent<NavMeshSurface>().size = new Vector3(60f, 0f, 60f);
        // Centre (5, 1, 15) and size (40, 4, 1) make the box span x from -15 to 25, y from -1 to 3
        // and z from 14.5 to 15.5.
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.center = new Vector3(5f, 1f, 15f);
        wall.size = new Vector3(40f, 4f, 1f);
        LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        // The generator stands at the origin, so local points are world points: from player 1 at
        // (2, 0, 0) they lie about 6.3 m, 22 m and 25.3 m away.
        foreach (Vector3 point in new[] { new Vector3(4f, 0f, 6f), new Vector3(24f, 0f, 0f), new Vector3(6f, 0f, 25f) })
            generator.LevelPathPoints.Add(Child("Level Point", generator.gameObject, point).AddComponent<LevelPoint>());
    }

    private static GameObject Kept(string name)
    {
        var obj = new GameObject(name);
        // Only Host.Reset destroys these objects; scene loads leave them.
        UnityEngine.Object.DontDestroyOnLoad(obj);
        return obj;
    }

    private static GameObject Child(string name, GameObject parent, Vector3 localPosition)
    {
        var child = new GameObject(name);
        // The child is parented without keeping its world position, then placed by its local
        // offset from the parent.
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }
}
