/*
 * Gives the player a chainsaw form. Five kinematic clones of a chainsaw object, found among loaded
 * objects, follow the hands, the head and the upper chest, and with them come higher speed and
 * height, health regeneration, sounds, a red screen tint and grappling chains. Core is the single
 * MelonMod: OnUpdate binds the rig and runs input, audio, tint, the chest starter and chains;
 * OnFixedUpdate moves the saws and pulls chained bodies; OnLateUpdate redraws the chains. A
 * three-value mode (off, on, retracting) gates nearly every step. Each level load runs CleanupAll,
 * and binding then starts over.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core.Grabbers;

// The loader creates Core from this; with no developer and game name the mod is universal.
[assembly: MelonInfo(typeof(PochitaTrueForm.Core), "Pochita True Form", "0.3.0", "Pochita True Form")]
[assembly: MelonGame]

namespace PochitaTrueForm
{
    /// <summary>
    /// Holds all state in instance fields except the static probe flag, so one instance serves
    /// every level. Nearly every per-frame step returns early until Bind has found the rig.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Bind tries this exact name first. If no object has it, FindRigByPrefix takes the first
        /// transform whose name starts with Hexa4Rig, ignoring case.
        /// </summary>
        private const string RigName = "Hexa4Rig26.10.23";
        /// <summary>
        /// These are object names, not paths. FindDeep matches them against every descendant of the
        /// rig, and IsHandCollider compares ancestor names with them.
        /// </summary>
        private const string LeftHandPath = "Physics LeftHand";
        private const string RightHandPath = "Physics RightHand";
        /// <summary>
        /// Serves twice: as the preferences category identifier, and as the name of the subfolder
        /// under SoundDir that holds the wav files.
        /// </summary>
        private const string SoundFolder = "PochitaTrueForm";
        /// <summary>
        /// Metres a hand saw starts behind its target along the anchor's forward axis; elbow saws
        /// use 0.15 instead. SawOrigin also uses this value to place a head origin in front of the
        /// camera.
        /// </summary>
        private const float DeployDistance = 0.4f;
        /// <summary>
        /// Seconds for a saw's progress to run between 0 and 1. At a fixed step of 0.02 s, each
        /// step moves progress by 0.02 / 0.15 = 0.133, so a full deploy takes about eight steps.
        /// </summary>
        private const float DeployDuration = 0.15f;
        /// <summary>
        /// Multiplied by the step time to give the lerp and slerp fraction. At 0.02 s this is 2.6,
        /// which Vector3.Lerp and Quaternion.Slerp clamp to 1, so the saw reaches its target pose
        /// in one step unless a cap below limits it.
        /// </summary>
        private const float LerpSpeed = 130f;
        /// <summary>
        /// The per-step caps are MaxSpeed × dt metres and MaxAngularSpeed × dt degrees, for example
        /// 3 m and 180° at a 0.02 s step.
        /// </summary>
        private const float MaxSpeed = 150f;
        private const float MaxAngularSpeed = 9000f;
        /// <summary>
        /// Hand saw offsets and grip rotations, in the hand's local space. The left and right
        /// rotations differ only in the sign of the 90° roll, which mirrors the grip.
        /// </summary>
        private static readonly Vector3 OffsetRight = new Vector3(0f, 0.06f, -0.03f);
        private static readonly Vector3 OffsetLeft = new Vector3(0f, -0.14f, -0.03f);
        private static readonly Quaternion RotRight = Quaternion.Euler(0f, 180f, 90f);
        private static readonly Quaternion RotLeft = Quaternion.Euler(0f, 180f, -90f);
        /// <summary>
        /// Seconds between prefab searches in OnUpdate while no chainsaw source has been found.
        /// </summary>
        private const float SearchInterval = 2f;
        /// <summary>
        /// Values held in _mode. Off has no saws. On is set once all five saws have spawned.
        /// Retract slides the saws back until UpdateSaw has destroyed each one, and then
        /// OnFixedUpdate sets off again.
        /// </summary>
        private const int ModeOff = 0;
        private const int ModeOn = 1;
        private const int ModeRetract = 2;

        /// <summary>
        /// Preference entries are read each time they are used, so most edits apply on the next
        /// spawn or frame. _cfgVer drives the one-way migrations in OnInitializeMelon.
        /// </summary>
        private MelonPreferences_Category _cfg;
        private MelonPreferences_Entry<float> _volIdle;
        private MelonPreferences_Entry<float> _volRev;
        private MelonPreferences_Entry<float> _volStart, _volStop;
        private MelonPreferences_Entry<float> _headX, _headY, _headZ;
        private MelonPreferences_Entry<float> _headPitch, _headYaw, _headRoll, _headScale, _handScale;
        private MelonPreferences_Entry<bool> _movieSounds;
        private MelonPreferences_Entry<float> _voiceVolume;
        private MelonPreferences_Entry<bool> _starterEnabled;
        private MelonPreferences_Entry<float> _starterOut, _starterDown, _starterPull, _starterScale, _starterDelay;
        private MelonPreferences_Entry<bool> _tintEnabled, _bloodEnabled;
        private MelonPreferences_Entry<float> _bloodAmount, _tintIntensity;
        private MelonPreferences_Entry<int> _cfgVer;

        private Transform _rig;
        private HVRHexaBodyInputs _inputs;
        private HVRHandGrabber _leftGrabber;
        private HVRHandGrabber _rightGrabber;
        private Transform _leftHand;
        private Transform _rightHand;
        /// <summary>
        /// Bind points both elbow fields at the same upper chest transform, or at the rig root when
        /// that is missing. The two elbow saws differ only in their offsets.
        /// </summary>
        private Transform _leftElbow;
        private Transform _rightElbow;
        private Camera _cam;
        /// <summary>
        /// The chainsaw object that SpawnSaw clones and that EnsureStarter copies the pull handle
        /// and cable from. It is cleared on each level load and searched for again.
        /// </summary>
        private GameObject _prefab;
        private Saw _leftSaw;
        private Saw _rightSaw;
        private Saw _headSaw;
        private Saw _leftElbowSaw;
        private Saw _rightElbowSaw;
        /// <summary>
        /// Found lazily by BoostSpeed. StartHeightTransition does nothing while it is null.
        /// </summary>
        private Il2CppHexabodyVR.PlayerController.HexaBodyPlayer4 _player;
        /// <summary>
        /// Found lazily by UpdateRegen the first time regeneration runs.
        /// </summary>
        private PlayerHealthManager _health;
        /// <summary>
        /// Walk and run speeds read before the boost. _speedBoosted guards BoostSpeed and
        /// RestoreSpeed, so the 1.4 factor is applied and removed in pairs.
        /// </summary>
        private float _savedWalk;
        private float _savedRun;
        private bool _speedBoosted;
        /// <summary>
        /// Body scale while the saws are out. A HeightCore.Current within 0.01 of this value counts
        /// as scaled.
        /// </summary>
        private const float HeightFactor = 1.2f;
        /// <summary>
        /// True while a HeightTransition coroutine runs. The routine handle lets
        /// StartHeightTransition and CleanupAll stop it.
        /// </summary>
        private bool _transition;
        private object _transitionRoutine;
        private bool _scaled;
        private GameObject _fadeGo;
        private Material _fadeMat;
        private int _mode;
        /// <summary>
        /// The last trigger state written to the saw managers. HandleRev only acts when the state
        /// it reads differs from this one.
        /// </summary>
        private bool _rev;
        /// <summary>
        /// Toggle button state in the previous frame, so that a held button toggles only once.
        /// </summary>
        private bool _wasB;
        /// <summary>
        /// Countdowns: _bindTimer retries Bind each second, _searchTimer spaces prefab searches,
        /// and _camTimer spaces camera lookups.
        /// </summary>
        private float _bindTimer;
        private float _searchTimer;
        private float _camTimer;
        /// <summary>
        /// _chains holds the live chains. _playerRbs caches the player bodies used for wall pulls.
        /// _rigColliders caches the rig colliders that the saws and the starter ignore.
        /// </summary>
        private readonly System.Collections.Generic.List<Chain> _chains = new System.Collections.Generic.List<Chain>();
        private readonly System.Collections.Generic.List<Rigidbody> _playerRbs = new System.Collections.Generic.List<Rigidbody>();
        private readonly System.Collections.Generic.List<Collider> _rigColliders = new System.Collections.Generic.List<Collider>();
        /// <summary>
        /// One fired chain. It has a line renderer, 16 cube pieces and three materials it owns. It
        /// also has either an enemy with the rigidbodies to pull, or a fixed wall point when
        /// wallHook is set.
        /// </summary>
        private sealed class Chain
        {
            public LineRenderer line;
            public Material mat;
            public Material linkMat;
            public Material toothMat;
            public System.Collections.Generic.List<Transform> pieces = new System.Collections.Generic.List<Transform>();
            public StickHealth enemy;
            public Rigidbody[] rbs;
            /// <summary>
            /// origin is refreshed every LateUpdate from the hand saw's position. anchor is used
            /// only by wall chains.
            /// </summary>
            public Vector3 origin;
            public Vector3 anchor;
            public bool wallHook;
            /// <summary>
            /// The chosen side, passed back to SawOrigin each frame to pick the saw the chain
            /// starts from.
            /// </summary>
            public bool rightSide;
            /// <summary>
            /// Seconds since firing. UpdateChains releases any chain older than 8 s.
            /// </summary>
            public float age;
        }

        /// <summary>
        /// One spawned saw. Its kind flags choose the anchor in GetAnchor. pos, rot and progress
        /// form the simulated pose that UpdateSaw advances and writes to the rigidbody.
        /// </summary>
        private sealed class Saw
        {
            public bool isHead;
            public bool isElbow;
            public bool isLeft;
            public Transform hand;
            /// <summary>
            /// Set only for elbow saws; hand and head saws leave it null.
            /// </summary>
            public Transform anchor;
            public GameObject go;
            public Rigidbody rb;
            public ChainsawManager mgr;
            public Vector3 offset;
            public Quaternion grip;
            public float deployDistance;
            /// <summary>
            /// Deploy fraction from 0 to 1. It rises while on and falls while retracting, and the
            /// saw is destroyed when it reaches 0.
            /// </summary>
            public float progress;
            public Vector3 pos;
            public Quaternion rot;
            /// <summary>
            /// Holds only the enabled colliders on cutting parts. SpawnSaw disables all other
            /// colliders.
            /// </summary>
            public System.Collections.Generic.List<Collider> colliders = new System.Collections.Generic.List<Collider>();
        }

        /// <summary>
        /// An audio object with three sources: an idle loop, a rev loop, and a one-shot source for
        /// the start and stop clips. SetupAudio creates it and CleanupAll destroys it.
        /// </summary>
        private GameObject _audioGo;
        private AudioSource _idleAudio;
        private AudioSource _revAudio;
        private AudioSource _oneShot;
        private AudioClip _startClip;
        private AudioClip _stopClip;
        /// <summary>
        /// _voiceReady and _armorReady mean their Mci aliases opened. _screamPlayed limits the
        /// scream to one per spawn. _movieLoaded makes the sound loading run only once.
        /// </summary>
        private bool _voiceReady;
        private bool _musicReady;
        private bool _armorReady;
        private bool _screamPlayed;
        private bool _movieLoaded;
        /// <summary>
        /// Chest starter objects: an anchor under the pelvis, a cloned handle that follows a
        /// holding hand, and a cable drawn between a start point and the handle's cable end.
        /// </summary>
        private Transform _starterAnchor;
        private Transform _starterHandle;
        private Transform _cableStart;
        private Rigidbody _starterRb;
        private Il2CppHurricaneVR.Framework.Core.HVRGrabbable _starterGrab;
        private LineRenderer _starterCable;
        private Transform _cableEnd;
        private Transform _starterHand;
        private Quaternion _starterGrip;
        /// <summary>
        /// Set once a starter build has been attempted, so a failed build is not retried until
        /// CleanupAll clears the flag.
        /// </summary>
        private bool _starterTried;
        private bool _starterHeld;
        /// <summary>
        /// _pulled marks that the current pull has already started the countdown in _pullTimer.
        /// </summary>
        private bool _pulled;
        private float _pullTimer;
        /// <summary>
        /// The handle's rest pose in anchor space. The handle springs back to it when not held.
        /// </summary>
        private Quaternion _starterBaseRot;
        private Vector3 _starterBasePos;
        /// <summary>
        /// _voiceDelay counts down to the scream. _engineDelay holds the loops silent while it is
        /// above zero.
        /// </summary>
        private float _voiceDelay;
        private float _engineDelay;
        private GameObject _tintGo;
        private MeshRenderer _tintRenderer;
        private Material _tintMat;
        private Material _bloodMat;
        /// <summary>
        /// Current tint alpha, eased toward its target in UpdateTint.
        /// </summary>
        private float _tintAlpha;

        /// <summary>
        /// Static, so DumpProbe logs once per process rather than once per level.
        /// </summary>
        private static bool _dumpedProbe;

        public override void OnInitializeMelon()
        {
            HeightCore.Init(LoggerInstance);
            // Entries take their defaults only if they are absent from the saved file; stored
            // values win. That is why the version blocks below overwrite some of them.
            _cfg = MelonPreferences.CreateCategory(SoundFolder, "Pochita True Form");
            _volIdle = _cfg.CreateEntry("IdleVolume", 0f, "Громкость холостого хода");
            _volRev = _cfg.CreateEntry("RevVolume", 0.75f, "Громкость газа");
            _volStart = _cfg.CreateEntry("StartVolume", 0f, "Громкость запуска пилы");
            _volStop = _cfg.CreateEntry("StopVolume", 0f, "Громкость остановки");
            _headX = _cfg.CreateEntry("HeadOffsetX", 0f, "Пила на голове: сдвиг вправо");
            _headY = _cfg.CreateEntry("HeadOffsetY", 0.05f, "Пила на голове: сдвиг вверх");
            _headZ = _cfg.CreateEntry("HeadOffsetZ", 0.1f, "Пила на голове: сдвиг вперёд");
            _headPitch = _cfg.CreateEntry("HeadPitch", -22f, "Пила на голове: наклон вверх, градусы");
            _headYaw = _cfg.CreateEntry("HeadYaw", 0f, "Пила на голове: поворот, градусы");
            _headRoll = _cfg.CreateEntry("HeadRoll", 90f, "Пила на голове: крен, градусы");
            _headScale = _cfg.CreateEntry("HeadScale", 1f, "Размер пилы на голове");
            _handScale = _cfg.CreateEntry("HandScale", 1f, "Размер пил на руках");
            _movieSounds = _cfg.CreateEntry("MovieSounds", true, "Фраза Денджи");
            _voiceVolume = _cfg.CreateEntry("VoiceVolume", 0.95f, "Громкость фразы Денджи");
            _starterEnabled = _cfg.CreateEntry("StarterEnabled", true, "Стартер на груди (B только убирает пилы)");
            _starterOut = _cfg.CreateEntry("StarterOut", 0.15f, "Стартер: вынос от тела");
            _starterDown = _cfg.CreateEntry("StarterDown", 0.3f, "Стартер: высота от таза");
            _starterPull = _cfg.CreateEntry("StarterPull", 0.22f, "Стартер: длина выдергивания");
            _starterScale = _cfg.CreateEntry("StarterScale", 1f, "Стартер: размер");
            _starterDelay = _cfg.CreateEntry("StarterDelay", 0.35f, "Стартер: задержка перед выпуском пил");
            _tintEnabled = _cfg.CreateEntry("TintEnabled", true, "Красный экран при включении");
            _bloodEnabled = _cfg.CreateEntry("BloodEnabled", true, "Кровь из рук и головы при выпуске");
            _bloodAmount = _cfg.CreateEntry("BloodAmount", 1f, "Количество крови (множитель)");
            _tintIntensity = _cfg.CreateEntry("TintIntensity", 0.2f, "Красный экран: сила 0-1");
            _cfgVer = _cfg.CreateEntry("ConfigVersion", 1, "Версия конфига");
            // Each block runs when the stored version is below its number, forces its values and
            // raises the version. A new file starts at 1 and passes all four blocks, ending at 5,
            // so its start volume ends at 0.8 despite the default of 0. A file already at 3 runs
            // only the last two blocks.
            if (_cfgVer.Value < 2)
            {
                _headX.Value = 0f;
                _headY.Value = 0.05f;
                _headZ.Value = 0.1f;
                _headPitch.Value = -22f;
                _headRoll.Value = 90f;
                _volStart.Value = 0.5f;
                _cfgVer.Value = 2;
            }
            if (_cfgVer.Value < 3)
            {
                _volStart.Value = 0.8f;
                _cfgVer.Value = 3;
            }
            if (_cfgVer.Value < 4)
            {
                _starterDown.Value = 0.3f;
                _starterOut.Value = 0.15f;
                _cfgVer.Value = 4;
            }
            if (_cfgVer.Value < 5)
            {
                _starterDelay.Value = 0.35f;
                _cfgVer.Value = 5;
            }
            LoggerInstance.Msg("========================================");
            LoggerInstance.Msg("Denji Chainsaws v0.3.0");
            LoggerInstance.Msg("Стартер на груди - выпустить, B / Menu - убрать");
            LoggerInstance.Msg("Курок - дать газу");
            LoggerInstance.Msg("========================================");
        }

        /// <summary>
        /// Runs on every level load. All mod objects are removed first, then Extras.SceneReset
        /// runs. Menu scenes stop there with _rig left null, so OnUpdate keeps retrying Bind each
        /// second.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            CleanupAll();
            Extras.SceneReset();
            if (sceneName == "MainMenuScene" || sceneName == "IntroScene")
            {
                return;
            }
            // With the timer at zero, a failed Bind here is retried on the next OnUpdate rather
            // than a second later.
            _bindTimer = 0f;
            Bind();
        }

        /// <summary>
        /// The two voice aliases are closed only here, because they stay loaded across levels. The
        /// music alias is closed through CleanupAll.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            CleanupAll();
            Mci.Close("pochita_armor");
            Mci.Close("pochita_scream");
        }

        /// <summary>
        /// Order matters. The camera is found before anything that anchors to it. The toggle runs
        /// before rev and chain handling, so both see the new mode in the same frame. EnsureStarter
        /// runs before UpdateStarter, so a handle built this frame is updated at once.
        /// </summary>
        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            UpdateCamera();
            // While unbound, Bind is retried once per second.
            if (_rig == null)
            {
                _bindTimer -= dt;
                if (_bindTimer <= 0f)
                {
                    _bindTimer = 1f;
                    Bind();
                }
            }
            if (_rig == null)
            {
                return;
            }
            _searchTimer -= dt;
            // Prefab searches scan all loaded objects, so they are spaced by SearchInterval and
            // stop once a source is found.
            if (_prefab == null && _searchTimer <= 0f)
            {
                _searchTimer = SearchInterval;
                FindPrefab();
            }
            HandleToggle();
            HandleRev();
            UpdateAudio(dt);
            UpdateTint(dt);
            EnsureStarter();
            UpdateStarter();
            UpdateChains(dt);
            UpdateRegen(dt);
        }

        public override void OnLateUpdate()
        {
            LateChains();
            HeightCore.Instance?.OnFrame();
        }

        public override void OnFixedUpdate()
        {
            // Chain pulls run before the mode check, so chains keep pulling in any mode.
            // UpdateChains is what releases them all when the mode is not on.
            FixedChains();
            if (_mode == ModeOff)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            // UpdateSaw returns at once for a null slot, so saws already destroyed during a
            // retract are skipped.
            UpdateSaw(_leftSaw, dt);
            UpdateSaw(_rightSaw, dt);
            UpdateSaw(_headSaw, dt);
            UpdateSaw(_leftElbowSaw, dt);
            UpdateSaw(_rightElbowSaw, dt);
            // DestroySaw nulls the matching field. Once the retract has shrunk all five saws,
            // every field is null and the mode returns to off, which lets the starter and the
            // toggle spawn again.
            if (_mode == ModeRetract && _leftSaw == null && _rightSaw == null && _headSaw == null
                && _leftElbowSaw == null && _rightElbowSaw == null)
            {
                _mode = ModeOff;
                _rev = false;
            }
        }

        /// <summary>
        /// Looks up the rig and the references every other step needs. _rig is set first, so
        /// OnUpdate stops retrying even if hands or inputs are missing. Those stay null until Bind
        /// runs again, which happens only while _rig is null or destroyed.
        /// </summary>
        private void Bind()
        {
            GameObject rigObj = GameObject.Find(RigName);
            if (rigObj == null)
            {
                rigObj = FindRigByPrefix();
            }
            if (rigObj == null)
            {
                return;
            }
            _rig = rigObj.transform;
            _inputs = rigObj.GetComponentInChildren<HVRHexaBodyInputs>();
            if (_inputs == null)
            {
                // Falls back to any HVRHexaBodyInputs in the scene when the rig holds none.
                _inputs = UnityEngine.Object.FindObjectOfType<HVRHexaBodyInputs>();
            }
            _leftHand = FindDeep(_rig, LeftHandPath);
            _rightHand = FindDeep(_rig, RightHandPath);
            _leftElbow = FindDeep(_rig, "PlayerUpperChest");
            if (_leftElbow == null)
            {
                _leftElbow = _rig;
            }
            _rightElbow = _leftElbow;
            // The grabber may sit on the hand object or below it. It is used only to refuse a
            // spawn or a starter hold while that hand is holding something.
            _leftGrabber = _leftHand != null ? _leftHand.GetComponent<HVRHandGrabber>() : null;
            if (_leftGrabber == null && _leftHand != null)
            {
                _leftGrabber = _leftHand.GetComponentInChildren<HVRHandGrabber>();
            }
            _rightGrabber = _rightHand != null ? _rightHand.GetComponent<HVRHandGrabber>() : null;
            if (_rightGrabber == null && _rightHand != null)
            {
                _rightGrabber = _rightHand.GetComponentInChildren<HVRHandGrabber>();
            }
            LoggerInstance.Msg("rig=" + rigObj.name + " inputs=" + (_inputs != null) + " L=" + (_leftHand != null) + " R=" + (_rightHand != null));
        }

        /// <summary>
        /// Caches the camera once found. While none is found, it looks again once per second:
        /// Camera.main first, then the first camera rendering to both eyes, then any camera at all.
        /// </summary>
        private void UpdateCamera()
        {
            if (_cam != null)
            {
                return;
            }
            _camTimer -= Time.deltaTime;
            if (_camTimer > 0f)
            {
                return;
            }
            _camTimer = 1f;
            _cam = Camera.main;
            if (_cam != null)
            {
                return;
            }
            Camera[] all = Camera.allCameras;
            if (all == null)
            {
                return;
            }
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null)
                {
                    continue;
                }
                if (all[i].stereoTargetEye == StereoTargetEyeMask.Both)
                {
                    _cam = all[i];
                    break;
                }
            }
            if (_cam == null && all.Length > 0)
            {
                _cam = all[0];
            }
        }

        /// <summary>
        /// Edge-detects the toggle button on both controllers. With the starter enabled and built,
        /// a press can only retract the saws, and spawning is left to the starter. Otherwise a
        /// press toggles both ways.
        /// </summary>
        private void HandleToggle()
        {
            if (_inputs == null)
            {
                return;
            }
            var left = _inputs.LeftController;
            var right = _inputs.RightController;
            bool pressed = IsTogglePressed(left) || IsTogglePressed(right);
            if (pressed && !_wasB)
            {
                if (_starterEnabled.Value && _starterHandle != null)
                {
                    if (_mode == ModeOn)
                    {
                        Toggle();
                    }
                }
                else
                {
                    Toggle();
                }
            }
            _wasB = pressed;
        }

        /// <summary>
        /// Vive controllers use the trackpad or the menu button; every other type uses the
        /// secondary button. An exception from the controller counts as not pressed.
        /// </summary>
        private static bool IsTogglePressed(Il2CppHurricaneVR.Framework.Shared.HVRController controller)
        {
            if (controller == null)
            {
                return false;
            }
            try
            {
                if (controller.ControllerType == Il2CppHurricaneVR.Framework.Shared.HVRControllerType.Vive)
                {
                    return controller.TrackpadButtonState.Active || controller.MenuButtonState.Active;
                }
                return controller.SecondaryButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Presses while retracting are ignored, so no spawn starts while the old saws are still
        /// sliding back. From off, a hand that is holding something blocks the spawn.
        /// </summary>
        private void Toggle()
        {
            if (_mode == ModeRetract)
            {
                return;
            }
            if (_mode == ModeOn)
            {
                RetractAll();
                return;
            }
            if ((_leftGrabber != null && _leftGrabber.IsGrabbing) || (_rightGrabber != null && _rightGrabber.IsGrabbing))
            {
                return;
            }
            SpawnAll();
        }

        /// <summary>
        /// While on, either trigger revs. The saw managers are written only when the combined state
        /// changes, so a held trigger writes once.
        /// </summary>
        private void HandleRev()
        {
            if (_mode != ModeOn)
            {
                return;
            }
            if (_inputs == null)
            {
                return;
            }
            var left = _inputs.LeftController;
            var right = _inputs.RightController;
            bool revved = (left != null && left.TriggerButtonState.Active) || (right != null && right.TriggerButtonState.Active);
            if (revved == _rev)
            {
                return;
            }
            _rev = revved;
            ApplyRev(revved);
        }

        /// <summary>
        /// Sets the rev flag on the two hand saws and the head saw.
        /// </summary>
        private void ApplyRev(bool revved)
        {
            SetRev(_leftSaw, revved);
            SetRev(_rightSaw, revved);
            SetRev(_headSaw, revved);
        }

        /// <summary>
        /// Throws small unlit spheres out as physics drops. The count is the clamped amount times
        /// 52, rounded: 1 gives 52, 0.1 is raised to 0.2 and gives 10, and 5 is lowered to 3 and
        /// gives 156. Any exception logs once and ends the burst, keeping the drops already made.
        /// </summary>
        private void SpawnBloodBurst(Vector3 pos)
        {
            try
            {
                int count = Mathf.RoundToInt(Mathf.Clamp(_bloodAmount.Value, 0.2f, 3f) * 52f);
                Material mat = GetBloodMaterial();
                for (int i = 0; i < count; i++)
                {
                    GameObject drop = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    drop.name = "DenjiBloodDrop";
                    // The primitive's collider is removed, so the drops fly and fall without
                    // colliding with anything.
                    Collider col = drop.GetComponent<Collider>();
                    if (col != null)
                    {
                        UnityEngine.Object.Destroy(col);
                    }
                    // Every third drop is small, 0.01 to 0.022; the rest are 0.022 to 0.048. Each
                    // is stretched vertically by 0.85 to 1.2.
                    float sz = i % 3 == 0 ? UnityEngine.Random.Range(0.01f, 0.022f) : UnityEngine.Random.Range(0.022f, 0.048f);
                    drop.transform.position = pos + UnityEngine.Random.insideUnitSphere * 0.04f;
                    drop.transform.localScale = new Vector3(sz, sz * UnityEngine.Random.Range(0.85f, 1.2f), sz);
                    drop.transform.rotation = UnityEngine.Random.rotation;
                    Renderer r = drop.GetComponent<Renderer>();
                    if (r != null)
                    {
                        r.sharedMaterial = mat;
                    }
                    Rigidbody rb = drop.AddComponent<Rigidbody>();
                    rb.mass = 0.02f;
                    rb.useGravity = true;
                    rb.drag = 0.7f;
                    rb.angularDrag = 2f;
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // Forces an upward launch. y becomes |y| × 0.9 + 0.3, so a downward -0.5 turns
                    // into 0.75 before normalising, and no drop starts heading down.
                    dir.y = Mathf.Abs(dir.y) * 0.9f + 0.3f;
                    dir = dir.normalized;
                    rb.velocity = dir * UnityEngine.Random.Range(0.9f, 3.6f);
                    rb.angularVelocity = UnityEngine.Random.onUnitSphere * 8f;
                    // Each drop removes itself after 1.3 to 2.1 s.
                    UnityEngine.Object.Destroy(drop, UnityEngine.Random.Range(1.3f, 2.1f));
                }
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("blood failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds one shared blood material on first use and returns it after that. The shader
        /// falls back from the URP unlit shader to Unlit/Color to Standard. The colour is set on
        /// both _BaseColor and _Color, because URP and built-in shaders name it differently.
        /// </summary>
        private Material GetBloodMaterial()
        {
            if (_bloodMat != null)
            {
                return _bloodMat;
            }
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                sh = Shader.Find("Unlit/Color");
            }
            if (sh == null)
            {
                sh = Shader.Find("Standard");
            }
            _bloodMat = new Material(sh);
            Color c = new Color(0.78f, 0.05f, 0.05f, 1f);
            if (_bloodMat.HasProperty("_BaseColor"))
            {
                _bloodMat.SetColor("_BaseColor", c);
            }
            if (_bloodMat.HasProperty("_Color"))
            {
                _bloodMat.SetColor("_Color", c);
            }
            if (_bloodMat.HasProperty("_Smoothness"))
            {
                _bloodMat.SetFloat("_Smoothness", 0.75f);
            }
            return _bloodMat;
        }

        /// <summary>
        /// Writes the manager's rev flag. A null saw or manager is skipped, and an exception from
        /// the game object is swallowed.
        /// </summary>
        private static void SetRev(Saw s, bool revved)
        {
            if (s == null || s.mgr == null)
            {
                return;
            }
            try
            {
                s.mgr.isRevved = revved;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spawns all five saws or none, then switches every effect on. Rig colliders are cached
        /// before spawning, because SpawnSaw makes each saw ignore that list.
        /// </summary>
        private void SpawnAll()
        {
            if (_prefab == null)
            {
                FindPrefab();
            }
            if (_prefab == null)
            {
                LoggerInstance.Warning("Chainsaw prefab not found");
                return;
            }
            CacheRigColliders();
            Saw l = SpawnSaw(false, false);
            Saw r = SpawnSaw(true, false);
            Saw hd = SpawnSaw(false, true);
            Saw ll = SpawnSaw(false, false, true);
            Saw rl = SpawnSaw(true, false, true);
            // All or nothing. DestroySaw accepts null, so whichever saws were made are destroyed
            // and the mode stays off.
            if (l == null || r == null || hd == null || ll == null || rl == null)
            {
                DestroySaw(l);
                DestroySaw(r);
                DestroySaw(hd);
                DestroySaw(ll);
                DestroySaw(rl);
                LoggerInstance.Warning("Failed to spawn all chainsaws");
                return;
            }
            _leftSaw = l;
            _rightSaw = r;
            _headSaw = hd;
            _leftElbowSaw = ll;
            _rightElbowSaw = rl;
            _mode = ModeOn;
            _rev = false;
            // BoostSpeed must run first: it finds _player, without which StartHeightTransition
            // returns at once.
            BoostSpeed();
            StartHeightTransition(true);
            if (_bloodEnabled.Value)
            {
                if (_leftHand != null)
                {
                    SpawnBloodBurst(_leftHand.position);
                }
                if (_rightHand != null)
                {
                    SpawnBloodBurst(_rightHand.position);
                }
                if (hd != null && hd.go != null)
                {
                    SpawnBloodBurst(hd.go.transform.position);
                }
            }
            // The start and stop clips come from the left hand saw's manager and are kept for
            // StopAudio.
            if (l.mgr != null)
            {
                _startClip = l.mgr.chainsawStartSound;
                _stopClip = l.mgr.chainsawStopSound;
            }
            EnsureMovieSounds();
            _screamPlayed = false;
            if (_armorReady)
            {
                Mci.Play("pochita_armor");
            }
            PlayMusic();
            RoarKnockdown();
            ChainsawManager mgr = l.mgr;
            // Loop clips come from the manager's idle and revved fields, falling back to the clips
            // on its two audio sources.
            AudioClip idle = mgr != null ? mgr.chainsawIdle : null;
            AudioClip rev = mgr != null ? mgr.chainsawRevved : null;
            if (idle == null && mgr != null && mgr.audioSourceA != null)
            {
                idle = mgr.audioSourceA.clip;
            }
            if (rev == null && mgr != null && mgr.audioSourceB != null)
            {
                rev = mgr.audioSourceB.clip;
            }
            SetupAudio(idle, rev);
            // _rev was reset to false above, so a trigger already held is applied by HandleRev on
            // the next frame.
            ApplyRev(false);
            // The scream waits 0.25 s. It waits 0.4 s when movie sounds are enabled and the scream
            // is loaded, since _oneShot exists after SetupAudio. An _engineDelay of 0 lets the
            // loops fade in at once.
            _voiceDelay = 0.25f;
            _engineDelay = 0f;
            if (_oneShot != null)
            {
                if (_startClip != null)
                {
                    try
                    {
                        _oneShot.PlayOneShot(_startClip, Mathf.Max(0f, _volStart.Value));
                    }
                    catch
                    {
                    }
                }
                if (_movieSounds.Value && _voiceReady)
                {
                    _voiceDelay = 0.4f;
                }
            }
            EnsureTint();
            LoggerInstance.Msg("Denji saws out");
        }

        /// <summary>
        /// Looks for the music under two file names in SoundDir, opens it through Mci at volume 0.7
        /// and plays it. _musicReady records whether the alias opened, and any exception is logged.
        /// </summary>
        private void PlayMusic()
        {
            try
            {
                string dir = SoundDir;
                string file = System.IO.Path.Combine(dir, "kickback.wav");
                if (!System.IO.File.Exists(file))
                {
                    file = System.IO.Path.Combine(dir, "Kick Back.wav");
                }
                if (!System.IO.File.Exists(file))
                {
                    LoggerInstance.Msg("music file not found: " + System.IO.Path.Combine(dir, "kickback.wav"));
                    return;
                }
                _musicReady = Mci.Open("pochita_music", file, 0.7f);
                if (_musicReady)
                {
                    Mci.Play("pochita_music");
                }
                else
                {
                    LoggerInstance.Warning("music mci failed: " + Mci.LastError);
                }
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("music failed: " + e.Message);
            }
        }

        /// <summary>
        /// Closes the music alias only if PlayMusic opened it. The flag is cleared first, so a
        /// failing close is not tried twice.
        /// </summary>
        private void StopMusic()
        {
            if (!_musicReady)
            {
                return;
            }
            _musicReady = false;
            try
            {
                Mci.Close("pochita_music");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Staggers every living, active enemy whose upper chest (or root, if the chest is missing)
        /// lies within 50 m of the camera, or of the rig when there is no camera. Each one's
        /// non-kinematic pelvis gets a velocity change of 5 m/s horizontally away plus 2.5 m/s up.
        /// </summary>
        private void RoarKnockdown()
        {
            Vector3 rp = _cam != null ? _cam.transform.position : (_rig != null ? _rig.position : Vector3.zero);
            var enemies = UnityEngine.Object.FindObjectsOfType<StickHealth>();
            if (enemies == null)
            {
                return;
            }
            int hit = 0;
            for (int i = 0; i < enemies.Length; i++)
            {
                StickHealth e = enemies[i];
                if (e == null)
                {
                    continue;
                }
                try
                {
                    if (e.isDead)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                if (e.gameObject == null || !e.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 p = e.upperChest != null ? e.upperChest.transform.position : e.transform.position;
                if (Vector3.Distance(p, rp) > 50f)
                {
                    continue;
                }
                try
                {
                    e.StartStaggering();
                }
                catch
                {
                }
                GameObject pelvisGo = e.pelvisGo;
                if (pelvisGo != null)
                {
                    Rigidbody prb = pelvisGo.GetComponent<Rigidbody>();
                    if (prb != null && !prb.isKinematic)
                    {
                        // The push is horizontal. An enemy less than 0.1 m horizontally from the
                        // origin, so directly above or below it, is pushed along world forward
                        // instead of along a zero direction.
                        Vector3 away = p - rp;
                        away.y = 0f;
                        if (away.sqrMagnitude < 0.01f)
                        {
                            away = Vector3.forward;
                        }
                        prb.AddForce(away.normalized * 5f + Vector3.up * 2.5f, ForceMode.VelocityChange);
                    }
                }
                // The count also includes enemies whose stagger call threw or that have no pelvis
                // body.
                hit++;
            }
            LoggerInstance.Msg("roar knockdown enemies=" + hit);
        }

        /// <summary>
        /// While on, raises player health by 12 per second up to the maximum. At 50 of 100, one
        /// second brings it to 62; from 95, it stops at 100.
        /// </summary>
        private void UpdateRegen(float dt)
        {
            if (_mode != ModeOn)
            {
                return;
            }
            if (_health == null)
            {
                try
                {
                    _health = UnityEngine.Object.FindFirstObjectByType<PlayerHealthManager>();
                }
                catch
                {
                }
            }
            if (_health == null)
            {
                return;
            }
            // The maximum is the stats health if stats exist, else the start health, and 100 when
            // that is zero or less.
            float max = _health.playerStats != null ? _health.playerStats.health : _health.startHealth;
            if (max <= 0f)
            {
                max = 100f;
            }
            if (_health.health >= max)
            {
                return;
            }
            _health.health = Mathf.Min(max, _health.health + 12f * dt);
            try
            {
                // The health bar value is mirrored so the display follows the regenerated health.
                _health.healthBarCurrentValue = _health.health;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a coroutine that fades to black, scales the body up to HeightFactor or back to 1,
        /// and fades in again. Nothing happens when the body already has the wanted scale.
        /// </summary>
        private void StartHeightTransition(bool up)
        {
            if (_player == null)
            {
                return;
            }
            // Only one transition runs at a time. A call made during one stops it, so the height
            // follows the last call, as a retraction during the growth must shrink the body.
            if (_transition)
            {
                MelonCoroutines.Stop(_transitionRoutine);
                _transition = false;
                if (_fadeGo != null)
                {
                    _fadeGo.SetActive(false);
                }
            }
            // Scaled means HeightCore.Current is within 0.01 of 1.2. Asking for the state already
            // in place returns without a fade.
            bool cur = Mathf.Abs(HeightCore.Current - HeightFactor) < 0.01f;
            if (up == cur)
            {
                return;
            }
            _transition = true;
            _transitionRoutine = MelonCoroutines.Start(HeightTransition(up));
        }

        /// <summary>
        /// Fades a camera quad to black over 0.12 s and back over 0.16 s. The body is scaled while
        /// the screen is dark, which lasts 1 s of scaled time. Without a fade material the fade
        /// loops are skipped, leaving only the scale and the wait. The finally block hides the quad
        /// and clears _transition when the routine finishes or throws.
        /// </summary>
        private System.Collections.IEnumerator HeightTransition(bool up)
        {
            try
            {
                EnsureFade();
                if (_fadeGo != null)
                {
                    _fadeGo.SetActive(true);
                }
                if (_fadeMat != null)
                {
                    _fadeMat.color = new Color(0f, 0f, 0f, 0f);
                }
                float t = 0f;
                while (t < 0.12f && _fadeMat != null)
                {
                    // Unscaled time keeps the fade moving even when the game's time scale changes.
                    t += Time.unscaledDeltaTime;
                    _fadeMat.color = new Color(0f, 0f, 0f, Mathf.Clamp01(t / 0.12f));
                    yield return null;
                }
                // The body is looked up again through HeightCore, not taken from _player.
                Il2CppHexabodyVR.PlayerController.HexaBodyPlayer4 b = HeightCore.FindBody();
                if (b != null)
                {
                    HeightCore.SetScale(b, up ? HeightFactor : 1f);
                }
                // _scaled reflects the result HeightCore reports, not the request.
                _scaled = Mathf.Abs(HeightCore.Current - HeightFactor) < 0.01f;
                yield return new WaitForSeconds(1f);
                t = 0f;
                while (t < 0.16f && _fadeMat != null)
                {
                    t += Time.unscaledDeltaTime;
                    _fadeMat.color = new Color(0f, 0f, 0f, 1f - Mathf.Clamp01(t / 0.16f));
                    yield return null;
                }
            }
            finally
            {
                if (_fadeGo != null)
                {
                    _fadeGo.SetActive(false);
                }
                _transition = false;
            }
        }

        /// <summary>
        /// Makes a black quad 0.2 m in front of the camera, as its child, sized to cover the view.
        /// At that distance the visible height is 2 × 0.2 × tan(fov / 2) = 0.4 × tan(fov / 2). At
        /// 60° that is 0.231, and the 1.4 margin gives a quad 0.323 high and 0.323 × aspect wide.
        /// Without a camera or the shader nothing is made, and the transition runs without a fade.
        /// </summary>
        private void EnsureFade()
        {
            if (_fadeGo != null)
            {
                return;
            }
            try
            {
                Camera c = _cam;
                if (c == null)
                {
                    return;
                }
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    return;
                }
                _fadeGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(_fadeGo.GetComponent<Collider>());
                _fadeGo.name = "PochitaFade";
                _fadeGo.transform.SetParent(c.transform, false);
                _fadeGo.transform.localPosition = new Vector3(0f, 0f, 0.2f);
                _fadeGo.transform.localRotation = Quaternion.identity;
                // A field of view of 1° or less is treated as 60°.
                float fov = c.fieldOfView > 1f ? c.fieldOfView : 60f;
                float halfH = 0.4f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                _fadeGo.transform.localScale = new Vector3(halfH * c.aspect * 1.4f, halfH * 1.4f, 1f);
                _fadeMat = new Material(sh);
                _fadeMat.color = new Color(0f, 0f, 0f, 0f);
                _fadeGo.GetComponent<Renderer>().material = _fadeMat;
                _fadeGo.SetActive(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Multiplies walk and run speed by 1.4 once per spawn, finding the player body on first
        /// use. Any failure is logged and leaves the flag unset.
        /// </summary>
        private void BoostSpeed()
        {
            if (_speedBoosted)
            {
                return;
            }
            try
            {
                if (_player == null)
                {
                    _player = UnityEngine.Object.FindFirstObjectByType<Il2CppHexabodyVR.PlayerController.HexaBodyPlayer4>();
                }
                if (_player == null)
                {
                    return;
                }
                _savedWalk = _player.WalkSpeed;
                _savedRun = _player.RunSpeed;
                // Both speeds are multiplied by 1.4, for example 2 to 2.8. RestoreSpeed divides it
                // out again, and the flag stops repeated boosts compounding.
                _player.WalkSpeed = _savedWalk * 1.4f;
                _player.RunSpeed = _savedRun * 1.4f;
                _speedBoosted = true;
                LoggerInstance.Msg("speed boosted walk=" + _player.WalkSpeed.ToString("F2") + " run=" + _player.RunSpeed.ToString("F2"));
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("speed boost failed: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the flag before touching the player, so a failure cannot leave the boost marked
        /// as active.
        /// </summary>
        private void RestoreSpeed()
        {
            if (!_speedBoosted)
            {
                return;
            }
            _speedBoosted = false;
            try
            {
                if (_player == null)
                {
                    return;
                }
                // The boost is divided out rather than the saved speeds written back, because the
                // height change that follows a retraction scales the speeds too.
                _player.WalkSpeed = _player.WalkSpeed / 1.4f;
                _player.RunSpeed = _player.RunSpeed / 1.4f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clones the chainsaw source into one saw and returns its Saw record, or null if cloning,
        /// the manager lookup or the anchor fails. The clone is stripped of grab, socket and impact
        /// behaviour and started with its smoke and its own audio off. It is then made kinematic,
        /// reduced to its cutting parts for collision and display, and placed at its deploy start
        /// pose.
        /// </summary>
        private Saw SpawnSaw(bool left, bool head, bool elbow = false)
        {
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(_prefab);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("instantiate failed: " + e.Message);
                return null;
            }
            if (go == null)
            {
                return null;
            }
            go.name = head ? "PochitaHeadSaw" : elbow ? (left ? "PochitaLeftElbowSaw" : "PochitaRightElbowSaw") : (left ? "PochitaLeftSaw" : "PochitaRightSaw");
            go.transform.SetParent(null, false);
            // Scale is the preference, at least 0.2, times a per-kind factor. At preference 1 a
            // hand saw is 1.65, a head saw 1.9 and an elbow saw 1.45. A preference of 0.1 on a
            // hand gives 0.2 × 1.65 = 0.33.
            float sc = Mathf.Max(0.2f, head ? _headScale.Value : _handScale.Value);
            float prefabScale = head ? 1.9f : (elbow ? 1.45f : 1.65f);
            go.transform.localScale = Vector3.one * sc * prefabScale;
            // Components are matched by type name, not by type, and only on the root object.
            // Socket components are destroyed; the grab and impact components are disabled.
            DestroyComponentByName(go, "HVRTagSocketable");
            DestroyComponentByName(go, "HVRStringSocketable");
            DisableComponentByName(go, "HVRGrabbable");
            DisableComponentByName(go, "HVRGrabbableImpactHaptics");
            DisableComponentByName(go, "StabilizerGrabbable");
            DisableComponentByName(go, "ImpactObjectRigidbody");
            DisableComponentByName(go, "ImpactCollisionTrigger3D");
            DisableComponentByName(go, "ImpactSlideAndRollTrigger3D");
            // Without a ChainsawManager the clone cannot be started or revved, so it is discarded
            // and the spawn fails.
            ChainsawManager mgr = go.GetComponent<ChainsawManager>();
            if (mgr == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            try
            {
                // Smoke is stopped and cleared twice over: through the manager's field, and on
                // every particle system in the clone whose object name contains smoke, inactive
                // ones included.
                ParticleSystem smoke = mgr.smokeParticleSystem;
                if (smoke != null)
                {
                    smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    smoke.gameObject.SetActive(false);
                }
            }
            catch
            {
            }
            ParticleSystem[] particleSystems = go.GetComponentsInChildren<ParticleSystem>(true);
            if (particleSystems != null)
            {
                for (int q = 0; q < particleSystems.Length; q++)
                {
                    ParticleSystem ps = particleSystems[q];
                    if (ps == null)
                    {
                        continue;
                    }
                    string nm = ps.gameObject.name.ToLower();
                    if (!nm.Contains("smoke"))
                    {
                        continue;
                    }
                    try
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.gameObject.SetActive(false);
                    }
                    catch
                    {
                    }
                }
            }
            // If StartChainsaw throws, the running flag is set directly instead.
            try
            {
                mgr.StartChainsaw();
            }
            catch
            {
                try
                {
                    mgr.isRunning = true;
                }
                catch
                {
                }
            }
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = go.AddComponent<Rigidbody>();
            }
            // Kinematic with collisions on: UpdateSaw moves it with MovePosition and MoveRotation,
            // and interpolation smooths it between physics steps.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.mass = 1.5f;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Only the root object's audio sources are stopped and disabled. The mod's own sources
            // play the engine sound.
            AudioSource[] aud = go.GetComponents<AudioSource>();
            if (aud != null)
            {
                for (int n = 0; n < aud.Length; n++)
                {
                    if (aud[n] == null)
                    {
                        continue;
                    }
                    try
                    {
                        aud[n].Stop();
                    }
                    catch
                    {
                    }
                    try
                    {
                        aud[n].enabled = false;
                    }
                    catch
                    {
                    }
                }
            }
            Saw s = new Saw();
            s.isHead = head;
            s.isElbow = elbow;
            s.isLeft = left;
            s.hand = left ? _leftHand : _rightHand;
            s.anchor = elbow ? (left ? _leftElbow : _rightElbow) : null;
            s.go = go;
            s.rb = rb;
            s.mgr = mgr;
            // Elbow offsets are in the upper chest's space: left (-0.3, -0.2, 0.05), right (0.06,
            // -0.2, 0.05). The head offset comes from preferences, and GetAnchor adds the
            // preference rotation to the head anchor.
            s.offset = head ? new Vector3(_headX.Value, _headY.Value, _headZ.Value) : (elbow ? new Vector3(left ? -0.3f : 0.06f, -0.2f, 0.05f) : (left ? OffsetLeft : OffsetRight));
            s.grip = head ? RotRight : (elbow ? Quaternion.Euler(0f, 180f, 0f) : (left ? RotLeft : RotRight));
            // Elbow saws slide 0.15 m on deploy; the others slide DeployDistance.
            s.deployDistance = elbow ? 0.15f : DeployDistance;
            Vector3 anchorPos;
            Quaternion anchorRot;
            if (!GetAnchor(s, out anchorPos, out anchorRot))
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // Same target formula as UpdateSaw with progress 0. Hand saws are shifted 0.05 m along
            // world -X, and the start pose sits deployDistance behind the target along the
            // anchor's forward axis.
            Vector3 target = anchorPos + anchorRot * s.offset;
            if (!s.isHead && !s.isElbow)
            {
                target += Vector3.left * 0.05f;
            }
            Quaternion targetRot = anchorRot * s.grip;
            s.pos = target - anchorRot * Vector3.forward * s.deployDistance;
            s.rot = targetRot;
            go.transform.SetPositionAndRotation(s.pos, s.rot);
            // Enabled colliders under a bar or chain object are listed. Disabled cutting colliders
            // stay off, and every other collider, inactive ones included, is switched off.
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            if (cols != null)
            {
                for (int j = 0; j < cols.Length; j++)
                {
                    Collider c = cols[j];
                    if (c == null)
                    {
                        continue;
                    }
                    if (IsCuttingPart(c.transform))
                    {
                        if (c.enabled)
                        {
                            s.colliders.Add(c);
                        }
                    }
                    else
                    {
                        try
                        {
                            c.enabled = false;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Likewise, every renderer outside the cutting parts is hidden, so only the bar and
            // chain show.
            Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
            if (rends != null)
            {
                for (int m = 0; m < rends.Length; m++)
                {
                    Renderer rr = rends[m];
                    if (rr == null || IsCuttingPart(rr.transform))
                    {
                        continue;
                    }
                    try
                    {
                        rr.enabled = false;
                    }
                    catch
                    {
                    }
                }
            }
            // Debug log for the head saw. The bounds cover its visible renderers, and the size
            // reads none if none is visible.
            if (head)
            {
                Bounds bb = new Bounds(go.transform.position, Vector3.zero);
                bool set = false;
                if (rends != null)
                {
                    for (int k = 0; k < rends.Length; k++)
                    {
                        Renderer rr = rends[k];
                        if (rr == null || !rr.enabled)
                        {
                            continue;
                        }
                        if (!set) { bb = rr.bounds; set = true; } else { bb.Encapsulate(rr.bounds); }
                    }
                }
                LoggerInstance.Msg("head saw pos=" + go.transform.position.ToString("F2") + " rot=" + go.transform.rotation.eulerAngles.ToString("F0")
                    + " size=" + (set ? bb.size.ToString("F2") : "none") + " cam=" + (_cam != null ? _cam.transform.position.ToString("F2") : "none"));
            }
            // Runs after the collider pass, so only the kept cutting colliders ignore the rig.
            IgnoreRigCollisions(s);
            // FindPrefab can pick an inactive object, and a clone keeps that state, so the clone
            // is activated last, once fully set up.
            go.SetActive(true);
            return s;
        }

        /// <summary>
        /// Chains are animated in LateUpdate so they render in sync with the hands.
        /// </summary>
        private void LateChains()
        {
            if (_chains.Count == 0)
            {
                return;
            }
            for (int ci = 0; ci < _chains.Count; ci++)
            {
                Chain c = _chains[ci];
                if (c == null || c.line == null)
                {
                    continue;
                }
                // The chain ends at the wall point, at the enemy's upper chest, or at the rig
                // position if the chest is gone.
                Vector3 target = c.wallHook
                    ? c.anchor
                    : (c.enemy != null && c.enemy.upperChest != null
                        ? c.enemy.upperChest.transform.position
                        : (_rig != null ? _rig.position : Vector3.zero));
                Vector3 spanDir = target - c.origin;
                float spanLen = spanDir.magnitude;
                Vector3 spanFwd = spanLen > 0.001f ? spanDir / spanLen : Vector3.forward;
                // A sideways normal for offsetting every other piece. It is perpendicular to the
                // span and world up, or to world right when the span is within about 6° of
                // vertical, where the first cross product is too short to normalise.
                Vector3 normal = Vector3.Cross(spanFwd, Vector3.up);
                if (normal.sqrMagnitude < 0.01f)
                {
                    normal = Vector3.Cross(spanFwd, Vector3.right);
                }
                normal.Normalize();
                // The origin follows the chosen hand saw each frame through SawOrigin.
                c.origin = SawOrigin(false, c.rightSide, false);
                c.line.SetPosition(0, c.origin);
                c.line.SetPosition(1, target);
                Quaternion dir = Quaternion.LookRotation(spanFwd);
                for (int j = 0; j < c.pieces.Count; j++)
                {
                    Transform p = c.pieces[j];
                    if (p == null)
                    {
                        continue;
                    }
                    // With the 16 pieces BuildVisual makes, pieces sit at the centres of equal
                    // segments: j = 0 at 1/32 of the span, j = 15 at 31/32. Odd pieces, the teeth,
                    // are pushed 0.026 m along the normal and rolled 45°.
                    float t = (j + 0.5f) / c.pieces.Count;
                    Vector3 pos = Vector3.Lerp(c.origin, target, t);
                    if (j % 2 == 1)
                    {
                        pos += normal * 0.026f;
                    }
                    p.position = pos;
                    p.rotation = j % 2 == 1 ? dir * Quaternion.Euler(0f, 0f, 45f) : dir;
                }
            }
        }

        /// <summary>
        /// Advances one saw per physics step and moves it. A saw whose object or anchor is gone is
        /// destroyed. Progress eases through a smoothstep, d² × (3 − 2d), so 0.25 gives 0.156 and
        /// 0.5 gives 0.5. The saw sits that far along its slide, from behind the target up to the
        /// target.
        /// </summary>
        private void UpdateSaw(Saw s, float dt)
        {
            if (s == null)
            {
                return;
            }
            if (s.go == null)
            {
                DestroySaw(s);
                return;
            }
            Vector3 anchorPos;
            Quaternion anchorRot;
            if (!GetAnchor(s, out anchorPos, out anchorRot))
            {
                DestroySaw(s);
                return;
            }
            float dur = Mathf.Max(0.02f, DeployDuration);
            if (_mode == ModeRetract)
            {
                // Retracting runs the slide backwards. At 0 the saw is destroyed and its field
                // cleared.
                s.progress -= dt / dur;
                if (s.progress <= 0f)
                {
                    DestroySaw(s);
                    return;
                }
            }
            else
            {
                s.progress = Mathf.Min(1f, s.progress + dt / dur);
            }
            float d = Mathf.Clamp01(s.progress);
            float eased = d * d * (3f - 2f * d);
            Vector3 target = anchorPos + anchorRot * s.offset;
            if (!s.isHead && !s.isElbow)
            {
                target += Vector3.left * 0.05f;
            }
            Quaternion targetRot = anchorRot * s.grip;
            Vector3 retract = anchorRot * Vector3.forward * (s.deployDistance * (1f - eased));
            Vector3 desPos = target - retract;
            // A desired pose more than 0.45 m away, as after a teleport, is taken at once instead
            // of being chased.
            if (Vector3.Distance(s.pos, desPos) > 0.45f)
            {
                s.pos = desPos;
                s.rot = targetRot;
            }
            else
            {
                // Otherwise the pose lerps toward the desired one. The move is capped at MaxSpeed
                // × dt metres and the turn at MaxAngularSpeed × dt degrees.
                Vector3 newPos = Vector3.Lerp(s.pos, desPos, LerpSpeed * dt);
                float dist = Vector3.Distance(s.pos, newPos);
                float maxStep = MaxSpeed * dt;
                if (dist > maxStep)
                {
                    newPos = s.pos + (newPos - s.pos).normalized * maxStep;
                }
                s.pos = newPos;
                Quaternion newRot = Quaternion.Slerp(s.rot, targetRot, LerpSpeed * dt);
                float ang = Quaternion.Angle(s.rot, newRot);
                float maxAng = MaxAngularSpeed * dt;
                if (ang > maxAng)
                {
                    newRot = Quaternion.RotateTowards(s.rot, newRot, maxAng);
                }
                s.rot = newRot;
            }
            // The kinematic body is moved through physics when present; otherwise the transform is
            // set directly.
            if (s.rb != null)
            {
                s.rb.MovePosition(s.pos);
                s.rb.MoveRotation(s.rot);
            }
            else
            {
                s.go.transform.SetPositionAndRotation(s.pos, s.rot);
            }
        }

        /// <summary>
        /// Gives the pose a saw follows, or false when there is none. A head saw uses the camera,
        /// or a point 1.55 m above the rig, turned by the head pitch, yaw and roll preferences. An
        /// elbow saw uses its anchor. A hand saw uses its stored hand, or the current hand field.
        /// </summary>
        private bool GetAnchor(Saw s, out Vector3 pos, out Quaternion rot)
        {
            if (s.isHead)
            {
                // Refreshes the cached camera, subject to UpdateCamera's one-second retry.
                UpdateCamera();
                if (_cam != null)
                {
                    pos = _cam.transform.position;
                    rot = _cam.transform.rotation;
                }
                else if (_rig != null)
                {
                    pos = _rig.position + Vector3.up * 1.55f;
                    rot = _rig.rotation;
                }
                else
                {
                    pos = Vector3.zero;
                    rot = Quaternion.identity;
                    return false;
                }
                rot = rot * Quaternion.Euler(_headPitch.Value, _headYaw.Value, _headRoll.Value);
                return true;
            }
            if (s.isElbow && s.anchor != null)
            {
                pos = s.anchor.position;
                rot = s.anchor.rotation;
                return true;
            }
            Transform hand = s.hand;
            if (hand == null)
            {
                hand = s.isLeft ? _leftHand : _rightHand;
            }
            if (hand == null)
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                return false;
            }
            pos = hand.position;
            rot = hand.rotation;
            return true;
        }

        /// <summary>
        /// Start point for a chain: the live saw's position; else, for the head, a point
        /// DeployDistance ahead of the camera; else the hand; else the world origin.
        /// </summary>
        private Vector3 SawOrigin(bool head, bool left, bool elbow)
        {
            Saw s = head ? _headSaw : (elbow ? (left ? _leftElbowSaw : _rightElbowSaw) : (left ? _leftSaw : _rightSaw));
            if (s != null && s.go != null)
            {
                return s.go.transform.position;
            }
            if (head && _cam != null)
            {
                return _cam.transform.position + _cam.transform.forward * DeployDistance;
            }
            Transform hand = left ? _leftHand : _rightHand;
            return hand != null ? hand.position : Vector3.zero;
        }

        /// <summary>
        /// Direction for a chain: camera forward for the head; otherwise the saw's forward axis,
        /// then the hand's, then world forward.
        /// </summary>
        private Vector3 SawDirection(bool head, bool left, bool elbow)
        {
            if (head)
            {
                return _cam != null ? _cam.transform.forward : Vector3.forward;
            }
            Saw s = elbow ? (left ? _leftElbowSaw : _rightElbowSaw) : (left ? _leftSaw : _rightSaw);
            if (s != null && s.go != null)
            {
                Vector3 f = s.go.transform.forward;
                if (f.sqrMagnitude > 0.01f)
                {
                    return f.normalized;
                }
            }
            Transform hand = left ? _leftHand : _rightHand;
            return hand != null ? hand.forward : Vector3.forward;
        }

        /// <summary>
        /// Picks the enemy most in line with dir. It must be alive, active, not in used, 0.5 to 50
        /// m away and within 35°. The score is angle × 1.5 + distance, so an enemy 10° off at 20 m
        /// (score 35) beats one 2° off at 40 m (score 43).
        /// </summary>
        private StickHealth FindFreeEnemy(Vector3 origin, Vector3 dir, System.Collections.Generic.HashSet<StickHealth> used)
        {
            var all = UnityEngine.Object.FindObjectsOfType<StickHealth>();
            if (all == null)
            {
                return null;
            }
            StickHealth best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                StickHealth e = all[i];
                if (e == null || used.Contains(e))
                {
                    continue;
                }
                try
                {
                    if (e.isDead)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                if (e.gameObject == null || !e.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 p = e.upperChest != null ? e.upperChest.transform.position : e.transform.position;
                Vector3 to = p - origin;
                float dist = to.magnitude;
                if (dist < 0.5f || dist > 50f)
                {
                    continue;
                }
                float ang = Vector3.Angle(dir, to);
                if (ang > 35f)
                {
                    continue;
                }
                float score = ang * 1.5f + dist;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = e;
                }
            }
            return best;
        }

        /// <summary>
        /// Fires one chain from a hand saw along the camera's forward direction, or the saw's when
        /// there is no camera. An enemy in the cone is hooked and pulled. Otherwise the nearest
        /// surface hit by a 0.1 m sphere cast, up to 50 m, becomes a wall hook that pulls the
        /// player. UpdateChains calls this only with no chains alive, so the chain added last is
        /// the new one and gets the side flag.
        /// </summary>
        private void FireChain(bool rightSide)
        {
            bool left = rightSide;
            Vector3 org = SawOrigin(false, left, false);
            Vector3 dir = _cam != null ? _cam.transform.forward : SawDirection(false, left, false);
            // An empty set, since only one enemy is wanted here.
            var used = new System.Collections.Generic.HashSet<StickHealth>();
            StickHealth hit = FindFreeEnemy(org, dir, used);
            if (hit != null)
            {
                MakeChain(org, hit);
                if (_chains.Count > 0) { _chains[_chains.Count - 1].rightSide = rightSide; }
                LoggerInstance.Msg("chain fired " + (rightSide ? "right" : "left") + " enemy=" + hit.gameObject.name);
                return;
            }
            // wall / no-enemy hit -> dynamic chain that hooks the surface
            RaycastHit[] hits = Physics.SphereCastAll(org, 0.1f, dir, 50f, ~0, QueryTriggerInteraction.Collide);
            if (hits != null)
            {
                var list = new System.Collections.Generic.List<RaycastHit>();
                for (int r = 0; r < hits.Length; r++) { list.Add(hits[r]); }
                // Sphere cast results come back in no set order, so they are sorted nearest first.
                list.Sort((a, b) => a.distance.CompareTo(b.distance));
                Saw[] saws = { _leftSaw, _rightSaw, _headSaw, _leftElbowSaw, _rightElbowSaw };
                for (int r = 0; r < list.Count; r++)
                {
                    Collider col = list[r].collider;
                    // A collider the sphere already overlaps at the start comes back at distance
                    // 0 with a zero point, which is no place to hook, so it is skipped too.
                    if (col == null || list[r].distance <= 0f)
                    {
                        continue;
                    }
                    // Hits on the player's own rig and on the saws, which have no parent, are
                    // skipped by comparing hierarchy roots.
                    if (_rig != null && col.transform.root == _rig) { continue; }
                    if (Array.Exists(saws, s => s != null && s.go != null && col.transform.root == s.go.transform)) { continue; }
                    MakeWallChain(org, list[r].point);
                    if (_chains.Count > 0) { _chains[_chains.Count - 1].rightSide = rightSide; }
                    LoggerInstance.Msg("chain fired " + (rightSide ? "right" : "left") + " wall");
                    return;
                }
            }
            LoggerInstance.Msg("chain miss " + (rightSide ? "right" : "left"));
        }

        /// <summary>
        /// Builds the visible parts of one chain: a two-point world-space line in near-black, and
        /// 16 cube pieces with their colliders removed, even ones flat links and odd ones teeth.
        /// The chain owns its three materials, which ReleaseChain destroys. Returns false when the
        /// shader is missing or an exception is thrown.
        /// </summary>
        private bool BuildVisual(Chain chain, Vector3 origin)
        {
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    return false;
                }
                GameObject go = new GameObject("PochitaChain");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.startWidth = 0.018f;
                lr.endWidth = 0.018f;
                lr.numCornerVertices = 2;
                lr.numCapVertices = 2;
                chain.mat = new Material(sh);
                chain.mat.color = new Color(0.005f, 0.005f, 0.005f, 1f);
                lr.material = chain.mat;
                chain.line = lr;
                lr.SetPosition(0, origin);
                lr.SetPosition(1, origin);
                chain.linkMat = new Material(sh);
                chain.linkMat.color = new Color(0.01f, 0.01f, 0.012f, 1f);
                chain.toothMat = new Material(sh);
                chain.toothMat.color = new Color(0.08f, 0.08f, 0.09f, 1f);
                for (int m = 0; m < 16; m++)
                {
                    GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.Destroy(piece.GetComponent<Collider>());
                    piece.GetComponent<Renderer>().sharedMaterial = (m % 2 == 0) ? chain.linkMat : chain.toothMat;
                    piece.transform.localScale = (m % 2 == 0) ? new Vector3(0.045f, 0.02f, 0.022f) : new Vector3(0.022f, 0.022f, 0.02f);
                    chain.pieces.Add(piece.transform);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hooks an enemy: it is unbalanced and staggered, then the rigidbodies FixedChains will
        /// pull are collected. These are the pelvis and upper chest without duplicates, or the
        /// first rigidbody below the enemy if neither has one. The list can still be empty; the
        /// chain is then drawn but pulls nothing.
        /// </summary>
        private bool MakeChain(Vector3 origin, StickHealth enemy)
        {
            try
            {
                Chain c = new Chain();
                if (!BuildVisual(c, origin))
                {
                    return false;
                }
                try
                {
                    enemy.ForceUnbalance(true);
                }
                catch
                {
                }
                try
                {
                    enemy.StartStaggering();
                }
                catch
                {
                }

                var parts = new System.Collections.Generic.List<Rigidbody>();
                GameObject pelvisGo = enemy.pelvisGo;
                if (pelvisGo != null)
                {
                    Rigidbody p = pelvisGo.GetComponent<Rigidbody>();
                    if (p != null) { parts.Add(p); }
                }
                GameObject chestGo = enemy.upperChest;
                if (chestGo != null)
                {
                    Rigidbody ch = chestGo.GetComponent<Rigidbody>();
                    if (ch != null && !parts.Contains(ch)) { parts.Add(ch); }
                }
                if (parts.Count == 0)
                {
                    var all = enemy.GetComponentsInChildren<Rigidbody>(true);
                    if (all != null && all.Length > 0) { parts.Add(all[0]); }
                }
                c.enemy = enemy;
                c.rbs = parts.ToArray();
                c.origin = origin;
                c.age = 0f;
                _chains.Add(c);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A wall chain keeps only the hit point. FixedChains pulls the player toward it.
        /// </summary>
        private void MakeWallChain(Vector3 origin, Vector3 point)
        {
            try
            {
                Chain c = new Chain();
                if (!BuildVisual(c, origin))
                {
                    return;
                }
                c.origin = origin;
                c.anchor = point;
                c.wallHook = true;
                c.age = 0f;
                _chains.Add(c);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies chain pulls each physics step. Enemy bodies get 10 m/s toward a point 1.2 m
        /// ahead of and 0.15 m below the camera, or 1.1 m above the rig when there is no camera.
        /// Wall chains give the player's bodies 7 m/s toward the hit point. The list is walked
        /// backwards because a chain can be released inside the loop.
        /// </summary>
        private void FixedChains()
        {
            if (_chains.Count == 0)
            {
                return;
            }
            Vector3 pull = _cam != null
                ? _cam.transform.position + _cam.transform.forward * 1.2f + Vector3.up * -0.15f
                : (_rig != null ? (_rig.position + Vector3.up * 1.1f) : Vector3.zero);
            for (int i = _chains.Count - 1; i >= 0; i--)
            {
                Chain c = _chains[i];
                if (c == null)
                {
                    continue;
                }
                if (c.wallHook)
                {
                    EnsurePlayerRbs();
                    float bestD = float.MaxValue;
                    for (int k = 0; k < _playerRbs.Count; k++)
                    {
                        Rigidbody pr = _playerRbs[k];
                        if (pr == null)
                        {
                            continue;
                        }
                        float dist = Vector3.Distance(pr.position, c.anchor);
                        if (dist < bestD)
                        {
                            bestD = dist;
                        }
                    }
                    // A wall chain lets go when any player body comes within 1.4 m of the hit
                    // point.
                    if (bestD < 1.4f)
                    {
                        ReleaseChain(i);
                        continue;
                    }
                    // Otherwise each non-kinematic player body farther than 1.4 m has its velocity
                    // replaced, not added to, with 7 m/s toward the point.
                    for (int k = 0; k < _playerRbs.Count; k++)
                    {
                        Rigidbody pr = _playerRbs[k];
                        if (pr == null || pr.isKinematic)
                        {
                            continue;
                        }
                        Vector3 to = c.anchor - pr.position;
                        if (to.magnitude < 1.4f)
                        {
                            continue;
                        }
                        pr.velocity = Vector3.ClampMagnitude(to.normalized * 7f, 7f);
                    }
                    continue;
                }
                Rigidbody[] rbs = c.rbs;
                if (rbs == null)
                {
                    continue;
                }
                for (int j = 0; j < rbs.Length; j++)
                {
                    Rigidbody rb = rbs[j];
                    if (rb == null || rb.isKinematic)
                    {
                        continue;
                    }
                    // Bodies within 0.1 m of the pull point are left alone, which avoids
                    // normalising a near-zero vector.
                    Vector3 to = pull - rb.position;
                    if (to.sqrMagnitude < 0.01f)
                    {
                        continue;
                    }
                    rb.velocity = Vector3.ClampMagnitude(to.normalized * 10f, 10f);
                }
            }
        }

        private void EnsurePlayerRbs()
        {
            // Filled once per level and kept. CleanupAll empties it on a level change, so the
            // next level's bodies are found again.
            if (_playerRbs.Count > 0)
            {
                return;
            }
            // Bodies are found by object name with GameObject.Find, which only sees active
            // objects. Each name contributes at most one body, and duplicates are skipped.
            string[] names = { "PlayerUpperChest", "PlayerPelvis", "PlayerHexaPelvis", "LocoBall", "Knee" };
            for (int n = 0; n < names.Length; n++)
            {
                GameObject g = GameObject.Find(names[n]);
                if (g == null)
                {
                    continue;
                }
                Rigidbody rb = g.GetComponent<Rigidbody>();
                if (rb != null && !_playerRbs.Contains(rb))
                {
                    _playerRbs.Add(rb);
                }
            }
        }

        /// <summary>
        /// Destroys a chain's line object, pieces and three materials, then removes the chain. An
        /// out-of-range index is ignored, and a null entry is simply removed.
        /// </summary>
        private void ReleaseChain(int index)
        {
            if (index < 0 || index >= _chains.Count)
            {
                return;
            }
            Chain c = _chains[index];
            if (c == null)
            {
                _chains.RemoveAt(index);
                return;
            }
            if (c.line != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(c.line.gameObject);
                }
                catch
                {
                }
            }
            for (int j = 0; j < c.pieces.Count; j++)
            {
                if (c.pieces[j] == null)
                {
                    continue;
                }
                try
                {
                    UnityEngine.Object.Destroy(c.pieces[j].gameObject);
                }
                catch
                {
                }
            }
            c.pieces.Clear();
            if (c.mat != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(c.mat);
                }
                catch
                {
                }
            }
            if (c.linkMat != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(c.linkMat);
                }
                catch
                {
                }
            }
            if (c.toothMat != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(c.toothMat);
                }
                catch
                {
                }
            }
            _chains.RemoveAt(index);
        }

        /// <summary>
        /// Releases all chains. Clearing _stickWasDown means a stick already held when chains are
        /// next allowed counts as a new press.
        /// </summary>
        private void ReleaseChains()
        {
            for (int i = _chains.Count - 1; i >= 0; i--)
            {
                ReleaseChain(i);
            }
            _stickWasDown = false;
        }

        private bool _stickWasDown;

        /// <summary>
        /// Chain button: on Vive the trackpad or menu button, the same buttons as the toggle;
        /// otherwise the joystick click. If the type check throws, the joystick click is read
        /// instead.
        /// </summary>
        private static bool StickDown(Il2CppHurricaneVR.Framework.Shared.HVRController c)
        {
            if (c == null)
            {
                return false;
            }
            try
            {
                if (c.ControllerType == Il2CppHurricaneVR.Framework.Shared.HVRControllerType.Vive)
                {
                    return c.TrackpadButtonState.Active || c.MenuButtonState.Active;
                }
            }
            catch
            {
            }
            try
            {
                return c.JoystickButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fires and ends chains from the stick button. Only a new press with no chain alive fires
        /// one. Letting go of both sticks releases every chain. Outside ModeOn, all chains are
        /// dropped each frame.
        /// </summary>
        private void UpdateChains(float dt)
        {
            if (_inputs == null || _mode != ModeOn)
            {
                ReleaseChains();
                return;
            }
            bool rt = StickDown(_inputs.RightController);
            bool lf = StickDown(_inputs.LeftController);
            bool any = rt || lf;
            if (any && !_stickWasDown && _chains.Count == 0)
            {
                // The side is right only when the right stick alone is down; both sticks, or the
                // left alone, give left.
                FireChain(rt && !lf);
            }
            if (!any && _stickWasDown)
            {
                ReleaseChains();
            }
            _stickWasDown = any;
            if (_chains.Count == 0)
            {
                return;
            }
            for (int i = _chains.Count - 1; i >= 0; i--)
            {
                Chain c = _chains[i];
                c.age += dt;
                bool dead = false;
                try
                {
                    dead = !c.wallHook && (c.enemy == null || c.enemy.isDead);
                }
                catch
                {
                    // A throw while reading the enemy counts as dead, so the chain is released.
                    dead = true;
                }
                bool stuck = false;
                // An enemy chain counts as arrived when the chest is within 2 m of the pull point
                // (a squared distance under 4). This is measured only when the camera is known.
                if (!dead && !c.wallHook && c.enemy != null && c.enemy.upperChest != null && _cam != null)
                {
                    Vector3 pull = _cam.transform.position + _cam.transform.forward * 1.2f + Vector3.up * -0.15f;
                    stuck = (c.enemy.upperChest.transform.position - pull).sqrMagnitude < 4f;
                }
                // An enemy chain ends when its enemy dies, disappears or arrives; a wall chain has
                // no enemy. Any chain ends after 8 s.
                if (dead || stuck || c.age > 8f)
                {
                    ReleaseChain(i);
                }
            }
        }

        /// <summary>
        /// Climbs from the collider up to the rig, returning true if any ancestor has a hand
        /// object's name. A collider outside the rig climbs to the scene root.
        /// </summary>
        private bool IsHandCollider(Collider c)
        {
            Transform t = c.transform;
            while (t != null && t != _rig)
            {
                string n = t.name;
                if (n == LeftHandPath || n == RightHandPath)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// A small wrapper that reads one controller button and returns false for null or on any
        /// exception; GripDown and IsGrabbing below follow the same pattern.
        /// </summary>
        private static bool IsTrigger(Il2CppHurricaneVR.Framework.Shared.HVRController c)
        {
            if (c == null)
            {
                return false;
            }
            try
            {
                return c.TriggerButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        private static bool GripDown(Il2CppHurricaneVR.Framework.Shared.HVRController c)
        {
            if (c == null)
            {
                return false;
            }
            try
            {
                return c.GripButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsGrabbing(HVRHandGrabber g)
        {
            try
            {
                return g != null && g.IsGrabbing;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts holding the starter handle with a hand. The grip offset, inverse(hand rotation) ×
        /// handle rotation, keeps the handle's rotation fixed relative to the hand while held, and
        /// the hand and handle colliders stop colliding.
        /// </summary>
        private void BeginHold(Transform hand)
        {
            _starterHeld = true;
            _starterHand = hand;
            _starterGrip = Quaternion.Inverse(hand.rotation) * _starterHandle.rotation;
            _pulled = false;
            _pullTimer = 0f;
            SetHandCollision(hand, true);
            LoggerInstance.Msg("hold start " + hand.name);
        }

        /// <summary>
        /// Ends the hold; the handle then springs back in UpdateStarter.
        /// </summary>
        private void EndHold()
        {
            _starterHeld = false;
            _starterHand = null;
            LoggerInstance.Msg("hold end");
        }

        /// <summary>
        /// Sets IgnoreCollision for every pair of handle and hand colliders, inactive ones
        /// included.
        /// </summary>
        private void SetHandCollision(Transform hand, bool ignore)
        {
            if (hand == null || _starterHandle == null)
            {
                return;
            }
            var a = _starterHandle.GetComponentsInChildren<Collider>(true);
            var b = hand.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == null)
                {
                    continue;
                }
                for (int k = 0; k < b.Length; k++)
                {
                    if (b[k] == null)
                    {
                        continue;
                    }
                    try
                    {
                        Physics.IgnoreCollision(a[i], b[k], ignore);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Finds the chainsaw source among all loaded objects, inactive and asset objects included.
        /// A candidate is named Chainsaw or Chainsaw(Clone) and has a ChainsawManager. It must not
        /// sit under a shop, wall or tab object, nor under a parent with Variant or itemTab in its
        /// name. An unparented object outside any scene wins at once; otherwise the first
        /// qualifying unparented scene object is kept as a backup. An earlier _prefab stays if
        /// nothing qualifies.
        /// </summary>
        private void FindPrefab()
        {
            try
            {
                GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                if (all == null)
                {
                    return;
                }
                GameObject best = null;
                GameObject backup = null;
                for (int i = 0; i < all.Length; i++)
                {
                    GameObject g = all[i];
                    if (g == null)
                    {
                        continue;
                    }
                    string n = g.name;
                    if (n != "Chainsaw" && n != "Chainsaw(Clone)")
                    {
                        continue;
                    }
                    string sc = "";
                    try
                    {
                        sc = g.scene.name ?? "";
                    }
                    catch
                    {
                    }
                    // ROOT and ? stand for a missing parent and a missing root.
                    string pn = g.transform.parent != null ? g.transform.parent.name : "ROOT";
                    string rn = g.transform.root != null ? g.transform.root.name : "?";
                    if (g.GetComponent<ChainsawManager>() == null)
                    {
                        continue;
                    }
                    if (IsChildOfShopStand(g.transform))
                    {
                        continue;
                    }
                    if (pn.Contains("Variant") || pn.Contains("itemTab"))
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(sc) && pn == "ROOT")
                    {
                        best = g;
                        break;
                    }
                    // A root object's root is itself, so this holds for any unparented scene copy.
                    if (backup == null && pn == "ROOT" && rn == n)
                    {
                        backup = g;
                    }
                }
                if (best != null)
                {
                    _prefab = best;
                }
                else if (backup != null)
                {
                    _prefab = backup;
                }
                if (_prefab != null)
                {
                    LoggerInstance.Msg("chainsaw prefab=" + _prefab.name);
                }
                DumpProbe();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("prefab search failed: " + e.Message);
            }
        }

        /// <summary>
        /// Logs body-like bones (chest, spine, torso, neck, hip or pelvis in the lowercase name)
        /// with their full path and position, down to three levels below t.
        /// </summary>
        private void DumpRigNames(Transform t, int depth)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                string nm = c.name.ToLower();
                if (nm.Contains("chest") || nm.Contains("spine") || nm.Contains("torso") || nm.Contains("neck") || nm.Contains("hip") || nm.Contains("pelvis"))
                {
                    LoggerInstance.Msg("rigbone " + PathOf(c) + " pos=" + c.position.ToString("F3"));
                }
                if (depth < 2)
                {
                    DumpRigNames(c, depth + 1);
                }
            }
        }

        /// <summary>
        /// Logs the chosen prefab and warns if it lacks the PullStartHandle child that
        /// EnsureStarter needs. The static flag makes this run once per process, on the first
        /// search.
        /// </summary>
        private void DumpProbe()
        {
            if (_dumpedProbe)
            {
                return;
            }
            _dumpedProbe = true;
            if (_prefab == null)
            {
                return;
            }
            LoggerInstance.Msg("chainsaw prefab=" + _prefab.name);
            if (_prefab.transform.Find("PullStartHandle") == null)
            {
                LoggerInstance.Warning("PullStartHandle missing in prefab");
            }
        }

        /// <summary>
        /// Builds a slash-separated path from the scene root down to t, such as Rig/Body/Pelvis.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            Transform par = t.parent;
            while (par != null)
            {
                p = par.name + "/" + p;
                par = par.parent;
            }
            return p;
        }

        private void DumpT(Transform t, int depth)
        {
        }

        /// <summary>
        /// True if t, or one of up to 19 of its ancestors, is named exactly bar or contains
        /// chainsawchain, ignoring case. A collider deep under the bar therefore counts as cutting.
        /// </summary>
        private static bool IsCuttingPart(Transform t)
        {
            Transform p = t;
            for (int i = 0; p != null && i < 20; i++, p = p.parent)
            {
                string n = p.name.ToLower();
                if (n == "bar" || n.Contains("chainsawchain"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks t and up to 19 of its ancestors, case-sensitively, for shop, wall and tab
        /// containers, so display copies are not used as the source.
        /// </summary>
        private static bool IsChildOfShopStand(Transform t)
        {
            Transform p = t;
            for (int i = 0; p != null && i < 20; i++, p = p.parent)
            {
                string n = p.name;
                if (n.Contains("ShopStand") || n.Contains("WallSocket") || n.Contains("WeaponWall")
                    || n.Contains("MeleeWall") || n.Contains("itemTab") || n.Contains("modItemTab"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts retracting, from ModeOn only. Blood bursts, music stop, shrinking, speed restore
        /// and silence happen now. The saws slide back in UpdateSaw over DeployDuration and are
        /// then destroyed.
        /// </summary>
        private void RetractAll()
        {
            if (_mode != ModeOn)
            {
                return;
            }
            if (_bloodEnabled.Value)
            {
                if (_leftHand != null)
                {
                    SpawnBloodBurst(_leftHand.position);
                }
                if (_rightHand != null)
                {
                    SpawnBloodBurst(_rightHand.position);
                }
                if (_headSaw != null && _headSaw.go != null)
                {
                    SpawnBloodBurst(_headSaw.go.transform.position);
                }
            }
            _mode = ModeRetract;
            _rev = false;
            StopMusic();
            StartHeightTransition(false);
            RestoreSpeed();
            // Clearing both delays keeps a pending scream from firing after retracting.
            _voiceDelay = 0f;
            _engineDelay = 0f;
            ApplyRev(false);
            StopAudio();
        }

        /// <summary>
        /// Stops the saw's engine, destroys its object and nulls whichever saw field holds it. A
        /// saw held by no field, as during a failed spawn, is only destroyed.
        /// </summary>
        private void DestroySaw(Saw s)
        {
            if (s == null)
            {
                return;
            }
            if (s.mgr != null)
            {
                try
                {
                    s.mgr.isRevved = false;
                }
                catch
                {
                }
                try
                {
                    s.mgr.StopChainsaw();
                }
                catch
                {
                }
            }
            if (s.go != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(s.go);
                }
                catch
                {
                }
            }
            if (s == _leftSaw)
            {
                _leftSaw = null;
            }
            if (s == _rightSaw)
            {
                _rightSaw = null;
            }
            if (s == _headSaw)
            {
                _headSaw = null;
            }
            if (s == _leftElbowSaw)
            {
                _leftElbowSaw = null;
            }
            if (s == _rightElbowSaw)
            {
                _rightElbowSaw = null;
            }
        }

        /// <summary>
        /// Opens the armor and scream wav files from SoundDir as Mci aliases at the voice volume,
        /// creating the folder if needed. The flag is set before the MovieSounds check, so the
        /// preference is read on the first spawn only, and the files load at most once per process.
        /// </summary>
        private void EnsureMovieSounds()
        {
            if (_movieLoaded)
            {
                return;
            }
            _movieLoaded = true;
            if (!_movieSounds.Value)
            {
                return;
            }
            string dir = SoundDir;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("sounds dir failed: " + e.Message);
            }
            LoggerInstance.Msg("sounds dir=" + dir);
            string armorFile = System.IO.Path.Combine(dir, "armor.wav");
            string scream = System.IO.Path.Combine(dir, "scream.wav");
            _armorReady = System.IO.File.Exists(armorFile) && Mci.Open("pochita_armor", armorFile, _voiceVolume.Value);
            _voiceReady = System.IO.File.Exists(scream) && Mci.Open("pochita_scream", scream, _voiceVolume.Value);
            if (!_armorReady)
            {
                LoggerInstance.Warning("armor sound missing: " + armorFile);
            }
            if (!_voiceReady)
            {
                LoggerInstance.Warning("scream sound missing: " + scream);
            }
            LoggerInstance.Msg("movie sounds armor=" + _armorReady + " scream=" + _voiceReady);
        }

        /// <summary>
        /// Returns true if the file exists. Otherwise it tries to write an embedded resource whose
        /// name ends the same way. Data shorter than a 44-byte WAV header counts as missing.
        /// </summary>
        private bool EnsureSoundFile(string dir, string file)
        {
            string path = System.IO.Path.Combine(dir, file);
            if (System.IO.File.Exists(path))
            {
                return true;
            }
            byte[] data = ReadEmbedded(file);
            if (data == null || data.Length < 44)
            {
                LoggerInstance.Warning("wav " + file + " missing in " + dir);
                return false;
            }
            try
            {
                System.IO.File.WriteAllBytes(path, data);
                LoggerInstance.Msg("wav " + file + " unpacked");
                return true;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("wav write " + file + " failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The sound folder next to the mod assembly. When the assembly location is empty or
        /// unreadable, as it is for an assembly loaded from bytes, the application's persistent
        /// data path is used instead.
        /// </summary>
        private static string SoundDir
        {
            get
            {
                try
                {
                    string asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(asmPath))
                    {
                        string folder = System.IO.Path.GetDirectoryName(asmPath);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            return System.IO.Path.Combine(folder, SoundFolder);
                        }
                    }
                }
                catch
                {
                }
                return System.IO.Path.Combine(Application.persistentDataPath, SoundFolder);
            }
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with endsWith, ignoring case, read
        /// completely. Returns null if none matches, or if the stream is empty, larger than
        /// int.MaxValue, or ends early.
        /// </summary>
        private static byte[] ReadEmbedded(string endsWith)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            if (names == null)
            {
                return null;
            }
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (n == null || n.Length < endsWith.Length)
                {
                    continue;
                }
                bool match = true;
                int start = n.Length - endsWith.Length;
                for (int j = 0; j < endsWith.Length; j++)
                {
                    char a = char.ToLowerInvariant(n[start + j]);
                    char b = char.ToLowerInvariant(endsWith[j]);
                    if (a != b)
                    {
                        match = false;
                        break;
                    }
                }
                if (!match)
                {
                    continue;
                }
                System.IO.Stream s = null;
                try
                {
                    s = asm.GetManifestResourceStream(n);
                    if (s == null)
                    {
                        return null;
                    }
                    long len = s.Length;
                    if (len <= 0 || len > int.MaxValue)
                    {
                        return null;
                    }
                    byte[] buf = new byte[(int)len];
                    int read = 0;
                    while (read < buf.Length)
                    {
                        int rr = s.Read(buf, read, buf.Length - read);
                        if (rr <= 0)
                        {
                            break;
                        }
                        read += rr;
                    }
                    if (read != buf.Length)
                    {
                        return null;
                    }
                    return buf;
                }
                finally
                {
                    if (s != null)
                    {
                        try
                        {
                            s.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the audio object once, at local (0, -0.25, 0) under the camera or else the rig,
        /// with three sources, and reconfigures them on each spawn. The loops start playing at
        /// volume 0, and UpdateAudio fades them in.
        /// </summary>
        private void SetupAudio(AudioClip idleClip, AudioClip revClip)
        {
            if (_audioGo == null)
            {
                _audioGo = new GameObject("DenjiChainsawAudio");
                Transform parent = _cam != null ? _cam.transform : _rig;
                if (parent != null)
                {
                    _audioGo.transform.SetParent(parent, false);
                }
                _audioGo.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            }
            if (_idleAudio == null)
            {
                _idleAudio = _audioGo.AddComponent<AudioSource>();
            }
            if (_revAudio == null)
            {
                _revAudio = _audioGo.AddComponent<AudioSource>();
            }
            if (_oneShot == null)
            {
                _oneShot = _audioGo.AddComponent<AudioSource>();
            }
            ConfigureSource(_idleAudio, idleClip, true);
            ConfigureSource(_revAudio, revClip, true);
            ConfigureSource(_oneShot, null, false);
            _idleAudio.volume = 0f;
            _revAudio.volume = 0f;
            if (idleClip != null)
            {
                try
                {
                    _idleAudio.Play();
                }
                catch (Exception e)
                {
                    LoggerInstance.Warning("idle play failed: " + e.Message);
                }
            }
            if (revClip != null)
            {
                try
                {
                    _revAudio.Play();
                }
                catch (Exception e)
                {
                    LoggerInstance.Warning("rev play failed: " + e.Message);
                }
            }
            LoggerInstance.Msg("audio idle=" + (idleClip != null) + " rev=" + (revClip != null) + " start=" + (_startClip != null) + " stop=" + (_stopClip != null) + " idlePlaying=" + (_idleAudio != null && _idleAudio.isPlaying) + " revPlaying=" + (_revAudio != null && _revAudio.isPlaying) + " cam=" + (_cam != null) + " parent=" + (_audioGo != null && _audioGo.transform.parent != null));
        }

        /// <summary>
        /// Mostly 2D (spatial blend 0.25), with linear falloff from 0.3 m to 25 m, no autoplay and
        /// normal pitch.
        /// </summary>
        private static void ConfigureSource(AudioSource src, AudioClip clip, bool loop)
        {
            if (src == null)
            {
                return;
            }
            src.clip = clip;
            src.loop = loop;
            src.playOnAwake = false;
            src.spatialBlend = 0.25f;
            src.minDistance = 0.3f;
            src.maxDistance = 25f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.pitch = 1f;
        }

        /// <summary>
        /// Counts down the scream delay and plays the scream once per spawn if still on. It also
        /// fades the loops toward their targets and attaches an unparented audio object to the rig.
        /// </summary>
        private void UpdateAudio(float dt)
        {
            if (_voiceDelay > 0f)
            {
                _voiceDelay -= dt;
                if (_voiceDelay <= 0f && _mode == ModeOn && _voiceReady && !_screamPlayed)
                {
                    _screamPlayed = true;
                    if (Mci.Play("pochita_scream"))
                    {
                        LoggerInstance.Msg("scream play");
                    }
                    else
                    {
                        LoggerInstance.Warning("scream play failed: " + Mci.LastError);
                    }
                }
            }
            if (_engineDelay > 0f)
            {
                _engineDelay = Mathf.Max(0f, _engineDelay - dt);
            }
            if (_idleAudio == null || _revAudio == null)
            {
                return;
            }
            float idleTarget = 0f;
            float revTarget = 0f;
            // The loops move toward RevVolume while revving and IdleVolume otherwise, floored at 0
            // as the start and stop volumes are. Volumes move 3 per second, so 0 to 0.75 takes
            // 0.25 s.
            if (_mode == ModeOn && _engineDelay <= 0f)
            {
                if (_rev)
                {
                    revTarget = Mathf.Max(0f, _volRev.Value);
                }
                else
                {
                    idleTarget = Mathf.Max(0f, _volIdle.Value);
                }
            }
            _idleAudio.volume = Mathf.MoveTowards(_idleAudio.volume, idleTarget, dt * 3f);
            _revAudio.volume = Mathf.MoveTowards(_revAudio.volume, revTarget, dt * 3f);
            // Reached when SetupAudio had neither camera nor rig to parent to; the object is then
            // placed 1.35 m up on the rig once bound.
            if (_audioGo != null && _audioGo.transform.parent == null && _rig != null)
            {
                _audioGo.transform.SetParent(_rig, false);
                _audioGo.transform.localPosition = new Vector3(0f, 1.35f, 0f);
            }
        }

        /// <summary>
        /// Creates the red tint quad 0.35 m in front of the camera, scaled 1.4, transparent and
        /// hidden. Any failure destroys the partial quad and clears the fields, so the next call
        /// tries again.
        /// </summary>
        private void EnsureTint()
        {
            if (_tintGo != null)
            {
                return;
            }
            if (_cam == null)
            {
                return;
            }
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    throw new Exception("Sprites/Default not found");
                }
                _tintGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _tintGo.name = "DenjiChainsawTint";
                Collider col = _tintGo.GetComponent<Collider>();
                if (col != null)
                {
                    UnityEngine.Object.Destroy(col);
                }
                _tintRenderer = _tintGo.GetComponent<MeshRenderer>();
                if (_tintRenderer == null)
                {
                    throw new Exception("quad renderer missing");
                }
                _tintMat = new Material(sh);
                _tintMat.color = new Color(0.7f, 0.02f, 0.04f, 0f);
                _tintRenderer.material = _tintMat;
                _tintRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _tintRenderer.receiveShadows = false;
                _tintGo.transform.SetParent(_cam.transform, false);
                _tintGo.transform.localPosition = new Vector3(0f, 0f, 0.35f);
                _tintGo.transform.localRotation = Quaternion.identity;
                _tintGo.transform.localScale = new Vector3(1.4f, 1.4f, 1f);
                _tintGo.SetActive(false);
                LoggerInstance.Msg("tint created cam=" + _cam.name + " shader=" + sh.name);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("tint failed: " + e);
                if (_tintGo != null)
                {
                    try
                    {
                        UnityEngine.Object.Destroy(_tintGo);
                    }
                    catch
                    {
                    }
                }
                _tintGo = null;
                _tintRenderer = null;
                _tintMat = null;
            }
        }

        /// <summary>
        /// Eases the tint alpha toward the intensity preference at 1.2 per second. The target is
        /// clamped to 0–1 and raised 1.35 times while revving, so the default 0.2 becomes 0.27.
        /// From 0, the default fades in within about 0.17 s. Outside ModeOn the target is 0, and
        /// the quad is hidden below 0.002.
        /// </summary>
        private void UpdateTint(float dt)
        {
            if (_mode != ModeOff)
            {
                // Tried every frame while on or retracting, since the camera may appear later.
                EnsureTint();
            }
            if (_tintGo == null || _tintRenderer == null || _tintMat == null)
            {
                _tintAlpha = 0f;
                return;
            }
            float target = 0f;
            if (_mode == ModeOn && _tintEnabled.Value)
            {
                target = Mathf.Clamp01(_tintIntensity.Value);
                if (_rev)
                {
                    target = Mathf.Clamp01(target * 1.35f);
                }
            }
            _tintAlpha = Mathf.MoveTowards(_tintAlpha, target, dt * 1.2f);
            Color c = _tintMat.color;
            c.a = _tintAlpha;
            _tintMat.color = c;
            bool show = _tintAlpha > 0.002f;
            if (_tintGo.activeSelf != show)
            {
                _tintGo.SetActive(show);
            }
        }

        /// <summary>
        /// Stops all three sources, then plays the stop clip on the one-shot source, so the stop
        /// sound is not cut off by the source's own Stop call.
        /// </summary>
        private void StopAudio()
        {
            if (_idleAudio != null)
            {
                try
                {
                    _idleAudio.Stop();
                }
                catch
                {
                }
            }
            if (_revAudio != null)
            {
                try
                {
                    _revAudio.Stop();
                }
                catch
                {
                }
            }
            if (_oneShot != null)
            {
                try
                {
                    _oneShot.Stop();
                }
                catch
                {
                }
            }
            if (_oneShot != null && _stopClip != null)
            {
                try
                {
                    _oneShot.PlayOneShot(_stopClip, Mathf.Max(0f, _volStop.Value));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rebuilds the list of every collider under the rig, inactive ones included. It is called
        /// before each spawn and each starter build.
        /// </summary>
        private void CacheRigColliders()
        {
            _rigColliders.Clear();
            if (_rig == null)
            {
                return;
            }
            var cols = _rig.GetComponentsInChildren<Collider>(true);
            if (cols == null)
            {
                return;
            }
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    _rigColliders.Add(cols[i]);
                }
            }
        }

        /// <summary>
        /// Turns off collisions between each cutting collider of the saw and each cached rig
        /// collider.
        /// </summary>
        private void IgnoreRigCollisions(Saw s)
        {
            if (s == null || s.colliders.Count == 0)
            {
                return;
            }
            for (int i = 0; i < s.colliders.Count; i++)
            {
                Collider a = s.colliders[i];
                if (a == null)
                {
                    continue;
                }
                for (int k = 0; k < _rigColliders.Count; k++)
                {
                    Collider b = _rigColliders[k];
                    if (b == null)
                    {
                        continue;
                    }
                    try
                    {
                        Physics.IgnoreCollision(a, b, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds the chest starter once per level when it is enabled. The rig, the chainsaw
        /// source, its PullStartHandle and a pelvis must all be found first, and until then it
        /// retries each frame. _starterTried is set only at the build itself, so a build that
        /// throws is not repeated.
        /// </summary>
        private void EnsureStarter()
        {
            if (!_starterEnabled.Value)
            {
                return;
            }
            if (_starterHandle != null || _starterTried)
            {
                return;
            }
            if (_rig == null)
            {
                return;
            }
            if (_prefab == null)
            {
                FindPrefab();
            }
            if (_prefab == null)
            {
                return;
            }
            Transform src = _prefab.transform.Find("PullStartHandle");
            if (src == null)
            {
                return;
            }
            // The pelvis is looked up at two fixed paths under the rig.
            Transform pelvis = _rig.Find("HexaBody/PlayerHexaPelvis");
            if (pelvis == null)
            {
                pelvis = _rig.Find("PhysicalUpperBody2/Body/Pelvis");
            }
            if (pelvis == null)
            {
                return;
            }
            _starterTried = true;
            try
            {
                BuildStarter(src, pelvis);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("starter build failed: " + e);
            }
        }

        /// <summary>
        /// Builds the starter under the pelvis: a kinematic anchor, a clone of the source handle, a
        /// cable start point and a copied cable line. The handle's grab component and pull manager
        /// are disabled, its joint is removed and its body made kinematic, so only UpdateStarter
        /// moves it.
        /// </summary>
        private void BuildStarter(Transform handleSrc, Transform pelvis)
        {
            CacheRigColliders();
            GameObject anchor = new GameObject("DenjiStarterAnchor");
            anchor.transform.SetParent(pelvis, false);
            // With the defaults, the anchor sits 0.3 m up and 0.15 m forward in pelvis space.
            anchor.transform.localPosition = new Vector3(0f, _starterDown.Value, _starterOut.Value);
            anchor.transform.localRotation = Quaternion.identity;
            _starterAnchor = anchor.transform;
            Rigidbody arb = anchor.AddComponent<Rigidbody>();
            arb.isKinematic = true;
            arb.useGravity = false;
            GameObject handleGo = UnityEngine.Object.Instantiate(handleSrc.gameObject);
            handleGo.name = "DenjiStarterHandle";
            handleGo.transform.SetParent(_starterAnchor, false);
            handleGo.transform.localPosition = Vector3.zero;
            handleGo.transform.localRotation = Quaternion.Euler(10.7f, 0f, 0f);
            handleGo.transform.localScale = Vector3.one * _starterScale.Value;
            // The handle's rest pose, a 10.7° tilt at the anchor, is what UpdateStarter springs it
            // back to.
            _starterBaseRot = handleGo.transform.localRotation;
            _starterBasePos = handleGo.transform.localPosition;
            _starterHandle = handleGo.transform;
            _starterGrab = handleGo.GetComponent<Il2CppHurricaneVR.Framework.Core.HVRGrabbable>();
            _starterRb = handleGo.GetComponent<Rigidbody>();
            if (_starterRb == null)
            {
                _starterRb = handleGo.AddComponent<Rigidbody>();
                _starterRb.mass = 0.3f;
            }
            if (_starterGrab != null)
            {
                _starterGrab.enabled = false;
            }
            Transform cableEnd = handleGo.transform.Find("CableEndPoint");
            _cableEnd = cableEnd != null ? cableEnd : handleGo.transform;
            GameObject cableStartGo = new GameObject("DenjiStarterCableStart");
            cableStartGo.transform.SetParent(_starterAnchor.parent, false);
            // The cable start sits 0.06 m above the anchor and halfway out: (0, 0.36, 0.075) with
            // the defaults.
            cableStartGo.transform.localPosition = new Vector3(0f, _starterDown.Value + 0.06f, _starterOut.Value * 0.5f);
            _cableStart = cableStartGo.transform;
            PullStartHandleManager pm = handleGo.GetComponent<PullStartHandleManager>();
            if (pm != null)
            {
                pm.enabled = false;
            }
            if (_starterRb != null)
            {
                _starterRb.useGravity = false;
                _starterRb.drag = 2f;
                _starterRb.angularDrag = 8f;
                _starterRb.interpolation = RigidbodyInterpolation.Interpolate;
                _starterRb.isKinematic = true;
            }
            ConfigurableJoint oldJoint = handleGo.GetComponent<ConfigurableJoint>();
            if (oldJoint != null)
            {
                UnityEngine.Object.Destroy(oldJoint);
            }
            Transform cableSrc = _prefab.transform.Find("PullStartCable");
            if (cableSrc != null)
            {
                GameObject cable = UnityEngine.Object.Instantiate(cableSrc.gameObject);
                cable.name = "DenjiStarterCable";
                cable.transform.SetParent(_starterAnchor, false);
                cable.transform.localPosition = Vector3.zero;
                cable.transform.localRotation = Quaternion.identity;
                _starterCable = cable.GetComponent<LineRenderer>();
                if (_starterCable != null)
                {
                    // World-space with two points, so UpdateStarter can set both ends each frame.
                    _starterCable.useWorldSpace = true;
                    _starterCable.positionCount = 2;
                }
            }
            if (_starterRb != null)
            {
                var cols = handleGo.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] == null)
                    {
                        continue;
                    }
                    for (int k = 0; k < _rigColliders.Count; k++)
                    {
                        Collider b = _rigColliders[k];
                        if (b == null)
                        {
                            continue;
                        }
                        try
                        {
                            Physics.IgnoreCollision(cols[i], b, true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            LoggerInstance.Msg("starter built at " + PathOf(_starterAnchor) + " world=" + _starterAnchor.position.ToString("F3") + " rb=" + (_starterRb != null) + " grab=" + (_starterGrab != null) + " joint=" + (oldJoint != null) + " cable=" + (_starterCable != null));
        }

        /// <summary>
        /// Lets a hand pull the chest starter to spawn the saws. Pressing a trigger within 0.2 m of
        /// the handle while off starts a hold, and the handle then follows the hand. A grip press,
        /// releasing the trigger or a mode change ends the hold. Pulling StarterPull metres starts
        /// a countdown of StarterDelay seconds, after which Toggle spawns the saws if still off.
        /// </summary>
        private void UpdateStarter()
        {
            if (_starterAnchor == null || _starterHandle == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            if (_starterCable != null && _cableStart != null && _cableEnd != null)
            {
                _starterCable.SetPosition(0, _cableStart.position);
                _starterCable.SetPosition(1, _cableEnd.position);
            }
            var left = _inputs != null ? _inputs.LeftController : null;
            var right = _inputs != null ? _inputs.RightController : null;
            bool lt = IsTrigger(left);
            bool rt = IsTrigger(right);
            bool lg = GripDown(left);
            bool rg = GripDown(right);
            // Gripping with either hand ends a hold before any other step in this frame.
            if (_starterHeld && (lg || rg))
            {
                EndHold();
                return;
            }
            if (!_starterHeld)
            {
                float ld = _leftHand != null ? Vector3.Distance(_leftHand.position, _starterHandle.position) : 99f;
                float rd = _rightHand != null ? Vector3.Distance(_rightHand.position, _starterHandle.position) : 99f;
                if (_mode == ModeOff)
                {
                    // The left hand is checked first. A trigger pressed with grip held, or a hand
                    // already holding something, does not count.
                    if (lt && !lg && _leftHand != null && !IsGrabbing(_leftGrabber) && ld < 0.2f)
                    {
                        BeginHold(_leftHand);
                    }
                    else if (rt && !rg && _rightHand != null && !IsGrabbing(_rightGrabber) && rd < 0.2f)
                    {
                        BeginHold(_rightHand);
                    }
                }
                // When not held, the handle springs back by dt × 14 of the gap each frame, about
                // 0.16 of it at 90 frames per second.
                _starterHandle.localPosition = Vector3.Lerp(_starterHandle.localPosition, _starterBasePos, dt * 14f);
                _starterHandle.localRotation = Quaternion.Slerp(_starterHandle.localRotation, _starterBaseRot, dt * 14f);
            }
            else if (_mode != ModeOff)
            {
                EndHold();
            }
            else
            {
                if (_starterHand != null)
                {
                    // While held, the position is the hand's point in anchor space, and the
                    // rotation keeps the grip offset from BeginHold.
                    _starterHandle.localPosition = _starterAnchor.InverseTransformPoint(_starterHand.position);
                    _starterHandle.rotation = _starterHand.rotation * _starterGrip;
                }
                bool held = (_starterHand == _leftHand) ? lt : rt;
                if (!held || _starterHand == null)
                {
                    EndHold();
                }
            }
            // Pull distance from rest, in anchor space. With the default StarterPull of 0.22, the
            // countdown starts once the handle is 0.22 out.
            float disp = (_starterHandle.localPosition - _starterBasePos).magnitude;
            if (_starterHeld && !_pulled && disp >= _starterPull.Value && _mode == ModeOff)
            {
                _pulled = true;
                _pullTimer = _starterDelay.Value;
            }
            if (_pullTimer > 0f)
            {
                _pullTimer -= dt;
                // Toggle can still refuse if a hand is holding something.
                if (_pullTimer <= 0f && _mode == ModeOff)
                {
                    Toggle();
                }
            }
            // Once released and back within 0.05 of rest, the starter can be pulled again.
            if (!_starterHeld && disp < 0.05f)
            {
                _pulled = false;
            }
        }

        /// <summary>
        /// Undoes everything the mod created and resets its state, on level load and at shutdown.
        /// It stops chains, music and any height transition, and puts height and speed back. It
        /// destroys the saw, audio, tint and starter objects and clears their references, so the
        /// next level binds and builds from scratch.
        /// </summary>
        private void CleanupAll()
        {
            ReleaseChains();
            StopMusic();
            // A running height transition is stopped, so it cannot scale the next level's rig.
            if (_transitionRoutine != null)
            {
                MelonCoroutines.Stop(_transitionRoutine);
                _transitionRoutine = null;
            }
            _transition = false;
            // Any scaled height is put back to 1. After a level change the scaled body is already
            // gone and the new rig is at 1, so only the factor is reset.
            if (Mathf.Abs(HeightCore.Current - 1f) > 0.01f)
            {
                var b = HeightCore.Body;
                if (b != null)
                {
                    HeightCore.SetScale(b, 1f);
                }
                else
                {
                    HeightCore.Current = 1f;
                }
                _scaled = false;
            }
            RestoreSpeed();
            DestroySaw(_leftSaw);
            DestroySaw(_rightSaw);
            DestroySaw(_headSaw);
            DestroySaw(_leftElbowSaw);
            DestroySaw(_rightElbowSaw);
            _leftSaw = null;
            _rightSaw = null;
            _headSaw = null;
            _leftElbowSaw = null;
            _rightElbowSaw = null;
            // Destroying the audio object removes its three sources too, so their fields are
            // simply cleared below.
            if (_audioGo != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_audioGo);
                }
                catch
                {
                }
            }
            if (_tintGo != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_tintGo);
                }
                catch
                {
                }
            }
            if (_starterAnchor != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_starterAnchor.gameObject);
                }
                catch
                {
                }
            }
            if (_cableStart != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_cableStart.gameObject);
                }
                catch
                {
                }
            }
            _starterAnchor = null;
            _starterHandle = null;
            _cableStart = null;
            _cableEnd = null;
            _starterHand = null;
            _starterHeld = false;
            _starterRb = null;
            _starterGrab = null;
            _starterCable = null;
            // Clearing _starterTried lets EnsureStarter build a new starter on the next level.
            _starterTried = false;
            _pulled = false;
            _pullTimer = 0f;
            _audioGo = null;
            _idleAudio = null;
            _revAudio = null;
            _oneShot = null;
            _startClip = null;
            _stopClip = null;
            _tintGo = null;
            _tintRenderer = null;
            _tintMat = null;
            _tintAlpha = 0f;
            _mode = ModeOff;
            _rev = false;
            _wasB = false;
            _voiceDelay = 0f;
            _engineDelay = 0f;
            // The source and rig references are cleared; OnUpdate finds them again.
            _prefab = null;
            _rig = null;
            _inputs = null;
            _leftGrabber = null;
            _rightGrabber = null;
            _leftHand = null;
            _rightHand = null;
            _cam = null;
            _camTimer = 0f;
            _searchTimer = 0f;
            _bindTimer = 0f;
            _rigColliders.Clear();
            _playerRbs.Clear();
        }

        /// <summary>
        /// Destroys every component on obj itself whose Il2Cpp type name, or managed type name as a
        /// fallback, equals componentName. Children are not searched, and any exception is
        /// swallowed.
        /// </summary>
        private static void DestroyComponentByName(GameObject obj, string componentName)
        {
            try
            {
                Component[] comps = obj.GetComponents<Component>();
                if (comps == null)
                {
                    return;
                }
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null)
                    {
                        continue;
                    }
                    string tn = "";
                    try
                    {
                        tn = c.GetIl2CppType()?.Name ?? c.GetType().Name;
                    }
                    catch
                    {
                    }
                    if (tn != componentName)
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.Destroy(c);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same name match as DestroyComponentByName, but disables the matches that cast
        /// to Behaviour and leaves other components alone.
        /// </summary>
        private static void DisableComponentByName(GameObject obj, string componentName)
        {
            try
            {
                Component[] comps = obj.GetComponents<Component>();
                if (comps == null)
                {
                    return;
                }
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null)
                    {
                        continue;
                    }
                    string tn = "";
                    try
                    {
                        tn = c.GetIl2CppType()?.Name ?? c.GetType().Name;
                    }
                    catch
                    {
                    }
                    if (tn != componentName)
                    {
                        continue;
                    }
                    try
                    {
                        Behaviour beh = c.TryCast<Behaviour>();
                        if (beh != null)
                        {
                            beh.enabled = false;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fallback rig search over all transforms, inactive ones included. It returns the first
        /// whose name starts with Hexa4Rig in any case.
        /// </summary>
        private static GameObject FindRigByPrefix()
        {
            Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            if (all == null)
            {
                return null;
            }
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null)
                {
                    continue;
                }
                if (t.name.StartsWith("Hexa4Rig", System.StringComparison.OrdinalIgnoreCase))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns root, or the first descendant named exactly name, inactive ones included.
        /// Returns null if root is null or nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            if (all == null)
            {
                return null;
            }
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null)
                {
                    continue;
                }
                if (all[i].name == name)
                {
                    return all[i];
                }
            }
            return null;
        }
    }
}
