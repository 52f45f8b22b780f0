/*
 * When a player dies first in a level, the master client spawns a random monster and lets that
 * dead player control it for a set time, after which the monster is killed and the player's death
 * head is put back. The master decides when to start and end and broadcasts Reset, Begin and End
 * messages on one networked event. Every client, the master included, applies those messages to
 * the same _active* fields, hides or restores the death head, and sets per-enemy authority. The
 * possessed client waits for the enemy and for master-client authority, then enters possession,
 * takes over the gameplay camera and shows a countdown. Master-client authority is handed to the
 * possessed player on Begin and handed back before End is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using RepoOmniPossession;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MivaDor;

internal sealed class AfterLifeManager : MonoBehaviour
{
    /// <summary>
    /// Shown and updated only on the possessed client; the remaining time comes from the shared end
    /// time on every frame.
    /// </summary>
    private readonly CountdownUI _countdown = new CountdownUI();
    /// <summary>
    /// All state changes go through this one event, and Raise sends to every client including the
    /// sender, so the master applies its own Begin and End through OnNetworkEvent like everyone
    /// else.
    /// </summary>
    private NetworkedEvent _networkEvent;

    /// <summary>
    /// A value of -1 means none; HasActivePossession needs both the actor and the view id to be
    /// positive.
    /// </summary>
    private int _activeActor = -1;
    private int _activeEnemyViewId = -1;
    private int _activeEnemyIndex = -1;
    private string _activeMonsterKey;
    private double _activeEndTime;
    /// <summary>
    /// Allows one possession per loaded scene; it is set when a start is attempted and cleared only
    /// by ResetLocalState, so a failed start still uses up the round.
    /// </summary>
    private bool _roundConsumed;
    /// <summary>
    /// Blocks a second start while BeginPossession is still waiting and spawning.
    /// </summary>
    private bool _startInProgress;
    /// <summary>
    /// Master-client actor from before the handoff, used to give authority back when the possession
    /// ends.
    /// </summary>
    private int _originalMasterActor = -1;

    private GameObject _activeEnemyObject;
    private GameObject _activeEnemyRoot;
    /// <summary>
    /// Updated by the master every frame so EndPossession still has a death position if the enemy
    /// root is already gone.
    /// </summary>
    private Vector3 _lastEnemyPosition;
    /// <summary>
    /// Stops EndPossession from running twice while it waits, and stops Update from checking end
    /// conditions during that wait.
    /// </summary>
    private bool _ending;
    private SpectateCamera _disabledSpectateCamera;
    private bool _spectateCameraWasEnabled;
    private Camera _possessionCamera;
    private Transform _possessionCameraOriginalParent;
    private Vector3 _possessionCameraOriginalLocalPosition;
    private Quaternion _possessionCameraOriginalLocalRotation;
    /// <summary>
    /// Defaults, kept when CaptureGameplayCamera finds no value above 1.
    /// </summary>
    private float _possessionFarClipPlane = 90f;
    private float _possessionFieldOfView = 70f;
    /// <summary>
    /// For each actor, each death-head renderer mapped to its enabled state from before it was
    /// hidden, so it can be restored exactly.
    /// </summary>
    private readonly Dictionary<int, Dictionary<Renderer, bool>> _hiddenHeadRenderers = new Dictionary<int, Dictionary<Renderer, bool>>();
    /// <summary>
    /// Reflection handles for private members; either may be null, and the code checks before using
    /// them.
    /// </summary>
    private static readonly FieldInfo SpectatePreviousFarClipField = AccessTools.Field(typeof(SpectateCamera), "previousFarClipPlane");
    private static readonly MethodInfo SpectateUpdateStateMethod = AccessTools.Method(typeof(SpectateCamera), "UpdateState");

    internal static AfterLifeManager Instance { get; private set; }
    internal bool HasActivePossession => _activeActor > 0 && _activeEnemyViewId > 0;
    internal bool IsLocalPlayerPossessed => HasActivePossession && PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == _activeActor;
    internal int ActiveActor => _activeActor;
    internal int ActiveEnemyIndex => _activeEnemyIndex;

    private enum MessageType : byte
    {
        Reset,
        Begin,
        End
    }

    /// <summary>
    /// Registers the event callback and the scene hook once, for this component's whole lifetime.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _networkEvent = new NetworkedEvent("MivaDor.State", OnNetworkEvent);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        StopLocalPossession();
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Every client clears its own state on a scene load; the master also broadcasts Reset so other
    /// clients clear theirs too.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ResetLocalState();
        if (PhotonNetwork.IsMasterClient)
            Raise(new object[] { (byte)MessageType.Reset });
    }

    /// <summary>
    /// Only the master judges end conditions, in priority order. A player who left gets a forced
    /// monster death and no head restore; a level that ended restores the head without killing; an
    /// expired timer kills the monster and restores; a dead monster just restores. Any ending
    /// starts EndPossession, which sets _ending, so it runs only once.
    /// </summary>
    private void Update()
    {
        if (!Plugin.Enabled.Value)
            return;

        if (IsLocalPlayerPossessed)
            UpdateLocalPossession();

        if (!PhotonNetwork.IsMasterClient || !HasActivePossession || _ending)
            return;

        ResolveActiveEnemy();
        if (_activeEnemyRoot)
            _lastEnemyPosition = _activeEnemyRoot.transform.position;

        // Room players are keyed by actor number, so this checks that the possessed player is
        // still connected.
        bool playerPresent = PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(_activeActor);
        bool levelActive = RunManager.instance && SemiFunc.RunIsLevel();
        bool timeElapsed = PhotonNetwork.Time >= _activeEndTime;
        bool enemyDead = IsActiveEnemyDead();

        if (!playerPresent)
        {
            StartCoroutine(EndPossession(true, false));
            return;
        }

        if (!levelActive)
        {
            StartCoroutine(EndPossession(false, true));
            return;
        }

        if (timeElapsed)
        {
            StartCoroutine(EndPossession(true, true));
            return;
        }

        if (enemyDead)
            StartCoroutine(EndPossession(false, true));
    }

    /// <summary>
    /// Called when a player dies; proceeds only on the master, once per scene, with no start under
    /// way, while the level runs and with at least the configured player count. Both flags are set
    /// before the coroutine starts so later deaths in the same frame are ignored.
    /// </summary>
    internal void TryHandleFirstDeath(PlayerAvatar avatar)
    {
        if (!Plugin.Enabled.Value || !PhotonNetwork.IsMasterClient || _roundConsumed || _startInProgress || HasActivePossession)
            return;
        if (!avatar || !GameAccess.IsDead(avatar) || !RunManager.instance || !SemiFunc.RunIsLevel())
            return;
        if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount < Plugin.MinimumPlayers.Value)
            return;

        int actor = avatar.photonView?.OwnerActorNr ?? -1;
        if (actor <= 0)
            return;

        _roundConsumed = true;
        _startInProgress = true;
        StartCoroutine(BeginPossession(avatar, actor));
    }

    internal bool IsPossessedAvatar(PlayerAvatar avatar)
    {
        return avatar && avatar.photonView && avatar.photonView.OwnerActorNr == _activeActor;
    }

    /// <summary>
    /// Matches the enemy root itself or any object under it.
    /// </summary>
    internal bool IsActiveEnemyComponent(Component component)
    {
        if (!HasActivePossession || !component)
            return false;
        ResolveActiveEnemy();
        if (!_activeEnemyRoot)
            return false;
        return component.gameObject == _activeEnemyRoot || component.transform.IsChildOf(_activeEnemyRoot.transform);
    }

    /// <summary>
    /// Accepts messages only from the player who is currently possessing.
    /// </summary>
    internal bool IsAuthorizedPossessedSender(PhotonMessageInfo info)
    {
        return HasActivePossession && info.Sender != null && info.Sender.ActorNumber == _activeActor;
    }

    private IEnumerator BeginPossession(PlayerAvatar avatar, int actor)
    {
        // The short real-time delay gives the death time to settle; the player must still be dead
        // and the level still running afterwards.
        yield return new WaitForSecondsRealtime(1.25f);
        if (!avatar || !GameAccess.IsDead(avatar) || !SemiFunc.RunIsLevel())
        {
            _startInProgress = false;
            yield break;
        }

        var candidates = MonsterCatalog.GetAvailableVanillaCandidates();
        if (candidates.Count == 0)
        {
            Plugin.Log.LogError("No verified vanilla monster prefab is currently available; possession was cancelled.");
            _startInProgress = false;
            yield break;
        }

        // Computed from the dead player's position, which is used as the fallback if no level
        // point works.
        Vector3 spawn = FindRemoteSpawnPosition(avatar.transform.position);
        var selected = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        GameObject root = null;

        try
        {
            // A room object belongs to the room, not to a player, so it stays in the room when
            // master-client authority is handed over.
            root = PhotonNetwork.InstantiateRoomObject(selected.Prefab.ResourcePath, spawn, Quaternion.identity, 0, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Failed to spawn possession monster: " + ex);
        }

        if (!root)
        {
            _startInProgress = false;
            yield break;
        }

        // The controller object may not exist on the first frame, so this checks once per frame
        // for up to 5 seconds of unscaled time.
        GameObject enemyObject = null;
        float timeout = 5f;
        while (timeout > 0f && !enemyObject)
        {
            enemyObject = selected.Definition.FindEnemyObject(root);
            timeout -= Time.unscaledDeltaTime;
            yield return null;
        }

        if (!enemyObject)
        {
            Plugin.Log.LogError("Spawned monster has no supported controller component: " + selected.Definition.Key);
            PhotonNetwork.Destroy(root);
            _startInProgress = false;
            yield break;
        }

        PhotonView enemyView = enemyObject.GetComponent<PhotonView>() ?? enemyObject.GetComponentInParent<PhotonView>();
        if (!enemyView)
        {
            Plugin.Log.LogError("Spawned monster has no PhotonView: " + selected.Definition.Key);
            PhotonNetwork.Destroy(root);
            _startInProgress = false;
            yield break;
        }

        EnemyParent enemyParent = root.GetComponent<EnemyParent>() ?? root.GetComponentInChildren<EnemyParent>(true);
        // The spawn timer is paused for the lifetime plus 30 seconds, for example 150 seconds for
        // a 120-second possession, so the monster outlasts the countdown.
        if (enemyParent)
            enemyParent.SpawnedTimerPause(Plugin.MonsterLifetime.Value + 30f);

        // Read before any handoff, so it names the master that started the possession.
        int originalMasterActor = PhotonNetwork.MasterClient?.ActorNumber ?? PhotonNetwork.LocalPlayer.ActorNumber;
        // The end time is in Photon server time, so every client works out the same remaining
        // time.
        double endTime = PhotonNetwork.Time + Plugin.MonsterLifetime.Value;
        // The payload order is type, actor, view id, monster key, end time and original master;
        // OnNetworkEvent reads the values by these positions.
        Raise(new object[]
        {
            (byte)MessageType.Begin,
            actor,
            enemyView.ViewID,
            selected.Definition.Key,
            endTime,
            originalMasterActor
        });

        // The possessed player becomes master so their client runs the enemy logic; if the dying
        // player is already master, no handoff is needed.
        if (actor != originalMasterActor)
        {
            Player possessedPlayer = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (possessedPlayer == null || !PhotonNetwork.SetMasterClient(possessedPlayer))
                Plugin.Log.LogError("Could not hand gameplay authority to the possessed player.");
        }

        Plugin.Log.LogInfo($"Player {actor} became {selected.Definition.DisplayName} for {Plugin.MonsterLifetime.Value:0} seconds.");
        _startInProgress = false;
    }

    /// <summary>
    /// forceMonsterDeath kills the monster before ending; restoreDeadPlayer chooses whether the
    /// death head becomes visible and is moved to the death position.
    /// </summary>
    private IEnumerator EndPossession(bool forceMonsterDeath, bool restoreDeadPlayer)
    {
        if (_ending || !HasActivePossession)
            yield break;

        _ending = true;
        ResolveActiveEnemy();
        Vector3 deathPosition = _activeEnemyRoot ? _activeEnemyRoot.transform.position : _lastEnemyPosition;

        if (forceMonsterDeath)
        {
            ForceKillActiveEnemy();
            // A short wait before authority moves back.
            yield return new WaitForSecondsRealtime(0.15f);
        }

        // Must run before End is raised and applied, because applying End clears
        // _originalMasterActor through ClearActiveState.
        RestoreOriginalMasterClient();

        Raise(new object[]
        {
            (byte)MessageType.End,
            _activeActor,
            restoreDeadPlayer,
            deathPosition.x,
            deathPosition.y,
            deathPosition.z
        });
        _ending = false;
    }

    /// <summary>
    /// Payloads that are empty, not an object array, from a sender that is not allowed, or too
    /// short for their type are ignored. Begin needs at least five values, and a missing sixth
    /// value becomes -1, so ApplyBegin falls back to the current master.
    /// </summary>
    private void OnNetworkEvent(EventData eventData)
    {
        if (eventData.CustomData is not object[] values || values.Length == 0)
            return;
        if (!IsStateSender(eventData.Sender))
            return;

        switch ((MessageType)Convert.ToByte(values[0]))
        {
            case MessageType.Reset:
                ResetLocalState();
                break;
            case MessageType.Begin when values.Length >= 5:
                ApplyBegin(
                    Convert.ToInt32(values[1]),
                    Convert.ToInt32(values[2]),
                    Convert.ToString(values[3]),
                    Convert.ToDouble(values[4]),
                    values.Length >= 6 ? Convert.ToInt32(values[5]) : -1);
                break;
            case MessageType.End when values.Length >= 6:
                ApplyEnd(
                    Convert.ToInt32(values[1]),
                    Convert.ToBoolean(values[2]),
                    new Vector3(Convert.ToSingle(values[3]), Convert.ToSingle(values[4]), Convert.ToSingle(values[5])));
                break;
        }
    }

    /// <summary>
    /// Outside a room every event is accepted. Inside one, events are accepted from this client,
    /// from the current master, and during a possession also from the possessed player or the
    /// original master, since either may be master while authority is changing hands.
    /// </summary>
    private bool IsStateSender(int sender)
    {
        if (!PhotonNetwork.InRoom)
            return true;
        if (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber)
            return true;
        if (PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber)
            return true;
        return HasActivePossession && sender > 0 && (sender == _activeActor || sender == _originalMasterActor);
    }

    /// <summary>
    /// Runs on every client, so non-master clients also mark the round as used and take the shared
    /// end time.
    /// </summary>
    private void ApplyBegin(int actor, int enemyViewId, string monsterKey, double endTime, int originalMasterActor)
    {
        _roundConsumed = true;
        _activeActor = actor;
        _activeEnemyViewId = enemyViewId;
        _activeMonsterKey = monsterKey;
        _activeEndTime = endTime;
        _originalMasterActor = originalMasterActor > 0 ? originalMasterActor : PhotonNetwork.MasterClient?.ActorNumber ?? -1;
        _ending = false;

        ResolveActiveEnemy();
        HideDeathHead(actor);
        // Only the possessed client marks the enemies as locally authoritative; every other client
        // sets this to false.
        SetEnemyAuthorityForThisClient();

        if (IsLocalPlayerPossessed)
            StartCoroutine(StartLocalPossessionWhenReady());
    }

    /// <summary>
    /// An End for a different actor is ignored. When restoreDeadPlayer is false, the head is
    /// neither moved nor shown: every renderer stays disabled and the actor's record is dropped.
    /// </summary>
    private void ApplyEnd(int actor, bool restoreDeadPlayer, Vector3 deathPosition)
    {
        if (actor != _activeActor)
            return;

        StopLocalPossession();
        if (restoreDeadPlayer)
            RestoreDeathHead(actor, deathPosition);
        else
            RestoreDeathHead(actor, deathPosition, false, false);
        ClearActiveState();
    }

    /// <summary>
    /// Runs only on the possessed client. It waits up to 8 seconds for the enemy's view to resolve,
    /// then in multiplayer up to 8 more seconds for this player to become master, and sets enemy
    /// authority again once that happens. Possession starts only if both the enemy and its catalog
    /// definition are found.
    /// </summary>
    private IEnumerator StartLocalPossessionWhenReady()
    {
        float timeout = 8f;
        while (timeout > 0f && !_activeEnemyObject)
        {
            ResolveActiveEnemy();
            timeout -= Time.unscaledDeltaTime;
            yield return null;
        }

        if (SemiFunc.IsMultiplayer())
        {
            float authorityTimeout = 8f;
            while (authorityTimeout > 0f && (PhotonNetwork.MasterClient == null || PhotonNetwork.MasterClient.ActorNumber != _activeActor))
            {
                authorityTimeout -= Time.unscaledDeltaTime;
                yield return null;
            }

            if (PhotonNetwork.MasterClient == null || PhotonNetwork.MasterClient.ActorNumber != _activeActor)
            {
                Plugin.Log.LogError("Possession input was not started because gameplay authority did not arrive.");
                yield break;
            }

            SetEnemyAuthorityForThisClient();
        }

        var definition = MonsterCatalog.Get(_activeMonsterKey);
        if (!_activeEnemyObject || definition == null)
        {
            Plugin.Log.LogError("Local possession could not start because the enemy or controller is unavailable.");
            yield break;
        }

        try
        {
            Camera gameplayCamera = GameDirector.instance ? GameDirector.instance.MainCamera : Camera.main;
            CaptureGameplayCamera(gameplayCamera);

            // The spectate camera is switched off during possession; its earlier enabled state is
            // kept so StopLocalPossession can put it back.
            if (SpectateCamera.instance)
            {
                _disabledSpectateCamera = SpectateCamera.instance;
                _spectateCameraWasEnabled = _disabledSpectateCamera.enabled;
                _disabledSpectateCamera.enabled = false;
            }
            // Called again after EnterPossession and the camera swap, since PrepareGameplayCamera
            // applies its settings to whichever camera OmniPossessionManager.MainCamera points to
            // at that moment.
            PrepareGameplayCamera();

            // The controller type needs a parameterless constructor and must implement
            // IPossessedController; if not, the exception is caught and logged below.
            var controller = (IPossessedController)Activator.CreateInstance(definition.ControllerType);
            OmniPossessionManager.EnterPossession(_activeEnemyObject, controller);
            EnsureDependencyUsesGameplayCamera();
            PrepareGameplayCamera();
            _countdown.Show();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Local possession controller failed: " + ex);
        }
    }

    /// <summary>
    /// Runs every frame on the possessed client. The remaining time never drops below zero, and the
    /// head is hidden again each frame. If this client is not master, it drives the controller's
    /// input and movement itself, and failures go only to the debug log.
    /// </summary>
    private void UpdateLocalPossession()
    {
        float remaining = Mathf.Max(0f, (float)(_activeEndTime - PhotonNetwork.Time));
        _countdown.UpdateTime(remaining);
        KeepDeathHeadHidden(_activeActor);
        PrepareGameplayCamera();

        if (!PhotonNetwork.IsMasterClient && OmniPossessionManager.IsPossessed && OmniPossessionManager.CurrentController != null)
        {
            try
            {
                OmniPossessionManager.CurrentController.HandleInputAndMovement();
            }
            catch (Exception ex)
            {
                Plugin.Debug("Remote controller update failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each step checks its own condition, so this can run with no possession active, as OnDestroy
    /// and ResetLocalState do. The spectate camera is set back to its Normal state through
    /// reflection, and its enabled state is restored.
    /// </summary>
    private void StopLocalPossession()
    {
        _countdown.Hide();

        if (OmniPossessionManager.IsPossessed)
        {
            try
            {
                OmniPossessionManager.ExitPossession();
            }
            catch (Exception ex)
            {
                Plugin.Debug("Possession cleanup failed: " + ex.Message);
            }
        }

        if (_disabledSpectateCamera)
        {
            try
            {
                SpectateUpdateStateMethod?.Invoke(_disabledSpectateCamera, new object[] { SpectateCamera.State.Normal });
            }
            catch (Exception ex)
            {
                Plugin.Debug("Spectate camera state restore failed: " + ex.Message);
            }

            _disabledSpectateCamera.enabled = _spectateCameraWasEnabled;
            _disabledSpectateCamera = null;
        }

        _possessionCamera = null;
        _possessionCameraOriginalParent = null;
    }

    /// <summary>
    /// Saves the camera's parent and local pose so they can be given to OmniPossessionManager
    /// later. The far clip comes from the spectate camera's previousFarClipPlane field if that is
    /// above 1, otherwise from the camera itself. For example, a field value of 0 and a camera
    /// value of 50 gives 50. The FOV comes from the default player zoom, then from the camera, and
    /// values of 1 or below are skipped.
    /// </summary>
    private void CaptureGameplayCamera(Camera gameplayCamera)
    {
        _possessionCamera = gameplayCamera;
        if (!_possessionCamera)
            return;

        Transform cameraTransform = _possessionCamera.transform;
        _possessionCameraOriginalParent = cameraTransform.parent;
        _possessionCameraOriginalLocalPosition = cameraTransform.localPosition;
        _possessionCameraOriginalLocalRotation = cameraTransform.localRotation;

        float spectateFarClipPlane = 0f;
        if (SpectateCamera.instance && SpectatePreviousFarClipField != null)
        {
            try
            {
                spectateFarClipPlane = Convert.ToSingle(SpectatePreviousFarClipField.GetValue(SpectateCamera.instance));
            }
            catch
            {
                spectateFarClipPlane = 0f;
            }
        }

        if (spectateFarClipPlane > 1f)
            _possessionFarClipPlane = spectateFarClipPlane;
        else if (_possessionCamera.farClipPlane > 1f)
            _possessionFarClipPlane = _possessionCamera.farClipPlane;

        if (CameraZoom.Instance && CameraZoom.Instance.playerZoomDefault > 1f)
            _possessionFieldOfView = CameraZoom.Instance.playerZoomDefault;
        else if (_possessionCamera.fieldOfView > 1f)
            _possessionFieldOfView = _possessionCamera.fieldOfView;
    }

    /// <summary>
    /// If the dependency picked some other camera, that camera is put back to its recorded pose.
    /// The dependency is then pointed at the gameplay camera with the pose saved before possession,
    /// so its exit restores this camera. The camera is detached to the scene root, and the audio
    /// listener is moved under it with its local pose kept.
    /// </summary>
    private void EnsureDependencyUsesGameplayCamera()
    {
        if (!_possessionCamera || OmniPossessionManager.MainCamera == _possessionCamera)
            return;

        Camera dependencyCamera = OmniPossessionManager.MainCamera;
        if (dependencyCamera)
        {
            Transform dependencyTransform = dependencyCamera.transform;
            dependencyTransform.SetParent(OmniPossessionManager.OriginalCamParent);
            dependencyTransform.localPosition = OmniPossessionManager.OriginalCamLocalPos;
            dependencyTransform.localRotation = OmniPossessionManager.OriginalCamLocalRot;
        }

        OmniPossessionManager.MainCamera = _possessionCamera;
        OmniPossessionManager.OriginalCamParent = _possessionCameraOriginalParent;
        OmniPossessionManager.OriginalCamLocalPos = _possessionCameraOriginalLocalPosition;
        OmniPossessionManager.OriginalCamLocalRot = _possessionCameraOriginalLocalRotation;
        _possessionCamera.transform.SetParent(null);

        if (OmniPossessionManager.CurrentAudioListener)
            OmniPossessionManager.CurrentAudioListener.transform.SetParent(_possessionCamera.transform, false);
    }

    /// <summary>
    /// Reapplied every frame because other systems can change these settings. The far clip never
    /// goes below 10; for example, a captured value of 5 becomes 10. Child cameras get the same
    /// FOV, and audio follows this camera.
    /// </summary>
    private void PrepareGameplayCamera()
    {
        Camera gameplayCamera = OmniPossessionManager.MainCamera ? OmniPossessionManager.MainCamera : _possessionCamera;
        if (!gameplayCamera)
            return;

        _possessionCamera = gameplayCamera;
        gameplayCamera.enabled = true;
        gameplayCamera.nearClipPlane = 0.01f;
        gameplayCamera.farClipPlane = Mathf.Max(_possessionFarClipPlane, 10f);
        gameplayCamera.fieldOfView = _possessionFieldOfView;

        foreach (Camera childCamera in gameplayCamera.GetComponentsInChildren<Camera>(true))
        {
            if (childCamera && childCamera != gameplayCamera)
                childCamera.fieldOfView = _possessionFieldOfView;
        }

        RenderSettings.fog = true;
        RenderSettings.fogStartDistance = 0f;

        if (PostProcessing.Instance)
            PostProcessing.Instance.SpectateReset();
        if (AudioManager.instance && AudioManager.instance.AudioListener)
            AudioManager.instance.AudioListener.TargetPositionTransform = gameplayCamera.transform;
    }

    /// <summary>
    /// Authority is restored first, while _originalMasterActor is still set. Coroutines are stopped
    /// next so a pending Begin or End cannot finish after the reset. Hidden heads are made visible
    /// again in place, without teleporting.
    /// </summary>
    private void ResetLocalState()
    {
        RestoreOriginalMasterClient();
        StopAllCoroutines();
        StopLocalPossession();
        // A copy of the keys is needed because RestoreDeathHead removes entries from the
        // dictionary.
        foreach (int actor in _hiddenHeadRenderers.Keys.ToArray())
            RestoreDeathHead(actor, Vector3.zero, true, false);
        _hiddenHeadRenderers.Clear();
        _roundConsumed = false;
        _startInProgress = false;
        _ending = false;
        ClearActiveState();
    }

    /// <summary>
    /// _roundConsumed is left as it is, so after an End no new possession can start until the next
    /// scene load.
    /// </summary>
    private void ClearActiveState()
    {
        _activeActor = -1;
        _activeEnemyViewId = -1;
        _activeEnemyIndex = -1;
        _activeMonsterKey = null;
        _activeEndTime = 0d;
        _originalMasterActor = -1;
        _activeEnemyObject = null;
        _activeEnemyRoot = null;
    }

    private void Raise(object[] payload)
    {
        _networkEvent.RaiseEvent(payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
    }

    /// <summary>
    /// Lazy lookup: the object is found from the view id, the root is the EnemyParent or else the
    /// topmost transform, and the enemy index is found once. Each value is cached after its first
    /// success.
    /// </summary>
    private void ResolveActiveEnemy()
    {
        if (!HasActivePossession)
            return;

        if (!_activeEnemyObject)
        {
            PhotonView view = PhotonView.Find(_activeEnemyViewId);
            _activeEnemyObject = view ? view.gameObject : null;
        }

        if (_activeEnemyObject && !_activeEnemyRoot)
        {
            EnemyParent enemyParent = _activeEnemyObject.GetComponentInParent<EnemyParent>(true);
            _activeEnemyRoot = enemyParent ? enemyParent.gameObject : _activeEnemyObject.transform.root.gameObject;
        }

        if (_activeEnemyObject && _activeEnemyIndex < 0)
        {
            Enemy enemy = _activeEnemyObject.GetComponent<Enemy>() ?? _activeEnemyObject.GetComponentInParent<Enemy>() ?? _activeEnemyObject.GetComponentInChildren<Enemy>(true);
            if (enemy)
                _activeEnemyIndex = SemiFunc.EnemyGetIndex(enemy);
        }
    }

    private void SetEnemyAuthorityForThisClient()
    {
        ResolveActiveEnemy();
        if (!_activeEnemyRoot)
            return;

        bool local = IsLocalPlayerPossessed;
        // Sets Enemy's private MasterClient field on every enemy under the root.
        foreach (Enemy enemy in _activeEnemyRoot.GetComponentsInChildren<Enemy>(true))
            AccessTools.Field(typeof(Enemy), "MasterClient")?.SetValue(enemy, local);
    }

    /// <summary>
    /// Only the current master can reassign the master client, and nothing happens if this client
    /// already is the original master. If the original master has left, the remaining player with
    /// the lowest actor number who is not possessing gets it. For example, with players 3 and 4
    /// left and 3 possessing, player 4 gets it.
    /// </summary>
    private void RestoreOriginalMasterClient()
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return;
        if (_originalMasterActor <= 0 || PhotonNetwork.LocalPlayer == null || PhotonNetwork.LocalPlayer.ActorNumber == _originalMasterActor)
            return;

        Player original = PhotonNetwork.CurrentRoom?.GetPlayer(_originalMasterActor);
        if (original == null && PhotonNetwork.CurrentRoom != null)
        {
            original = PhotonNetwork.CurrentRoom.Players.Values
                .Where(player => player != null && player.ActorNumber != _activeActor)
                .OrderBy(player => player.ActorNumber)
                .FirstOrDefault();
        }

        if (original != null && !PhotonNetwork.SetMasterClient(original))
            Plugin.Log.LogWarning("Could not immediately restore the original gameplay authority.");
    }

    /// <summary>
    /// A missing or inactive root counts as dead, and a root with no health component counts as
    /// alive. A missing healthCurrent field is treated as 1, so only the dead flag decides.
    /// </summary>
    private bool IsActiveEnemyDead()
    {
        ResolveActiveEnemy();
        if (!_activeEnemyRoot || !_activeEnemyRoot.activeInHierarchy)
            return true;

        EnemyHealth health = _activeEnemyRoot.GetComponentInChildren<EnemyHealth>(true);
        if (!health)
            return false;

        var deadField = AccessTools.Field(typeof(EnemyHealth), "dead");
        var healthField = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        bool dead = deadField != null && Convert.ToBoolean(deadField.GetValue(health));
        int current = healthField == null ? 1 : Convert.ToInt32(healthField.GetValue(health));
        return dead || current <= 0;
    }

    /// <summary>
    /// Damage resistance is set to zero, then a huge hit is applied so the normal death runs. If
    /// there is no health component or the hit throws, the whole root is destroyed over the
    /// network.
    /// </summary>
    private void ForceKillActiveEnemy()
    {
        ResolveActiveEnemy();
        if (!_activeEnemyRoot)
            return;

        EnemyHealth health = _activeEnemyRoot.GetComponentInChildren<EnemyHealth>(true);
        if (health)
        {
            try
            {
                AccessTools.Field(typeof(EnemyHealth), "damageResistance")?.SetValue(health, 0f);
                health.Hurt(1000000, Vector3.up);
                return;
            }
            catch (Exception ex)
            {
                Plugin.Debug("Normal forced enemy death failed: " + ex.Message);
            }
        }

        if (_activeEnemyRoot)
            PhotonNetwork.Destroy(_activeEnemyRoot);
    }

    /// <summary>
    /// Each level point is snapped to the navmesh within 4 units. Its score is the distance to the
    /// nearest living player, plus 1000 if no living player can see it. A point is acceptable if it
    /// is hidden and at least the minimum distance away. An acceptable point always beats an
    /// unacceptable one, and within each group the higher score wins. For example, with a minimum
    /// of 20, a hidden point at 25 (score 1025) beats a visible one at 40. With no living players,
    /// each point scores 1000 plus 1000 and counts as hidden.
    /// </summary>
    private Vector3 FindRemoteSpawnPosition(Vector3 fallback)
    {
        var players = SemiFunc.PlayerGetAll()
            .Where(player => player && !GameAccess.IsDead(player) && !GameAccess.IsDisabled(player))
            .ToList();
        List<LevelPoint> points = LevelGenerator.Instance && LevelGenerator.Instance.LevelPathPoints != null
            ? LevelGenerator.Instance.LevelPathPoints.Where(point => point).ToList()
            : FindObjectsOfType<LevelPoint>().Where(point => point).ToList();

        Vector3 best = fallback;
        float bestScore = float.MinValue;
        bool bestAcceptable = false;

        foreach (LevelPoint point in points)
        {
            if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                continue;

            Vector3 candidate = hit.position;
            float distance = players.Count == 0 ? 1000f : players.Min(player => Vector3.Distance(candidate, player.transform.position));
            bool hidden = players.All(player => !HasDirectLineOfSight(player, candidate));
            bool acceptable = distance >= Plugin.MinimumSpawnDistance.Value && hidden;
            float score = distance + (hidden ? 1000f : 0f);

            if ((acceptable && !bestAcceptable) || (acceptable == bestAcceptable && score > bestScore))
            {
                bestAcceptable = acceptable;
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Casts a ray between eye heights 1 unit above the player and the candidate, against the
    /// Default and RoomVolume layers, ignoring triggers. Points within 0.1 units count as seen, and
    /// no hit means the player can see the point.
    /// </summary>
    private static bool HasDirectLineOfSight(PlayerAvatar player, Vector3 candidate)
    {
        Vector3 playerEye = player.playerAvatarVisuals
            ? player.playerAvatarVisuals.transform.position + Vector3.up
            : player.transform.position + Vector3.up;
        Vector3 monsterEye = candidate + Vector3.up;
        Vector3 direction = monsterEye - playerEye;
        float distance = direction.magnitude;
        if (distance <= 0.1f)
            return true;

        LayerMask blockingLayers = LayerMask.GetMask("Default", "RoomVolume");
        return !Physics.Raycast(playerEye, direction.normalized, distance, blockingLayers, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Saves each renderer's enabled state before switching it off, replacing any earlier record
    /// for the same actor.
    /// </summary>
    private void HideDeathHead(int actor)
    {
        PlayerAvatar avatar = FindAvatar(actor);
        PlayerDeathHead head = GameAccess.DeathHead(avatar);
        if (!avatar || !head)
            return;

        Renderer[] renderers = head.GetComponentsInChildren<Renderer>(true);
        var stored = new Dictionary<Renderer, bool>();
        foreach (Renderer renderer in renderers)
        {
            if (!renderer)
                continue;
            stored[renderer] = renderer.enabled;
            renderer.enabled = false;
        }

        _hiddenHeadRenderers[actor] = stored;
        KeepDeathHeadHidden(actor);
    }

    /// <summary>
    /// Renews a one-second grab-disable override on every call, so the head cannot be picked up
    /// while this runs each frame.
    /// </summary>
    private void KeepDeathHeadHidden(int actor)
    {
        PlayerAvatar avatar = FindAvatar(actor);
        PlayerDeathHead head = GameAccess.DeathHead(avatar);
        if (!avatar || !head)
            return;

        PhysGrabObject grabObject = GameAccess.HeadGrabObject(head);
        grabObject?.OverrideGrabDisable(1f);

        if (_hiddenHeadRenderers.TryGetValue(actor, out var stored))
        {
            foreach (Renderer renderer in stored.Keys)
            {
                if (renderer)
                    renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Only the master teleports the head, to 0.35 units above the position. Each renderer goes
    /// back to its saved state only when visible is true, and the record is then removed.
    /// </summary>
    private void RestoreDeathHead(int actor, Vector3 position, bool visible = true, bool teleport = true)
    {
        PlayerAvatar avatar = FindAvatar(actor);
        PlayerDeathHead head = GameAccess.DeathHead(avatar);
        if (!avatar || !head)
            return;

        PhysGrabObject grabObject = GameAccess.HeadGrabObject(head);
        if (teleport && PhotonNetwork.IsMasterClient && grabObject)
            grabObject.Teleport(position + Vector3.up * 0.35f, Quaternion.identity);

        if (_hiddenHeadRenderers.TryGetValue(actor, out var stored))
        {
            foreach (var entry in stored)
            {
                if (entry.Key)
                    entry.Key.enabled = visible && entry.Value;
            }
            _hiddenHeadRenderers.Remove(actor);
        }
    }

    private static PlayerAvatar FindAvatar(int actor)
    {
        return SemiFunc.PlayerGetAll().FirstOrDefault(avatar => avatar && avatar.photonView && avatar.photonView.OwnerActorNr == actor);
    }
}
