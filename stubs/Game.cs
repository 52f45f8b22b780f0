// Stands in for the game's own classes (global namespace): the run, players and their death heads,
// enemies and their setups, the level, and the camera objects that a possession touches.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    private void Awake() => instance = this;
}

public static class SemiFunc
{
    private static float movementX, movementY;

    // A level is loaded while its generator is there; the lobby and menus have none.
    public static bool RunIsLevel() => LevelGenerator.Instance;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    /// <summary>
    /// This stub takes the position in FindObjectsOfType's array, which skips inactive enemies and
    /// whose order Unity does not guarantee, and -1 when the enemy is absent; the game counts
    /// through its director's spawned enemies instead.
    /// </summary>
    public static int EnemyGetIndex(Enemy enemy) => System.Array.IndexOf(Object.FindObjectsOfType<Enemy>(), enemy);
    /// <summary>
    /// Gives the last values passed to SetMovementInput, zero until the first call, and never reads
    /// a key, unlike the game, which reads the player's movement input.
    /// </summary>
    public static float InputMovementX() => movementX;
    public static float InputMovementY() => movementY;

    // The host's part: what the movement keys give.
    public static void SetMovementInput(float x, float y) => (movementX, movementY) = (x, y);
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    private bool deadSet;
    private bool isDisabled;
    private PlayerDeathHead playerDeathHead;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
    }

    /// <summary>
    /// Only sets the two flags and detaches the death head: enemyIndex is ignored, and nothing is
    /// sent over the network, unlike the game's death handling.
    /// </summary>
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        if (playerDeathHead)
            playerDeathHead.transform.SetParent(null);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerDeathHead : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
}

public class PhysGrabObject : MonoBehaviour
{
    public float grabDisabledTimer;

    public void OverrideGrabDisable(float time) => grabDisabledTimer = time;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.localRotation = rotation;
    }

    private void Update() => grabDisabledTimer = Mathf.Max(0f, grabDisabledTimer - Time.deltaTime);
}

public class EnemyParent : MonoBehaviour
{
    public float spawnedTimerPause;
    public void SpawnedTimerPause(float time) => spawnedTimerPause = time;
}

public class Enemy : MonoBehaviour
{
    private bool MasterClient;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;
    private bool dead;
    private float damageResistance;

    private void Awake() => healthCurrent = health;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        healthCurrent -= (int)(damage * (1f - damageResistance));
        if (healthCurrent > 0)
            return;
        healthCurrent = 0;
        dead = true;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    private void Awake() => instance = this;
}

public class EnemySetup
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour { }

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    private float previousFarClipPlane;
    private State currentState;

    public enum State { Head, Normal }

    // Keeps the far clip that the camera had before spectating, to give it back afterwards.
    private void Awake()
    {
        instance = this;
        if (Camera.main)
            previousFarClipPlane = Camera.main.farClipPlane;
    }

    private void UpdateState(State state) => currentState = state;
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;
    private void Awake() => Instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public Camera MainCamera;
    private void Awake() => instance = this;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public bool spectating = true;
    private void Awake() => Instance = this;
    public void SpectateReset() => spectating = false;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioListenerFollow AudioListener;
    private void Awake() => instance = this;
}

public class AudioListenerFollow : MonoBehaviour
{
    public Transform TargetPositionTransform;

    private void Update()
    {
        if (TargetPositionTransform)
            transform.position = TargetPositionTransform.position;
    }
}
