/*
 * Runs a MelonLoader mod for BONELAB over LabFusion that applies time-stop effects received from
 * the network on the local machine and drives a local Spin ability for props and NPCs. Incoming
 * messages enter through Receive, which gates controller actions by sender, records stops in a
 * per-sender dictionary, and calls ScanAndFreeze to snapshot and freeze rigidbodies and animators.
 * OnUpdate expires stops by real time, reasserts every freeze each frame and rescans every 0.2 s,
 * and RestoreAll puts every snapshot back. Spin is armed by four quick right-B taps, starts on the
 * next right-hand grab, is driven from OnFixedUpdate and OnLateUpdate, and a thrown prop can home
 * back to a gripping hand afterwards. Each effect that changes physics, collisions or rendering
 * keeps the original values so that it can be undone, and level unload and deinitialization tear
 * all of them down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TimeStopPublic;

/// <summary>
/// Holds all mod state as instance fields of the one MelonMod object; Instance is set in
/// OnInitializeMelon so that code outside this class can reach it.
/// </summary>
public sealed class TimeStopPublicMod : MelonMod
{
    /// <summary>
    /// Compared with a sender's PlatformID in IsTrustedController; a sender that matches and starts
    /// a stop is also added to _authenticatedControllerSenders.
    /// </summary>
    private static ulong TrustedControllerPlatformId => 0ul;

    internal static TimeStopPublicMod? Instance { get; private set; }

    /// <summary>
    /// Snapshot of a rigidbody taken before it is frozen or spun. Restore code writes Kinematic and
    /// Constraints back and reapplies the two velocities only for bodies that were not kinematic,
    /// which is why a kinematic body stores zero velocities here.
    /// </summary>
    private sealed class BodyState
    {
        public Rigidbody Body = null!;
        public bool Kinematic;
        public RigidbodyConstraints Constraints;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
    }

    /// <summary>
    /// Original playback speed of an animator that a freeze or spin set to 0, written back when the
    /// effect ends.
    /// </summary>
    private sealed class AnimatorState
    {
        public Animator Animator = null!;
        public float Speed;
    }

    /// <summary>
    /// One entry of _stops, keyed by sender byte or by 253 for a pending super punch. EndsAt &lt;=
    /// 0 means no timed expiry; StartedAt and WaveOutDuration drive the growing radius in
    /// GetReachedRadius, and FreezeLocalAt delays the moment the local player can be caught by an
    /// area stop.
    /// </summary>
    private sealed class RemoteStop
    {
        public TimeStopPublicAction Action;
        public Vector3 Center;
        public float Radius;
        public byte Target;
        public float EndsAt;
        public float FreezeLocalAt;
        public float StartedAt;
        public float WaveOutDuration;
        public byte Initiator;
        public bool EndWarningPlayed;
    }

    private sealed class PendingChildActivation
    {
        public byte Sender;
        public TimeStopPublicData Start;
        public float ActivateAt;
        public bool Broadcast;
    }

    private sealed class PublicKnife
    {
        public GameObject Spawned = null!;
        public Rigidbody Body = null!;
        public NetworkEntity? Entity;
        public Vector3 Direction;
        public float Speed;
        public bool Released;
        public float ReleaseAt;
        public float DespawnAt;
    }

    /// <summary>
    /// A super punch received for the local player: ExecuteAt is when the teleport and kill run,
    /// CollisionRestoreAt is when the collider pairs in GhostPairs, ignored between the local and
    /// attacker rigs, are enabled again.
    /// </summary>
    private sealed class ScheduledSuperPunch
    {
        public float ExecuteAt;
        public float CollisionRestoreAt;
        public Vector3 Direction;
        public float Speed;
        public byte Attacker;
        public readonly List<CollisionPair> GhostPairs = [];
    }

    /// <summary>
    /// Two colliders passed to Physics.IgnoreCollision with true, kept so that the same pair can
    /// later be passed with false.
    /// </summary>
    private sealed class CollisionPair
    {
        public Collider Local = null!;
        public Collider Remote = null!;
    }

    /// <summary>
    /// A collider pair that UpdateTimedSuperPunchCollisions enables again once realtimeSinceStartup
    /// reaches RestoreAt.
    /// </summary>
    private sealed class TimedCollisionRestore
    {
        public CollisionPair Pair = null!;
        public float RestoreAt;
    }

    /// <summary>
    /// State while the local player is spun by a remote attacker. Until Released, the rig is
    /// teleported each frame to HandCenter + PlayerOffset and the spin ends at SafetyEndsAt; after
    /// release it waits for the first external contact. ContactAt starts at -1 so no contact counts
    /// until NotifyLocalSpinContact sets it.
    /// </summary>
    private sealed class LocalSpinState
    {
        public byte Attacker;
        public Vector3 HandCenter;
        public Vector3 PlayerOffset;
        public float SafetyEndsAt;
        public float ReleasedAt;
        public float ContactAt = -1f;
        public bool Released;
        public bool HasContact;
        public RigManager.BodyState OriginalBodyState;
        public readonly List<SpinRagdollContactRelay> ContactRelays = [];
        public readonly List<BodyState> Bodies = [];
        public readonly List<AnimatorState> Animators = [];
    }

    /// <summary>
    /// Original physics values of one body in the Spin target, including maxAngularVelocity, which
    /// BeginPublicSpin raises and EndPublicSpin writes back.
    /// </summary>
    private sealed class PublicSpinBodyState
    {
        public Rigidbody Body = null!;
        public bool OriginalKinematic;
        public RigidbodyConstraints OriginalConstraints;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public float OriginalMaxAngularVelocity;
    }

    /// <summary>
    /// A thrown Spin prop that may home back to the right hand. ReturnAt and ExpiresAt bound the
    /// window, RequireGrabRelease makes the player let go of the grip once before homing can start,
    /// and the ignored-collision list and key set track prop-to-prop collisions disabled during the
    /// flight so they can be enabled again.
    /// </summary>
    private sealed class PublicSpinReturnState
    {
        public GameObject Root = null!;
        public GameObject? GrabObject;
        public Rigidbody Body = null!;
        public float ReturnAt;
        public float ExpiresAt;
        public bool Homing;
        public bool OriginalUseGravity;
        public float OriginalDrag;
        public readonly List<CollisionPair> IgnoredPropCollisions = [];
        public readonly HashSet<ulong> IgnoredPropCollisionKeys = [];
        public float NextPropCollisionScan;
        public float NextDetachAt;
        public bool RequireGrabRelease;
        public Collider[]? ReturningColliders;
    }

    private enum PublicSpinTargetKind { Prop, Npc }

    /// <summary>
    /// Set only by RegisterPrivateAbilityOwner. When true, Spin input and Spin updates do nothing,
    /// and a StartArea stop from another player waits ForeignAreaGraceDuration (2 s) before it can
    /// catch the local player.
    /// </summary>
    private static bool _privateAbilityOwner;
    /// <summary>
    /// Counted as a running stop by AnyTimeStopRunning, so while it is true any Spin is cancelled
    /// and no new one can be armed.
    /// </summary>
    private static bool _privateOwnerTimeStopped;
    internal static bool PrivateAbilityOwner => _privateAbilityOwner;

    private const string LongTimeStopFxBarcode = "Meldevel.TimeStopMod.Spawnable.LongTimeStopFX";
    private const string TimeResumeWarningFxBarcode = "Meldevel.TimeStopMod.Spawnable.TimeResumeWarningFX";
    /// <summary>
    /// Set by ScanAndFreeze the first time the local player is caught; _localPlayerFreezeAnchor
    /// holds the feet position that MaintainLocalPlayerFreeze teleports back to, and RestoreAll
    /// clears the flag.
    /// </summary>
    private bool _localPlayerFrozenByStop;
    private Vector3 _localPlayerFreezeAnchor;
    /// <summary>
    /// Real time of the next full scene rescan; OnUpdate moves it 0.2 s ahead each time it rescans.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// Global grayscale volume built lazily by SetGrayscale and destroyed in OnDeinitializeMelon.
    /// </summary>
    private GameObject? _volumeObject;
    private Volume? _volume;
    private bool _ballButtonsLatched;
    private bool _childRequestPending;
    private bool _childAbilityGranted;
    private const byte ChildStopKey = 254;
    private const float MaxChildDuration = 7f;
    private const float GlobalChildCooldown = 60f;
    private const float PersonalChildCooldown = 90f;
    private const float ChildRadius = 12f;
    private const float ForeignAreaGraceDuration = 2f;
    private const float ChildWaveTravelDuration = 0.5f;
    private const float ChildPreparationDuration = 2.07f;
    /// <summary>
    /// Super punch timings: collider pairs with the attacker stay ignored until 10 s after the
    /// punch is received, and the teleport moves the player 500 m along the flattened punch
    /// direction and 500 m down.
    /// </summary>
    private const float SuperPunchCollisionGhostDuration = 10f;
    private const float SuperPunchPlayerTeleportDistance = 500f;
    private const float SuperPunchPlayerTeleportDepth = 500f;
    /// <summary>
    /// Largest gap in seconds between two right-B taps that still continues the count; a longer gap
    /// restarts it at the next tap.
    /// </summary>
    private const float PublicSpinTapWindow = 0.55f;
    /// <summary>
    /// Added to the spin speed, in degrees per second, for each second of fixed time, with no cap
    /// while the spin lasts; e.g. after 2 s the target turns at 1800 degrees per second.
    /// </summary>
    private const float PublicSpinAngularAcceleration = 900f;
    /// <summary>
    /// Written into each spun body's maxAngularVelocity so Unity does not clamp the growing angular
    /// velocity; the original limit is written back when the spin ends.
    /// </summary>
    private const float PublicSpinPhysicsAngularLimit = 1000000f;
    /// <summary>
    /// Lift heights in metres handed to SpinThrownImpactRelay; TryApplySpinThrownImpact turns them
    /// into vertical speeds with HeightToVerticalSpeed, and Receive caps an incoming SpinImpactLift
    /// at the player height unless the sender is authenticated.
    /// </summary>
    private const float PublicSpinNpcImpactHeight = 4f;
    private const float PublicSpinPlayerImpactHeight = 1.5f;
    /// <summary>
    /// Upper bound in GetReachedRadius, applied both to the sent radius and to the doubled radius
    /// used for world objects.
    /// </summary>
    private const float MaximumTimeStopRadius = 99f;
    private const float MaximumSpinSetting = 99f;
    private const float MaximumPublicSpinHomingSpeed = 40f;
    private const float SpinRagdollContactGetUpDelay = 1f;
    /// <summary>
    /// True only while ForceKillLocalPlayer runs its chain of health calls, so other code can tell
    /// that those calls come from the super punch.
    /// </summary>
    public static bool SuperPunchBypassActive { get; private set; }
    /// <summary>
    /// Active stops keyed by sender, so a new stop from the same sender replaces its old entry;
    /// entries with EndsAt &gt; 0 are removed by OnUpdate once real time passes EndsAt.
    /// </summary>
    private readonly Dictionary<byte, RemoteStop> _stops = new();
    /// <summary>
    /// Senders allowed private controller actions in addition to any sender whose platform ID
    /// matches; filled on StartArea or StartTarget from a matching sender, cleared for that sender
    /// on End, and cleared entirely on unload.
    /// </summary>
    private readonly HashSet<byte> _authenticatedControllerSenders = [];
    /// <summary>
    /// Snapshots of every body and animator frozen since the last RestoreAll, keyed by instance ID
    /// so each one is recorded once no matter how many scans touch it.
    /// </summary>
    private readonly Dictionary<int, BodyState> _bodies = new();
    private readonly Dictionary<int, AnimatorState> _animators = new();
    private float _globalChildCooldownUntil = -1f;
    private float _personalChildCooldownUntil = -1f;
    private readonly Dictionary<byte, float> _personalChildCooldowns = new();
    private readonly List<PublicKnife> _knives = [];
    private float _nextKnifeVolleyAt;
    private float _lastKnifeTap = -10f;
    private ScheduledSuperPunch? _scheduledSuperPunch;
    private PendingChildActivation? _pendingChildActivation;
    private float _remoteChildPreparationUntil = -1f;
    /// <summary>
    /// Counter-ghost state: collider pairs between the local rig and one remote rig, that rig's
    /// grips with interaction disabled, and the real time when both are restored (-1 when none).
    /// </summary>
    private readonly List<CollisionPair> _ghostPairs = [];
    private readonly List<Grip> _ghostDisabledGrips = [];
    private float _ghostUntil = -1f;
    /// <summary>
    /// Renderers hidden on one remote player, with their enabled state from before the first hide
    /// at the same index. _vanishSender is byte.MaxValue when nothing is hidden, and _vanishUntil
    /// is positive infinity for a vanish that lasts until the sender's stop ends.
    /// </summary>
    private readonly List<Renderer> _vanishedRenderers = [];
    private readonly List<bool> _vanishedRendererStates = [];
    private float _vanishUntil = -1f;
    private byte _vanishSender = byte.MaxValue;
    private float _nextVanishRefresh = -1f;
    /// <summary>
    /// Hand glows for remote players keyed by sender, destroyed on unload and deinitialization.
    /// </summary>
    private readonly Dictionary<byte, GameObject> _remoteSuperPunchGlows = new();
    private readonly Dictionary<byte, GameObject> _remoteSpinGlows = new();
    /// <summary>
    /// Super punch collider pairs waiting for their restore time after the punch has run.
    /// </summary>
    private readonly List<TimedCollisionRestore> _timedSuperPunchCollisions = [];
    private GameObject? _localSpinGlow;
    /// <summary>
    /// Clips filled by the loaders started in OnInitializeMelon; a field stays null if its file
    /// fails to load, and the Spin and private cue players then try to load it again on demand.
    /// </summary>
    private AudioClip? _dodgeSound;
    private AudioClip? _longTimeStopSound;
    private AudioClip? _resumeWarningSound;
    private AudioClip? _privateStopSound;
    private AudioClip? _privateResumeTokiSound;
    private AudioClip? _privateResumeZeroSound;
    private AudioClip? _spinStartSound;
    private AudioClip? _spinFlyingSound;
    private AudioClip? _spinHomingSound;
    /// <summary>
    /// Saved settings of the PublicSpin category. The two legacy entries are only read by knife and
    /// shared-stop code, and every float is clamped to its menu range where it is read.
    /// </summary>
    private MelonPreferences_Category? _publicPreferences;
    private MelonPreferences_Entry<bool>? _publicSpinEnabled;
    private MelonPreferences_Entry<float>? _publicSpinArmTimeout;
    private MelonPreferences_Entry<float>? _publicSpinHomingDelay;
    private MelonPreferences_Entry<float>? _publicSpinHomingSpeed;
    private MelonPreferences_Entry<float>? _publicSpinThrowSpeed;
    private MelonPreferences_Entry<int>? _publicKnifeCount;
    private MelonPreferences_Entry<float>? _publicTimeStopDuration;
    /// <summary>
    /// Non-null only while the local player is being spun by a remote attacker.
    /// </summary>
    private LocalSpinState? _localSpin;
    /// <summary>
    /// Spin state: the tap counter and last tap time for the four-tap arm gesture, the armed flag
    /// and deadline, the active target (kind, held object, root, primary body and its hand-local
    /// anchor), the current angular speed, and the snapshots and ignored pairs that are undone when
    /// the spin ends.
    /// </summary>
    private int _publicSpinTapCount;
    private float _lastPublicSpinTap = -10f;
    private bool _publicSpinArmed;
    private float _publicSpinArmedUntil = -1f;
    private bool _publicSpinActive;
    private bool _publicSpinVirtualHold;
    private PublicSpinTargetKind _publicSpinKind;
    private GameObject? _publicSpinHeldObject;
    private Transform? _publicSpinRoot;
    private Rigidbody? _publicSpinPrimaryBody;
    private Vector3 _publicSpinAnchorLocalPosition;
    private float _publicSpinAngularSpeedDegrees;
    private readonly List<PublicSpinBodyState> _publicSpinBodies = [];
    private readonly List<AnimatorState> _publicSpinAnimators = [];
    private readonly List<CollisionPair> _publicSpinIgnoredCollisions = [];
    private readonly List<PublicSpinReturnState> _publicSpinReturns = [];
    public bool HasActiveAreaStop => HasAreaStop() || _pendingChildActivation is not null || Time.realtimeSinceStartup < _remoteChildPreparationUntil;
    public bool HasRunningAreaStop => HasAreaStop();

    public static bool HasGrantedChildAbility => false;
    public static bool IsHoldingTimeStopBall() => false;

    /// <summary>
    /// Creates the saved settings and the menu, hooks level unload, registers the LabFusion module
    /// and starts one loader coroutine per sound file. HomingSpeed is clamped into 2 to 40 here so
    /// a hand-edited file cannot exceed the cap; the other settings are clamped where they are
    /// read.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Instance = this;
        _publicPreferences = MelonPreferences.CreateCategory("PublicSpin");
        _publicSpinEnabled = _publicPreferences.CreateEntry("Enabled", true, null, "Public Spin for props and NPCs. Player targets are owner-only.");
        _publicSpinArmTimeout = _publicPreferences.CreateEntry("ArmTimeout", 12f, null, "Seconds Spin waits for a right-hand Grab after four B taps.");
        _publicSpinHomingDelay = _publicPreferences.CreateEntry("HomingDelay", 1f, null, "Seconds after release before held Grab recalls the prop.");
        _publicSpinHomingSpeed = _publicPreferences.CreateEntry("HomingSpeed", 16f, null, "Maximum Spin homing return speed in metres per second.");
        _publicSpinHomingSpeed.Value = Mathf.Clamp(_publicSpinHomingSpeed.Value, 2f, MaximumPublicSpinHomingSpeed);
        _publicSpinThrowSpeed = _publicPreferences.CreateEntry("ThrowSpeed", 10f, null, "Spin prop launch speed in metres per second.");
        _publicKnifeCount = _publicPreferences.CreateEntry("LegacyKnifeCount", 2, null, "Compatibility only; public knife ability is disabled.");
        _publicTimeStopDuration = _publicPreferences.CreateEntry("LegacyTimeStopDuration", 7f, null, "Compatibility only; public Time Stop ability is disabled.");
        SetupPublicBoneMenu();
        Hooking.OnLevelUnloaded += OnLevelUnloaded;
        LabFusion.SDK.Modules.ModuleManager.RegisterModule<TimeStopPublicModule>();
        MelonCoroutines.Start(LoadLooseSound("dodge.wav", clip => _dodgeSound = clip));
        MelonCoroutines.Start(LoadLooseSound("longtimestop.wav", clip => _longTimeStopSound = clip));
        // The same clip serves as the resume warning and as the private resume cue used when the
        // zero variant is not requested.
        MelonCoroutines.Start(LoadLooseSound("toki wa ugukidas.wav", clip =>
        {
            _resumeWarningSound = clip;
            _privateResumeTokiSound = clip;
        }));
        MelonCoroutines.Start(LoadLooseSound("mytime.wav", clip => _privateStopSound = clip));
        MelonCoroutines.Start(LoadLooseSound("zero.wav", clip => _privateResumeZeroSound = clip));
        MelonCoroutines.Start(LoadLooseSound("start_spin.wav", clip => _spinStartSound = clip));
        MelonCoroutines.Start(LoadLooseSound("flying.wav", clip => _spinFlyingSound = clip));
        MelonCoroutines.Start(LoadLooseSound("modore.wav", clip => _spinHomingSound = clip));
        LoggerInstance.Msg("Spin ready. Four quick right-B presses arm the next right-hand grab.");
    }

    private void SetupPublicBoneMenu()
    {
        // Each element starts from the stored value clamped to its own range and, on change,
        // clamps again, stores it and saves the category file. Ranges: ready timeout 10 to 15 s in
        // 0.5 steps, homing delay 0.25 to 10 s, homing speed 2 to 40 m/s, throw speed 1 to 99 m/s.
        // Turning Spin off cancels an active spin and every pending return.
        Page page = Page.Root.CreatePage("Spin", new Color(.95f, .72f, .12f), 0, true);
        page.CreateBool("Enabled", Color.yellow, _publicSpinEnabled!.Value, value =>
        {
            _publicSpinEnabled.Value = value;
            if (!value) CancelPublicSpin(true);
            _publicPreferences!.SaveToFile(false);
        });
        page.CreateFloat("Ready timeout", new Color(.95f, .75f, .15f), Mathf.Clamp(_publicSpinArmTimeout!.Value, 10f, 15f), .5f, 10f, 15f, value =>
        {
            _publicSpinArmTimeout.Value = Mathf.Clamp(value, 10f, 15f);
            _publicPreferences!.SaveToFile(false);
        });
        page.CreateFloat("Homing delay", new Color(.95f, .55f, .1f), Mathf.Clamp(_publicSpinHomingDelay!.Value, .25f, 10f), .25f, .25f, 10f, value =>
        {
            _publicSpinHomingDelay.Value = Mathf.Clamp(value, .25f, 10f);
            _publicPreferences!.SaveToFile(false);
        });
        page.CreateFloat("Homing speed", new Color(.95f, .42f, .12f), Mathf.Clamp(_publicSpinHomingSpeed!.Value, 2f, MaximumPublicSpinHomingSpeed), 1f, 2f, MaximumPublicSpinHomingSpeed, value =>
        {
            _publicSpinHomingSpeed.Value = Mathf.Clamp(value, 2f, MaximumPublicSpinHomingSpeed);
            _publicPreferences!.SaveToFile(false);
        });
        page.CreateFloat("Throw speed", new Color(1f, .42f, .08f), Mathf.Clamp(_publicSpinThrowSpeed!.Value, 1f, MaximumSpinSetting), 1f, 1f, MaximumSpinSetting, value =>
        {
            _publicSpinThrowSpeed.Value = Mathf.Clamp(value, 1f, MaximumSpinSetting);
            _publicPreferences!.SaveToFile(false);
        });
    }

    /// <summary>
    /// Marks this machine as the private ability owner for the rest of the session; nothing here
    /// resets it.
    /// </summary>
    internal static void RegisterPrivateAbilityOwner() => _privateAbilityOwner = true;

    /// <summary>
    /// Updated from outside this class while the private owner's own stop runs, and reset to false
    /// on level unload.
    /// </summary>
    internal static void SetPrivateOwnerTimeStopped(bool stopped) => _privateOwnerTimeStopped = stopped;

    /// <summary>
    /// Dispatches one network message. Sender checks come first; then each cue-style action is
    /// handled and returns early, and only End, Dodge and stop actions reach the switch at the
    /// bottom. Most branches compare TargetPlayer with the local small ID, so a message addressed
    /// to another player only has its shared visual or audio effect here.
    /// </summary>
    internal void Receive(byte sender, TimeStopPublicData data)
    {
        bool trustedController = IsTrustedController(sender);
        bool authenticatedController = trustedController ||
            _authenticatedControllerSenders.Contains(sender);
        // Private actions are accepted only from an authenticated controller.
        if (IsPrivateControllerAction(data.Action) && !authenticatedController) return;
        // Only a matching sender that starts a stop is remembered, so its later actions still pass
        // even if the PlayerID lookup stops returning a match.
        if (trustedController && (data.Action == TimeStopPublicAction.StartArea ||
            data.Action == TimeStopPublicAction.StartTarget))
        {
            _authenticatedControllerSenders.Add(sender);
        }
        // Messages for the shared stop end here with no effect.
        if (data.Action is TimeStopPublicAction.ChildRequest or TimeStopPublicAction.ChildPrepare or TimeStopPublicAction.ChildStart or TimeStopPublicAction.ChildDenied) return;
        if (data.Action == TimeStopPublicAction.PrivateStopCue)
        {
            PlayPrivateStopCue(ResolvePlayerSoundPosition(sender, data.Center));
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivateResumeCue)
        {
            // A duration above 0.5 selects the zero resume clip, anything else the other resume
            // clip.
            PlayPrivateResumeCue(ResolvePlayerSoundPosition(sender, data.Center), data.Duration > .5f);
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerStart)
        {
            // The local player is spun only when it is the target and no stop of any kind is
            // recorded; BeginLocalSpin clamps the duration to 1 to 16 s.
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _stops.Count == 0) BeginLocalSpin(sender, data.Center, data.Duration);
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerUpdate)
        {
            // Updates are accepted only from the attacker of the current local spin. Each one
            // moves the hand point and sets the safety deadline to 2 s from now, so the spin ends
            // by itself if updates stop arriving.
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _localSpin?.Attacker == sender)
            {
                _localSpin.HandCenter = data.Center;
                _localSpin.SafetyEndsAt = Time.realtimeSinceStartup + 2f;
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerEnd)
        {
            // Here data.Center carries the launch velocity, not a position.
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _localSpin?.Attacker == sender) ReleaseLocalSpin(data.Center);
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinGlow)
        {
            // A positive duration turns the sender's glow on, zero or less turns it off.
            SetRemoteSpinGlow(sender, data.Duration > 0f);
            return;
        }
        if (data.Action is TimeStopPublicAction.SpinStartCue or TimeStopPublicAction.SpinFlyingCue or TimeStopPublicAction.SpinHomingCue)
        {
            // The start cue follows the sender's right hand; flying and homing cues attach to the
            // nearest non-player rigidbody within 1.25 m of the sent position, or play at that
            // position when none is found.
            Transform? attachment = data.Action == TimeStopPublicAction.SpinStartCue ? ResolvePlayerHand(sender) : FindNearestSpinSoundBody(data.Center)?.transform;
            PlaySpinCue(data.Action, data.Center, attachment);
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinImpactLift)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
                ApplyLocalSpinImpactLift(Mathf.Min(data.Radius, authenticatedController ? 99f : PublicSpinPlayerImpactHeight), data.Center);
            return;
        }
        if (data.Action == TimeStopPublicAction.DodgeAttackerClone)
        {
            SpawnDodgeAttackerClone(data.TargetPlayer, data.Center);
            return;
        }
        if (data.Action == TimeStopPublicAction.ChildPrepare)
        {
            _remoteChildPreparationUntil = Time.realtimeSinceStartup + Mathf.Max(0.1f, data.Duration);
            if (data.Initiator == PlayerIDManager.LocalSmallID) _childRequestPending = true;
            PlaySpatialSound(_longTimeStopSound, data.Center, "Long Time Stop Sound", 1.25f, 55f);
            return;
        }
        if (data.Action == TimeStopPublicAction.ChildStart)
        {
            float now = Time.realtimeSinceStartup;
            _remoteChildPreparationUntil = -1f;
            _globalChildCooldownUntil = now + GlobalChildCooldown;
            if (data.Initiator == PlayerIDManager.LocalSmallID)
            {
                _personalChildCooldownUntil = now + PersonalChildCooldown;
                _childAbilityGranted = false;
                _childRequestPending = false;
            }
            _stops[ChildStopKey] = new()
            {
                Action = TimeStopPublicAction.StartArea, Center = data.Center, Radius = data.Radius,
                Target = byte.MaxValue,
                EndsAt = now + Mathf.Min(MaxChildDuration, Mathf.Max(.1f, data.Duration)),
                FreezeLocalAt = _privateAbilityOwner && data.Initiator != PlayerIDManager.LocalSmallID ? now + ForeignAreaGraceDuration : now,
                StartedAt = now,
                WaveOutDuration = ChildWaveTravelDuration,
                Initiator = data.Initiator
            };
            SpawnRadiusWave(data.Center, data.Radius, ResolveWaveTarget(data.Initiator));
            ScanAndFreeze();
            return;
        }
        if (data.Action == TimeStopPublicAction.ChildDenied)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
            {
                _childRequestPending = false;
                Notify("Time Stop rejected", "Another stop won the activation race", NotificationType.Warning);
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SuperPunch)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
            {
                // For the targeted player, an earlier scheduled punch first gets its ignored
                // collisions back, then a new punch runs at least 0.05 s from now, along
                // data.Center (forward when that is nearly zero) at a speed of at least 1.
                RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
                _scheduledSuperPunch = new()
                {
                    ExecuteAt = Time.realtimeSinceStartup + Mathf.Max(.05f, data.Duration),
                    CollisionRestoreAt = Time.realtimeSinceStartup + SuperPunchCollisionGhostDuration,
                    Direction = data.Center.sqrMagnitude > .01f ? data.Center.normalized : Vector3.forward,
                    Speed = Mathf.Max(1f, data.Radius), Attacker = sender
                };
                // Collisions with the attacker are ignored at once, and the target stop under key
                // 253 lasts exactly until ExecuteAt, so ScanAndFreeze holds the player in place
                // until the punch runs.
                BeginSuperPunchCollisionGhost(_scheduledSuperPunch);
                _stops[253] = new RemoteStop { Action = TimeStopPublicAction.StartTarget, Target = data.TargetPlayer,
                    EndsAt = _scheduledSuperPunch.ExecuteAt };
                ScanAndFreeze();
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SuperPunchGlow)
        {
            SetRemoteSuperPunchGlow(sender, data.Duration > 0f);
            return;
        }
        if (data.Action == TimeStopPublicAction.CounterGhost)
        {
            // Only the targeted player ghosts the sender; other receivers ignore the message.
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
                BeginRemoteCounterGhost(sender, data.Duration);
            return;
        }
        if (data.Action == TimeStopPublicAction.CounterVanish)
        {
            // Every receiver hides the sender, not just a target.
            BeginRemoteCounterVanish(sender, data.Duration);
            return;
        }

        switch (data.Action)
        {
            // RestoreAll thaws everything, not only what this sender froze, so when other stops
            // remain they are rescanned at once to freeze again whatever they still cover.
            case TimeStopPublicAction.End:
                _stops.Remove(sender);
                if (_vanishSender == sender) RestoreRemoteCounterVanish();
                _authenticatedControllerSenders.Remove(sender);
                RestoreAll();
                if (_stops.Count > 0) ScanAndFreeze();
                break;
            // Every receiver sees the dodger flash and hears the sound; only the targeted player
            // also gets a target stop of at least 0.1 s under the sender's key, which replaces any
            // other stop from that sender.
            case TimeStopPublicAction.Dodge:
                FlashRemotePlayer(sender);
                PlaySpatialSound(_dodgeSound, ResolvePlayerSoundPosition(sender, data.Center), "Dodge Sound", 1.15f, 35f);
                if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
                {
                    _stops[sender] = new RemoteStop
                    {
                        Action = TimeStopPublicAction.StartTarget,
                        Target = data.TargetPlayer,
                        EndsAt = Time.realtimeSinceStartup + MathF.Max(.1f, data.Duration)
                    };
                    ScanAndFreeze();
                }
                break;
            // Any other accepted action becomes the sender's stop. A duration of 0 or less stores
            // EndsAt -1, so the stop lasts until an End arrives or the level unloads. The 0.05 s
            // floor on WaveOutDuration keeps the division in GetReachedRadius finite.
            default:
                _stops[sender] = new RemoteStop
                {
                    Action = data.Action,
                    Center = data.Center,
                    Radius = data.Radius,
                    Target = data.TargetPlayer,
                    EndsAt = data.Duration > 0f ? Time.realtimeSinceStartup + data.Duration : -1f,
                    // A private owner gets a short grace window before a foreign area stop freezes it.
                    FreezeLocalAt = data.Action == TimeStopPublicAction.StartArea && _privateAbilityOwner ? Time.realtimeSinceStartup + ForeignAreaGraceDuration : Time.realtimeSinceStartup,
                    StartedAt = Time.realtimeSinceStartup,
                    WaveOutDuration = Mathf.Max(.05f, data.MoveDuration),
                    Initiator = sender
                };
                // The visual wave is spawned only when a travel time was sent, and it uses that
                // time for both directions.
                if (data.Action == TimeStopPublicAction.StartArea && data.MoveDuration > 0f)
                {
                    SpawnRadiusWave(data.Center, data.Radius, ResolveWaveTarget(sender), data.MoveDuration, data.MoveDuration);
                }
                // Area and target stops hide the sender's avatar with no end time; it reappears on
                // End from that sender or when another vanish replaces it.
                if (data.Action is TimeStopPublicAction.StartArea or TimeStopPublicAction.StartTarget)
                    BeginRemoteTimeStopVanish(sender);
                ScanAndFreeze();
                break;
        }
    }

    /// <summary>
    /// Returns false when the small ID has no PlayerID.
    /// </summary>
    private static bool IsTrustedController(byte sender)
    {
        PlayerID? id = PlayerIDManager.GetPlayerID(sender);
        return id is not null && id.PlatformID == TrustedControllerPlatformId;
    }

    /// <summary>
    /// Lists the actions Receive drops unless the sender is authenticated; the Spin cue actions and
    /// SpinImpactLift are not on it, so any sender can trigger those.
    /// </summary>
    private static bool IsPrivateControllerAction(TimeStopPublicAction action) =>
        action is TimeStopPublicAction.StartArea or TimeStopPublicAction.StartTarget
            or TimeStopPublicAction.End or TimeStopPublicAction.Dodge or TimeStopPublicAction.CounterGhost
            or TimeStopPublicAction.SuperPunch or TimeStopPublicAction.CounterVanish or TimeStopPublicAction.SuperPunchGlow
            or TimeStopPublicAction.PrivateStopCue or TimeStopPublicAction.PrivateResumeCue
            or TimeStopPublicAction.SpinPlayerStart or TimeStopPublicAction.SpinPlayerUpdate
            or TimeStopPublicAction.SpinPlayerEnd or TimeStopPublicAction.SpinGlow
            or TimeStopPublicAction.DodgeAttackerClone;
    internal void AcceptChildRequest(byte sender, TimeStopPublicData request) =>
        TimeStopPublicBridge.SendChildDenied(sender);
    internal void StartLocalChildTimeStop(TimeStopPublicData request) => _childRequestPending = false;

    /// <summary>
    /// Runs every per-frame subsystem first, then expires stops by real time, so timeScale changes
    /// do not stretch them. Expiring any stop calls RestoreAll, and the rescan freezes again what
    /// the remaining stops still cover. While stops remain, every recorded body and animator is
    /// frozen again each frame and the player anchor is held, but the costly scene scan runs at
    /// most every 0.2 s.
    /// </summary>
    public override void OnUpdate()
    {
        HandlePublicSpinInput();
        UpdatePublicSpin();
        UpdatePublicSpinReturns();
        UpdateRemoteCounterGhost();
        UpdateRemoteCounterVanish();
        UpdateLocalSpin();
        UpdatePublicKnives();
        UpdateScheduledSuperPunch();
        UpdateTimedSuperPunchCollisions();
        UpdatePendingChildActivation();
        UpdateChildEndWarning();
        float now = Time.realtimeSinceStartup;
        // Expired keys are collected first because the dictionary cannot be changed while it is
        // being enumerated.
        List<byte>? expired = null;
        foreach (var pair in _stops)
            if (pair.Value.EndsAt > 0f && now >= pair.Value.EndsAt)
                (expired ??= []).Add(pair.Key);
        if (expired is not null)
        {
            foreach (byte id in expired) _stops.Remove(id);
            RestoreAll();
            if (_stops.Count > 0) ScanAndFreeze();
        }

        if (_stops.Count == 0) return;

        MaintainFrozenBodies();
        MaintainLocalPlayerFreeze();
        if (now < _nextScan) return;
        _nextScan = now + .2f;
        ScanAndFreeze();
    }

    /// <summary>
    /// Spin forces run per physics step, so the speed increase scales with Time.fixedDeltaTime.
    /// </summary>
    public override void OnFixedUpdate()
    {
        UpdateActivePublicSpinPhysics();
        UpdatePublicSpinReturnPhysics();
    }

    /// <summary>
    /// Adds a further turn each rendered frame on top of the fixed-step spin. A prop's primary body
    /// is turned about the hand's forward axis; for an NPC, each non-kinematic body is turned and
    /// every body except the primary one is also swung around the hand. E.g. at 900 degrees per
    /// second and a frame of 1/90 s the extra turn is 10 degrees.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (!_publicSpinActive || AnyTimeStopRunning() || Player.RightHand is null) return;
        Transform anchor = Player.RightHand.transform;
        // A near-zero forward vector falls back to world up so AngleAxis gets a usable axis.
        Vector3 axis = anchor.forward.sqrMagnitude > .001f ? anchor.forward.normalized : Vector3.up;
        Quaternion delta = Quaternion.AngleAxis(_publicSpinAngularSpeedDegrees * Time.unscaledDeltaTime, axis);
        if (_publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody is not null)
        {
            _publicSpinPrimaryBody.transform.rotation = delta * _publicSpinPrimaryBody.transform.rotation;
        }
        else if (_publicSpinKind == PublicSpinTargetKind.Npc)
        {
            Vector3 pivot = anchor.position;
            foreach (PublicSpinBodyState state in _publicSpinBodies)
            {
                if (state.Body is null || state.Body.isKinematic) continue;
                Transform body = state.Body.transform;
                if (state.Body != _publicSpinPrimaryBody)
                    body.position = pivot + delta * (body.position - pivot);
                body.rotation = delta * body.rotation;
            }
        }
    }

    /// <summary>
    /// Spin checks this rather than HasAreaStop: the private owner's own stop and a pending or
    /// preparing shared stop also count, while target-only stops such as a dodge do not.
    /// </summary>
    private bool AnyTimeStopRunning() =>
        _privateOwnerTimeStopped || HasAreaStop() || _pendingChildActivation is not null || Time.realtimeSinceStartup < _remoteChildPreparationUntil;

    /// <summary>
    /// Counts right-B presses toward the four-tap arm gesture. A gap over 0.55 s restarts the count
    /// at that press; e.g. presses at 0, 0.3, 0.6 and 0.9 s arm Spin, while a press at 1.6 s after
    /// one at 0.9 s counts as the first of a new run.
    /// </summary>
    private void HandlePublicSpinInput()
    {
        // Private owners, a disabled setting and missing controllers all keep the counter at zero.
        if (_privateAbilityOwner || _publicSpinEnabled is null || !_publicSpinEnabled.Value || !Player.ControllersExist)
        {
            ResetPublicSpinTapSequence();
            return;
        }
        // B+B is reserved for Time controls. Safety always wins over pending Spin.
        if ((Player.LeftController.GetBButton() && Player.RightController.GetBButton()) || Player.LeftController.GetBButtonDown() || AnyTimeStopRunning())
        {
            ResetPublicSpinTapSequence();
            if (AnyTimeStopRunning()) CancelPublicSpin(true);
            return;
        }
        if (!Player.RightController.GetBButtonDown()) return;
        float now = Time.realtimeSinceStartup;
        if (now - _lastPublicSpinTap > PublicSpinTapWindow) _publicSpinTapCount = 0;
        _lastPublicSpinTap = now;
        // The prefix increment counts this press; on the fourth the sequence is cleared before
        // arming, so a fifth press starts a new count.
        if (++_publicSpinTapCount < 4) return;
        ResetPublicSpinTapSequence();
        ArmPublicSpin();
    }

    private void ResetPublicSpinTapSequence()
    {
        _publicSpinTapCount = 0;
        _lastPublicSpinTap = -10f;
    }

    /// <summary>
    /// Arms for the stored timeout clamped to 10 to 15 s (12 by default) and runs UpdatePublicSpin
    /// at once, so an object already gripped firmly enough starts spinning on the same frame.
    /// </summary>
    private void ArmPublicSpin()
    {
        if (_privateAbilityOwner || AnyTimeStopRunning() || _publicSpinActive || Player.RightHand is null) return;
        _publicSpinArmed = true;
        _publicSpinArmedUntil = Time.realtimeSinceStartup + Mathf.Clamp(_publicSpinArmTimeout?.Value ?? 12f, 10f, 15f);
        Notify("SPIN READY", "Hold a prop or NPC with right Grab", NotificationType.Information);
        UpdatePublicSpin();
    }

    /// <summary>
    /// Per-frame Spin logic: it expires the armed window, starts a spin when armed and the right
    /// hand grips an object with force of at least 0.72, and ends an active spin as a normal
    /// release when the grip drops below 0.72, the held object no longer matches, or in a virtual
    /// hold the primary body drifts more than 0.9 m from its hand-relative anchor.
    /// </summary>
    private void UpdatePublicSpin()
    {
        if (_privateAbilityOwner) return;
        if (AnyTimeStopRunning()) { CancelPublicSpin(true); return; }
        float now = Time.realtimeSinceStartup;
        if (_publicSpinArmed && now > _publicSpinArmedUntil)
        {
            _publicSpinArmed = false;
            _publicSpinArmedUntil = -1f;
            Notify("Spin expired", "No valid target was grabbed", NotificationType.Warning);
        }
        if (Player.RightHand is null || Player.RightController is null)
        {
            // Losing the hand or controller ends the spin as a cancel, so bodies get their
            // snapshotted velocities back instead of a throw.
            if (_publicSpinActive) EndPublicSpin(false);
            return;
        }
        bool gripHeld = Player.RightController.GetGripForce() >= .72f;
        GameObject? held = Player.GetObjectInHand(Player.RightHand);
        if (_publicSpinArmed && !_publicSpinActive && gripHeld && held is not null)
        {
            BeginPublicSpin(held);
            return;
        }
        if (!_publicSpinActive) return;
        // In a virtual hold the native grab has been released, so the held object is not checked;
        // otherwise the hand must hold the same object or one in the same hierarchy as the spin
        // root.
        bool heldMatches = _publicSpinVirtualHold ||
            (held is not null && (ReferenceEquals(_publicSpinHeldObject, held) ||
            held.transform is not null && _publicSpinRoot is not null &&
            (held.transform.IsChildOf(_publicSpinRoot) || _publicSpinRoot.IsChildOf(held.transform))));
        if (!gripHeld || !heldMatches) EndPublicSpin(true);
        else if (_publicSpinVirtualHold && _publicSpinPrimaryBody is not null &&
                 Vector3.Distance(_publicSpinPrimaryBody.position, Player.RightHand.transform.TransformPoint(_publicSpinAnchorLocalPosition)) > 0.9f)
            EndPublicSpin(true);
    }

    /// <summary>
    /// Refuses targets that belong to another connected player's rig. NPC or prop is decided by a
    /// PuppetMaster or AIBrain above the held object, and the chosen root bounds which rigidbodies
    /// are snapshotted. The anchor is the primary body's position in the hand's local space, which
    /// the physics step uses to pull the body back to the same spot relative to the hand.
    /// </summary>
    private void BeginPublicSpin(GameObject held)
    {
        if (held is null || Player.RightHand is null || _publicSpinActive || AnyTimeStopRunning()) return;
        RigManager? rig = held.GetComponentInParent<RigManager>();
        if (rig is not null && !ReferenceEquals(rig, Player.RigManager) && NetworkPlayerManager.TryGetPlayer(rig, out NetworkPlayer? rigPlayer) && rigPlayer is not null)
        {
            Notify("Spin locked", "Player Spin is owner-only", NotificationType.Warning);
            return;
        }
        _publicSpinArmed = false;
        _publicSpinArmedUntil = -1f;
        _publicSpinHeldObject = held;
        var puppet = held.GetComponentInParent<PuppetMaster>();
        var ai = held.GetComponentInParent<AIBrain>();
        _publicSpinKind = puppet is not null || ai is not null ? PublicSpinTargetKind.Npc : PublicSpinTargetKind.Prop;
        // Root preference: PuppetMaster, then AIBrain, then the enclosing MarrowEntity, then the
        // held object itself.
        _publicSpinRoot = puppet is not null ? puppet.transform : ai is not null ? ai.transform : held.GetComponentInParent<MarrowEntity>()?.transform ?? held.transform;
        _publicSpinBodies.Clear();
        _publicSpinAnimators.Clear();
        HashSet<int> bodyIds = [];
        if (_publicSpinRoot is not null)
        {
            foreach (Rigidbody body in _publicSpinRoot.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body is null) continue;
                // Bodies under the local rig are skipped so Spin never changes the player's own
                // physics, and instance IDs drop duplicates.
                if (Player.RigManager is not null && body.transform.IsChildOf(Player.RigManager.transform)) continue;
                if (!bodyIds.Add(body.GetInstanceID())) continue;
                _publicSpinBodies.Add(new PublicSpinBodyState
                {
                    Body = body,
                    OriginalKinematic = body.isKinematic,
                    OriginalConstraints = body.constraints,
                    Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                    AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity,
                    OriginalMaxAngularVelocity = body.maxAngularVelocity
                });
                body.maxAngularVelocity = Mathf.Max(body.maxAngularVelocity, PublicSpinPhysicsAngularLimit);
            }
            // Only NPCs have their animators paused; EndPublicSpin writes the speeds back.
            if (_publicSpinKind == PublicSpinTargetKind.Npc)
                foreach (Animator animator in _publicSpinRoot.GetComponentsInChildren<Animator>(true))
                {
                    if (animator is null) continue;
                    _publicSpinAnimators.Add(new AnimatorState { Animator = animator, Speed = animator.speed });
                    animator.speed = 0f;
                }
        }
        // The primary body is the nearest rigidbody above the held object, otherwise the first one
        // under the root; with none, the anchor is the hand origin and BeginPublicVirtualSpinHold
        // returns without a virtual hold.
        _publicSpinPrimaryBody = held.GetComponentInParent<Rigidbody>() ?? _publicSpinRoot?.GetComponentInChildren<Rigidbody>(true);
        _publicSpinAnchorLocalPosition = _publicSpinPrimaryBody is not null
            ? Player.RightHand.transform.InverseTransformPoint(_publicSpinPrimaryBody.position)
            : Vector3.zero;
        // Collisions between the local rig and the target are ignored before the native grab is
        // released, and the speed restarts at zero for each spin.
        BeginPublicSpinCollisionGhost();
        BeginPublicVirtualSpinHold();
        _publicSpinAngularSpeedDegrees = 0f;
        _publicSpinActive = true;
        // Plays the start cue locally and broadcasts it from the hand's position.
        TimeStopPublicBridge.PlayAndBroadcastSpinStart(Player.RightHand.transform.position);
        Notify("SPIN!", _publicSpinKind.ToString(), NotificationType.Success);
    }

    /// <summary>
    /// Each physics step raises the spin speed by 900 degrees per second squared and applies it. A
    /// prop's primary body gets a velocity that follows the hand and pulls toward the anchor with a
    /// gain of 14, capped at 14 m/s; e.g. 0.5 m off with a still hand gives 7 m/s back toward the
    /// anchor. A kinematic primary body is only rotated.
    /// </summary>
    private void UpdateActivePublicSpinPhysics()
    {
        if (!_publicSpinActive || AnyTimeStopRunning() || Player.RightHand is null) return;
        Transform anchor = Player.RightHand.transform;
        Vector3 axis = anchor.forward.sqrMagnitude > .001f ? anchor.forward.normalized : Vector3.up;
        Vector3 pivot = anchor.position;
        Vector3 heldTarget = anchor.TransformPoint(_publicSpinAnchorLocalPosition);
        _publicSpinAngularSpeedDegrees += PublicSpinAngularAcceleration * Time.fixedDeltaTime;
        float angularSpeed = _publicSpinAngularSpeedDegrees * Mathf.Deg2Rad;
        Quaternion delta = Quaternion.AngleAxis(_publicSpinAngularSpeedDegrees * Time.fixedDeltaTime, axis);
        if (_publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody is not null)
        {
            if (!_publicSpinPrimaryBody.isKinematic)
            {
                Vector3 handVelocity = Player.RightController is null ? Vector3.zero : Player.RightController.GetRelativeVelocityInWorld();
                _publicSpinPrimaryBody.velocity = Vector3.ClampMagnitude(handVelocity + (heldTarget - _publicSpinPrimaryBody.position) * 14f, 14f);
                _publicSpinPrimaryBody.angularVelocity = axis * angularSpeed;
            }
            _publicSpinPrimaryBody.MoveRotation(delta * _publicSpinPrimaryBody.rotation);
        }
        else if (_publicSpinKind == PublicSpinTargetKind.Npc)
        {
            foreach (PublicSpinBodyState state in _publicSpinBodies)
            {
                Rigidbody? body = state.Body;
                // Kinematic NPC bodies are left to their animation or controller.
                if (body is null || body.isKinematic) continue;
                if (body == _publicSpinPrimaryBody)
                {
                    // The held body follows the hand; the rest orbit around it.
                    Vector3 handVelocity = Player.RightController is null ? Vector3.zero : Player.RightController.GetRelativeVelocityInWorld();
                    body.velocity = Vector3.ClampMagnitude(handVelocity + (heldTarget - body.position) * 14f, 14f);
                    body.angularVelocity = axis * angularSpeed;
                    body.MoveRotation(delta * body.rotation);
                    body.WakeUp();
                    continue;
                }
                // Other NPC bodies get 7 m/s tangential speed around the hand axis plus a pull
                // toward the hand of 11 per metre, capped at 9 m/s, blended 72% into their current
                // velocity, and are then stepped around the pivot by this step's rotation.
                Vector3 radial = body.worldCenterOfMass - pivot;
                Vector3 tangent = Vector3.Cross(axis, radial).normalized;
                Vector3 radiusGuard = Vector3.ClampMagnitude((pivot - body.worldCenterOfMass) * 11f, 9f);
                body.velocity = Vector3.Lerp(body.velocity, radiusGuard + tangent * 7f, .72f);
                body.angularVelocity = axis * angularSpeed;
                body.MovePosition(pivot + delta * (body.position - pivot));
                body.MoveRotation(delta * body.rotation);
                body.WakeUp();
            }
        }
    }

    /// <summary>
    /// Ends the spin and undoes its changes. With releasedNormally false, non-kinematic bodies get
    /// their snapshotted velocities back. A normal release launches instead: an NPC flies along the
    /// hand's forward axis at 8 m/s plus 1.5 m/s up with its current spin, and a prop is thrown at
    /// the throw speed and registered for homing. When no spin is active, only the ignored
    /// collisions and the armed state are cleared.
    /// </summary>
    private void EndPublicSpin(bool releasedNormally)
    {
        if (!_publicSpinActive)
        {
            RestorePublicSpinCollisionGhost();
            _publicSpinArmed = false;
            _publicSpinArmedUntil = -1f;
            return;
        }

        Vector3 releaseAxis = Player.RightHand is null
            ? Vector3.forward
            : Player.RightHand.transform.forward.normalized;
        // Read before any body changes so the throw uses the hand's motion at the moment of
        // release.
        Vector3 handVelocity = Player.RightController is null ? Vector3.zero : Player.RightController.GetRelativeVelocityInWorld();
        foreach (PublicSpinBodyState state in _publicSpinBodies)
        {
            Rigidbody? body = state.Body;
            if (body is null) continue;
            body.isKinematic = state.OriginalKinematic;
            body.constraints = state.OriginalConstraints;
            body.maxAngularVelocity = state.OriginalMaxAngularVelocity;
            if (!releasedNormally && !state.OriginalKinematic)
            {
                body.velocity = state.Velocity;
                body.angularVelocity = state.AngularVelocity;
                body.WakeUp();
            }
        }
        foreach (AnimatorState state in _publicSpinAnimators)
            if (state.Animator is not null) state.Animator.speed = state.Speed;
        if (releasedNormally && _publicSpinKind == PublicSpinTargetKind.Npc)
        {
            // Launch the whole NPC outward along the hand axis, keeping its spin.
            Vector3 launchVelocity = releaseAxis * 8f + Vector3.up * 1.5f;
            float launchAngular = _publicSpinAngularSpeedDegrees * Mathf.Deg2Rad;
            foreach (PublicSpinBodyState state in _publicSpinBodies)
            {
                if (state.Body is null || state.OriginalKinematic) continue;
                state.Body.velocity = launchVelocity;
                state.Body.angularVelocity = releaseAxis * launchAngular;
                state.Body.WakeUp();
            }
        }
        else if (releasedNormally && _publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody is not null)
        {
            // Prop throw direction is the hand's velocity direction when the hand moves at 1 m/s
            // or more, otherwise the hand's forward axis.
            Vector3 launchDirection = handVelocity.magnitude >= 1f ? handVelocity.normalized : releaseAxis;
            if (!_publicSpinPrimaryBody.isKinematic)
            {
                _publicSpinPrimaryBody.velocity = launchDirection * Mathf.Clamp(_publicSpinThrowSpeed?.Value ?? 10f, 1f, MaximumSpinSetting);
                _publicSpinPrimaryBody.angularVelocity = releaseAxis * (_publicSpinAngularSpeedDegrees * Mathf.Deg2Rad);
                _publicSpinPrimaryBody.WakeUp();
            }
            // The flying cue is sent even for a kinematic prop, and the relay makes the thrown
            // prop lift NPCs and players it hits (4 m and 1.5 m).
            TimeStopPublicBridge.PlayAndBroadcastSpinFlying(_publicSpinPrimaryBody);
            SpinThrownImpactRelay relay = _publicSpinPrimaryBody.GetComponent<SpinThrownImpactRelay>() ??
                _publicSpinPrimaryBody.gameObject.AddComponent<SpinThrownImpactRelay>();
            relay.Initialize(_publicSpinPrimaryBody, PublicSpinNpcImpactHeight, PublicSpinPlayerImpactHeight, 15f);
            // Homing may start 0.25 to 10 s after release (the stored delay clamped) and the entry
            // expires after 20 s. If the grip is still at 0.55 or more at release, the player must
            // let go once before homing can begin.
            _publicSpinReturns.Add(new PublicSpinReturnState
            {
                Root = _publicSpinRoot is null ? _publicSpinHeldObject! : _publicSpinRoot.gameObject,
                GrabObject = _publicSpinHeldObject,
                Body = _publicSpinPrimaryBody,
                ReturnAt = Time.realtimeSinceStartup + Mathf.Clamp(_publicSpinHomingDelay?.Value ?? 1f, .25f, 10f),
                ExpiresAt = Time.realtimeSinceStartup + 20f,
                OriginalUseGravity = _publicSpinPrimaryBody.useGravity,
                OriginalDrag = _publicSpinPrimaryBody.drag,
                RequireGrabRelease = Player.RightController is not null && Player.RightController.GetGripForce() >= .55f
            });
        }
        // A cancelled spin gives the object back to a hand that still grips.
        if (!releasedNormally && _publicSpinVirtualHold &&
            _publicSpinHeldObject is not null && Player.RightHand is not null && Player.RightController is not null &&
            Player.GetObjectInHand(Player.RightHand) is null &&
            Player.RightController.GetGripForce() >= .55f)
        {
            // An attach failure is logged, not rethrown, so the cleanup below still runs.
            try { Player.RightHand.AttachObject(_publicSpinHeldObject); }
            catch (Exception error) { LoggerInstance.Warning("Could not restore public Spin grab: " + error.Message); }
        }
        RestorePublicSpinCollisionGhost();
        _publicSpinBodies.Clear();
        _publicSpinAnimators.Clear();
        _publicSpinActive = false;
        _publicSpinVirtualHold = false;
        _publicSpinArmed = false;
        _publicSpinArmedUntil = -1f;
        _publicSpinAngularSpeedDegrees = 0f;
        _publicSpinHeldObject = null;
        _publicSpinRoot = null;
        _publicSpinPrimaryBody = null;
    }

    // Release the native grab so the target is held virtually while it spins.
    private void BeginPublicVirtualSpinHold()
    {
        // Starts false so that a failure leaves the spin in native-hold mode, where
        // UpdatePublicSpin requires the hand to keep holding the target. Each detach step is tried
        // on its own so one failing call does not stop the rest.
        _publicSpinVirtualHold = false;
        if (Player.RightHand is null || _publicSpinPrimaryBody is null) return;
        try
        {
            if (Player.RightHand.AttachedReceiver is Grip primaryGrip)
            {
                try { primaryGrip.TryDetach(Player.RightHand); } catch { }
                try { Player.RightHand.DetachJoint(true, primaryGrip); } catch { }
            }
            try { Player.RightHand.DetachIgnoreBodyJoints(); } catch { }
            Player.RightHand.DetachObject();
            _publicSpinPrimaryBody.velocity = Vector3.zero;
            _publicSpinPrimaryBody.angularVelocity = Vector3.zero;
            _publicSpinVirtualHold = true;
        }
        catch (Exception error)
        {
            LoggerInstance.Warning("Public Spin virtual hold fallback: " + error.Message);
        }
    }

    /// <summary>
    /// Clears any earlier set, then ignores every collider pair between the local rig and the spin
    /// root, skipping target colliders that are themselves under the local rig. The number of pairs
    /// is local colliders times target colliders, and each is recorded for
    /// RestorePublicSpinCollisionGhost.
    /// </summary>
    private void BeginPublicSpinCollisionGhost()
    {
        RestorePublicSpinCollisionGhost();
        if (Player.RigManager is null || _publicSpinRoot is null) return;
        Collider[] localColliders = Player.RigManager.GetComponentsInChildren<Collider>(true);
        Collider[] targetColliders = _publicSpinRoot.GetComponentsInChildren<Collider>(true);
        foreach (Collider local in localColliders)
        {
            foreach (Collider target in targetColliders)
            {
                if (local is null || target is null || local == target) continue;
                if (target.transform.IsChildOf(Player.RigManager.transform)) continue;
                Physics.IgnoreCollision(local, target, true);
                _publicSpinIgnoredCollisions.Add(new CollisionPair { Local = local, Remote = target });
            }
        }
    }

    private void RestorePublicSpinCollisionGhost()
    {
        foreach (CollisionPair pair in _publicSpinIgnoredCollisions)
            if (pair.Local is not null && pair.Remote is not null)
                Physics.IgnoreCollision(pair.Local, pair.Remote, false);
        _publicSpinIgnoredCollisions.Clear();
    }

    /// <summary>
    /// Cancels without launching. With restoreReturns, every homing prop also gets its gravity,
    /// drag and collisions back and is dropped from the return list.
    /// </summary>
    private void CancelPublicSpin(bool restoreReturns)
    {
        EndPublicSpin(false);
        _publicSpinArmed = false;
        _publicSpinArmedUntil = -1f;
        if (!restoreReturns) return;
        foreach (PublicSpinReturnState state in _publicSpinReturns)
            RestorePublicSpinReturn(state);
        _publicSpinReturns.Clear();
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries. An entry ends when its body or
    /// root is gone or 20 s have passed. Homing needs a grip of 0.55 or more after ReturnAt;
    /// letting go while homing ends the return. Within 0.22 m of the hand the body is stopped and,
    /// if the hand is empty and gripping, attached; the entry ends once the hand holds something.
    /// </summary>
    private void UpdatePublicSpinReturns()
    {
        float now = Time.realtimeSinceStartup;
        for (int index = _publicSpinReturns.Count - 1; index >= 0; index--)
        {
            PublicSpinReturnState state = _publicSpinReturns[index];
            if (state.Body is null || state.Root is null || now >= state.ExpiresAt)
            {
                RestorePublicSpinReturn(state);
                _publicSpinReturns.RemoveAt(index);
                continue;
            }
            bool gripHeld = Player.RightController is not null && Player.RightController.GetGripForce() >= .55f;
            // While the grip from the throw is still held, nothing else happens for this entry;
            // releasing it clears the flag for later frames.
            if (state.RequireGrabRelease)
            {
                if (!gripHeld) state.RequireGrabRelease = false;
                continue;
            }
            if (now < state.ReturnAt || Player.RightHand is null) continue;
            if (!gripHeld)
            {
                if (state.Homing)
                {
                    // Letting go stops the return: drop the velocity toward the hand.
                    Vector3 towardHand = Player.RightHand.transform.position - state.Body.worldCenterOfMass;
                    // Only the component of velocity toward the hand is removed; sideways and
                    // outward motion are kept.
                    if (towardHand.sqrMagnitude > .0001f)
                    {
                        Vector3 inward = towardHand.normalized;
                        float inwardSpeed = Vector3.Dot(state.Body.velocity, inward);
                        if (inwardSpeed > 0f) state.Body.velocity -= inward * inwardSpeed;
                    }
                    RestorePublicSpinReturn(state);
                    _publicSpinReturns.RemoveAt(index);
                }
                continue;
            }
            // Other hands are forced off the object when homing starts and again every 0.5 s while
            // it lasts.
            if (!state.Homing || now >= state.NextDetachAt)
            {
                ForceDetachAllPublicHands(state.Root);
                state.NextDetachAt = now + .5f;
            }
            bool startingHoming = !state.Homing;
            state.Homing = true;
            if (startingHoming) TimeStopPublicBridge.PlayAndBroadcastSpinHoming(state.Body);
            // Gravity off and low drag for the flight; RestorePublicSpinReturn writes back the
            // values saved at release.
            state.Body.useGravity = false;
            state.Body.drag = .15f;
            if (now >= state.NextPropCollisionScan)
            {
                state.NextPropCollisionScan = now + .5f;
                IgnorePublicSpinReturnPropCollisions(state);
            }
            if (Vector3.Distance(state.Body.worldCenterOfMass, Player.RightHand.transform.position) <= .22f)
            {
                state.Body.velocity = Vector3.zero;
                state.Body.angularVelocity = Vector3.zero;
                if (Player.GetObjectInHand(Player.RightHand) is null && gripHeld)
                {
                    try { Player.RightHand.AttachObject(state.GrabObject ?? state.Root); }
                    catch (Exception error) { LoggerInstance.Warning("Public Spin auto-grab fallback: " + error.Message); }
                }
                if (Player.GetObjectInHand(Player.RightHand) is not null)
                {
                    RestorePublicSpinReturn(state);
                    _publicSpinReturns.RemoveAt(index);
                }
            }
        }
    }

    /// <summary>
    /// Steers each homing body toward the right hand: the wanted speed is 6 per metre of distance,
    /// clamped between 1.5 and the homing speed setting, and velocity moves toward it by at most 32
    /// m/s per second. E.g. 3 m away with the default 16 gives 16 m/s, and 0.2 m away gives 1.5
    /// m/s.
    /// </summary>
    private void UpdatePublicSpinReturnPhysics()
    {
        if (AnyTimeStopRunning() || Player.RightHand is null) return;
        Vector3 target = Player.RightHand.transform.position;
        foreach (PublicSpinReturnState state in _publicSpinReturns)
        {
            if (!state.Homing || state.Body is null || state.Body.isKinematic) continue;
            Vector3 offset = target - state.Body.worldCenterOfMass;
            float maxSpeed = Mathf.Clamp(_publicSpinHomingSpeed?.Value ?? 16f, 2f, MaximumPublicSpinHomingSpeed);
            float speed = Mathf.Clamp(offset.magnitude * 6f, 1.5f, maxSpeed);
            Vector3 desired = offset.sqrMagnitude > .0001f ? offset.normalized * speed : Vector3.zero;
            // Home toward the hand center; the grab handoff remains conservative.
            state.Body.velocity = Vector3.MoveTowards(state.Body.velocity, desired, 32f * Time.fixedDeltaTime);
            // The body also turns about the hand's forward axis at 12 radians per second while
            // homing.
            state.Body.angularVelocity = Player.RightHand.transform.forward * 12f;
            state.Body.WakeUp();
        }
    }

    /// <summary>
    /// Returns early on a null state; collisions are enabled again even when the body is already
    /// gone.
    /// </summary>
    private static void RestorePublicSpinReturn(PublicSpinReturnState? state)
    {
        if (state is null) return;
        RestorePublicSpinReturnPropCollisions(state);
        if (state.Body is null) return;
        state.Body.useGravity = state.OriginalUseGravity;
        state.Body.drag = state.OriginalDrag;
    }

    /// <summary>
    /// Scans a 9 m sphere around the body and ignores collisions between the returning object's
    /// colliders and other props' colliders. The object's own colliders are cached on first use,
    /// pair keys stop a pair from being ignored twice across scans, and scanning of further
    /// candidates stops once 512 pairs are stored.
    /// </summary>
    private static void IgnorePublicSpinReturnPropCollisions(PublicSpinReturnState state)
    {
        if (state?.Root is null || state.Body is null) return;
        Collider[] returningColliders = state.ReturningColliders ??= state.Root.GetComponentsInChildren<Collider>(true);
        Collider[] near = Physics.OverlapSphere(state.Body.worldCenterOfMass, 9f, -1, QueryTriggerInteraction.Ignore);
        foreach (Collider candidate in near)
        {
            // Props may pass through one another during the return, but characters stay solid.
            // The cap affects only this temporary return arc.
            if (candidate is null || state.IgnoredPropCollisions.Count >= 512) break;
            Rigidbody? other = candidate.attachedRigidbody ?? candidate.GetComponentInParent<Rigidbody>();
            if (other is null || other == state.Body) continue;
            // Colliders of the returning object's own hierarchy, in either direction, are not
            // paired with it.
            if (candidate.transform.IsChildOf(state.Root.transform) || state.Root.transform.IsChildOf(candidate.transform)) continue;
            // Skip remote player rigs and NPCs.
            RigManager? ownerRig = other.GetComponentInParent<RigManager>();
            if ((ownerRig is not null && !ReferenceEquals(ownerRig, Player.RigManager)) ||
                other.GetComponentInParent<PuppetMaster>() is not null || other.GetComponentInParent<AIBrain>() is not null) continue;
            foreach (Collider owned in returningColliders)
            {
                if (owned is null || candidate is null || ReferenceEquals(owned, candidate)) continue;
                ulong key = GetPublicCollisionPairKey(owned, candidate);
                if (!state.IgnoredPropCollisionKeys.Add(key)) continue;
                Physics.IgnoreCollision(owned, candidate, true);
                state.IgnoredPropCollisions.Add(new CollisionPair { Local = owned, Remote = candidate });
            }
        }
    }

    /// <summary>
    /// Also resets the scan and detach timers and the collider cache, so the state starts fresh if
    /// it is used again.
    /// </summary>
    private static void RestorePublicSpinReturnPropCollisions(PublicSpinReturnState state)
    {
        if (state is null) return;
        foreach (CollisionPair pair in state.IgnoredPropCollisions)
            if (pair.Local is not null && pair.Remote is not null)
                Physics.IgnoreCollision(pair.Local, pair.Remote, false);
        state.IgnoredPropCollisions.Clear();
        state.IgnoredPropCollisionKeys.Clear();
        state.NextPropCollisionScan = 0f;
        state.NextDetachAt = 0f;
        state.ReturningColliders = null;
    }

    /// <summary>
    /// Order-independent key: both instance IDs are read as unsigned, sorted, and packed as high
    /// and low 32 bits. E.g. IDs 5 and 3 give (3 &lt;&lt; 32) | 5 in either order; a negative ID
    /// sorts by its unsigned bit pattern.
    /// </summary>
    private static ulong GetPublicCollisionPairKey(Collider first, Collider second)
    {
        uint low = (uint)first.GetInstanceID();
        uint high = (uint)second.GetInstanceID();
        if (low > high) (low, high) = (high, low);
        return ((ulong)low << 32) | high;
    }

    /// <summary>
    /// Detaches every hand from every grip under root. Hands are copied into a list first so
    /// detaching does not change the collection while it is being walked, and errors for each hand
    /// are swallowed so the rest still detach.
    /// </summary>
    private static void ForceDetachAllPublicHands(GameObject root)
    {
        if (root is null) return;
        // Only grips under this root are detached.
        foreach (Grip grip in root.GetComponentsInChildren<Grip>(true))
        {
            if (grip?.attachedHands is null) continue;
            List<Hand> attached = [];
            var enumerator = grip.attachedHands.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Hand? hand = enumerator.Current;
                if (hand is not null) attached.Add(hand);
            }
            foreach (Hand hand in attached)
            {
                try
                {
                    grip.TryDetach(hand);
                    // A hand also drops the object outright when its attached object is the root
                    // or lies under it.
                    if (hand.m_CurrentAttachedGO is not null && (ReferenceEquals(hand.m_CurrentAttachedGO, root)
                        || hand.m_CurrentAttachedGO.transform.IsChildOf(root.transform))) hand.DetachObject();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Puts the local player into a remote-driven spin. Any earlier spin ends first, then the
    /// offset from the attacker's hand point to the feet (or rig root) is recorded, every
    /// physics-rig body is snapshotted, stopped and given a contact relay, and the rig switches to
    /// ragdoll. The safety timer is 1 to 16 s from now; each later update resets it to 2 s.
    /// </summary>
    private void BeginLocalSpin(byte attacker, Vector3 handCenter, float duration)
    {
        EndLocalSpin();
        if (Player.RigManager is null || Player.PhysicsRig is null) return;
        Vector3 rootPosition = Player.PhysicsRig._feetRb is null ? Player.RigManager.transform.position : Player.PhysicsRig._feetRb.position;
        LocalSpinState spin = new()
        {
            Attacker = attacker,
            HandCenter = handCenter,
            PlayerOffset = rootPosition - handCenter,
            SafetyEndsAt = Time.realtimeSinceStartup + Mathf.Clamp(duration, 1f, 16f),
            OriginalBodyState = Player.RigManager.bodyState
        };
        HashSet<int> bodyIds = [];
        foreach (Rigidbody body in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body is null || !bodyIds.Add(body.GetInstanceID())) continue;
            spin.Bodies.Add(new BodyState
            {
                Body = body, Kinematic = body.isKinematic, Constraints = body.constraints,
                Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity
            });
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            SpinRagdollContactRelay relay = body.GetComponent<SpinRagdollContactRelay>() ?? body.gameObject.AddComponent<SpinRagdollContactRelay>();
            spin.ContactRelays.Add(relay);
        }
        // A failed ragdoll switch is logged but the spin still starts; UpdateLocalSpin retries the
        // switch every frame.
        try { Player.RigManager.SwitchBodyState(RigManager.BodyState.Ragdoll); }
        catch (Exception error) { LoggerInstance.Warning("Could not enter Spin ragdoll: " + error.Message); }
        _localSpin = spin;
    }

    /// <summary>
    /// Before release, keeps the player in ragdoll and teleports the rig every frame to the hand
    /// point plus the recorded offset plus a small wobble of about a centimetre, with body
    /// velocities set to cover that wobble over one frame. After release it only waits until 1 s
    /// has passed since the first external contact.
    /// </summary>
    private void UpdateLocalSpin()
    {
        LocalSpinState? spin = _localSpin;
        if (spin is null) return;
        if (Player.RigManager is null) { EndLocalSpin(); return; }
        float now = Time.realtimeSinceStartup;
        // A successful controller release hands the body to the normal ragdoll.
        // Only a floor/object contact starts its one-second recovery window.
        if (spin.Released)
        {
            if (spin.HasContact && spin.ContactAt >= 0f && now - spin.ContactAt >= SpinRagdollContactGetUpDelay) EndLocalSpin();
            return;
        }
        if (now >= spin.SafetyEndsAt) { EndLocalSpin(); return; }
        try
        {
            if (Player.RigManager.bodyState != RigManager.BodyState.Ragdoll)
                Player.RigManager.SwitchBodyState(RigManager.BodyState.Ragdoll);
        }
        catch { }
        // The wobble uses three sine and cosine terms at different rates of real time, scaled by
        // 0.012, so each axis stays within 1.2 cm and the vertical one within 0.6 cm.
        float phase = now * 60f;
        Vector3 wander = new(Mathf.Sin(phase), Mathf.Cos(phase * 1.31f) * .5f, Mathf.Sin(phase * 1.67f));
        wander *= .012f;
        Player.RigManager.Teleport(spin.HandCenter + spin.PlayerOffset + wander, false);
        foreach (BodyState state in spin.Bodies)
        {
            if (state.Body is null || state.Body.isKinematic) continue;
            state.Body.velocity = wander / Mathf.Max(.001f, Time.deltaTime);
            state.Body.angularVelocity = new Vector3(Mathf.Sin(phase * .77f), Mathf.Cos(phase) * 2f, Mathf.Sin(phase * 1.23f));
            state.Body.WakeUp();
        }
    }

    /// <summary>
    /// A launch velocity under 0.1 m/s ends the spin at once. Otherwise every non-kinematic body
    /// gets the launch velocity, the safety timer is switched off, and ending waits for the first
    /// contact.
    /// </summary>
    private void ReleaseLocalSpin(Vector3 launchVelocity)
    {
        LocalSpinState? spin = _localSpin;
        if (spin is null) return;
        if (launchVelocity.sqrMagnitude < .01f) { EndLocalSpin(); return; }
        spin.Released = true;
        spin.HasContact = false;
        spin.ContactAt = -1f;
        spin.ReleasedAt = Time.realtimeSinceStartup;
        spin.SafetyEndsAt = float.PositiveInfinity;
        foreach (BodyState state in spin.Bodies)
        {
            if (state.Body is null || state.Body.isKinematic) continue;
            state.Body.velocity = launchVelocity;
            state.Body.WakeUp();
        }
    }

    /// <summary>
    /// Fed with collisions reported for the released player's bodies; contacts with the player's
    /// own physics rig or rig root are ignored.
    /// </summary>
    internal void NotifyLocalSpinContact(Collision? collision)
    {
        LocalSpinState? spin = _localSpin;
        if (spin is null || !spin.Released || collision is null) return;
        Transform? contact = collision.collider is not null ? collision.collider.transform : collision.transform;
        if (contact is not null)
        {
            Transform? physicsRoot = Player.PhysicsRig is null ? null : Player.PhysicsRig.transform;
            Transform? rigRoot = Player.RigManager is null ? null : Player.RigManager.transform;
            // Ignore only the released player's own ragdoll geometry. Native
            // MarrowSDK props, NPCs, and the floor remain valid contact sources.
            if ((physicsRoot is not null && (ReferenceEquals(contact, physicsRoot) || contact.IsChildOf(physicsRoot))) ||
                (rigRoot is not null && (ReferenceEquals(contact, rigRoot) || contact.IsChildOf(rigRoot)))) return;
        }
        // The first object/floor collision owns the countdown. Later collisions cannot extend it.
        if (!spin.HasContact)
        {
            spin.HasContact = true;
            spin.ContactAt = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Clears _localSpin before restoring, so a nested call returns early. The relays are
    /// destroyed, the rig returns to its earlier body state (Standing if that was already ragdoll),
    /// and bodies get their kinematic flag and constraints back. Saved velocities are reapplied
    /// only if the spin was never released, so a thrown player keeps the motion it has.
    /// </summary>
    private void EndLocalSpin()
    {
        LocalSpinState? spin = _localSpin;
        _localSpin = null;
        if (spin is null) return;
        bool released = spin.Released;
        foreach (SpinRagdollContactRelay relay in spin.ContactRelays)
            if (relay is not null) UnityEngine.Object.Destroy(relay);
        spin.ContactRelays.Clear();
        try
        {
            RigManager.BodyState restored = spin.OriginalBodyState == RigManager.BodyState.Ragdoll
                ? RigManager.BodyState.Standing : spin.OriginalBodyState;
            Player.RigManager?.SwitchBodyState(restored);
        }
        catch (Exception error) { LoggerInstance.Warning("Could not leave Spin ragdoll: " + error.Message); }
        foreach (BodyState state in spin.Bodies)
        {
            if (state.Body is null) continue;
            state.Body.isKinematic = state.Kinematic;
            state.Body.constraints = state.Constraints;
            if (!released && !state.Kinematic)
            {
                state.Body.velocity = state.Velocity;
                state.Body.angularVelocity = state.AngularVelocity;
                state.Body.WakeUp();
            }
        }
        foreach (AnimatorState state in spin.Animators)
            if (state.Animator is not null) state.Animator.speed = state.Speed;
    }

    private void UpdatePendingChildActivation()
    {
        if (_pendingChildActivation is null || Time.realtimeSinceStartup < _pendingChildActivation.ActivateAt) return;
        PendingChildActivation pending = _pendingChildActivation;
        _pendingChildActivation = null;
        _remoteChildPreparationUntil = -1f;
        Receive(pending.Sender, pending.Start);
        if (pending.Broadcast) TimeStopPublicBridge.BroadcastChildStart(pending.Start);
    }

    private void UpdateChildEndWarning()
    {
        if (!_stops.TryGetValue(ChildStopKey, out RemoteStop? child) || child.EndWarningPlayed || child.EndsAt <= 0f) return;
        if (child.EndsAt - Time.realtimeSinceStartup > 1.1f) return;
        child.EndWarningPlayed = true;
        PlaySpatialSound(_resumeWarningSound, child.Center, "Time Resume Warning", 1.25f, 55f);
    }

    /// <summary>
    /// Loads one clip through TimeStopAudio and hands it to the callback; a failure is logged and
    /// leaves the target field as it was. The coroutine does all its work before its single yield
    /// break.
    /// </summary>
    private System.Collections.IEnumerator LoadLooseSound(string fileName, Action<AudioClip> assign)
    {
        AudioClip? clip = null;
        try { clip = TimeStopAudio.LoadClip(fileName, "Time Stop " + fileName); }
        catch (Exception error) { LoggerInstance.Warning("Could not decode " + fileName + ": " + error.Message); }
        if (clip is not null)
        {
            assign(clip);
            LoggerInstance.Msg("Loaded embedded/public sound " + fileName + ".");
        }
        else LoggerInstance.Warning("Missing or invalid public sound: " + fileName);
        yield break;
    }

    private static string ResolveLooseSoundPath(string fileName)
    {
        string? modDirectory = Path.GetDirectoryName(typeof(TimeStopPublicMod).Assembly.Location);
        string[] candidates =
        [
            Path.Combine(Directory.GetCurrentDirectory(), "TimeStopMod", fileName),
            Path.Combine(AppContext.BaseDirectory, "TimeStopMod", fileName),
            string.IsNullOrEmpty(modDirectory) ? string.Empty : Path.GetFullPath(Path.Combine(modDirectory, "..", "TimeStopMod", fileName)),
            string.IsNullOrEmpty(modDirectory) ? string.Empty : Path.Combine(modDirectory, "TimeStopMod", fileName)
        ];
        foreach (string candidate in candidates)
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate;
        return candidates[0];
    }

    /// <summary>
    /// Uses the player's head when its rig is loaded, otherwise the position sent in the message.
    /// </summary>
    private static Vector3 ResolvePlayerSoundPosition(byte playerId, Vector3 fallback)
    {
        if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer? player) && player is not null && player.HasRig && player.RigRefs.Head is not null)
            return player.RigRefs.Head.position;
        return fallback;
    }

    /// <summary>
    /// Creates a one-shot 3D source with linear falloff from 1 m to maxDistance and destroys it 0.1
    /// s after the clip ends, and never sooner than 0.25 s. A null clip plays nothing.
    /// </summary>
    private static void PlaySpatialSound(AudioClip? clip, Vector3 position, string objectName, float volume, float maxDistance)
    {
        if (clip is null) return;
        GameObject sound = new(objectName) { transform = { position = position } };
        var source = sound.AddComponent<AudioSource>();
        source.clip = clip;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = maxDistance;
        source.volume = volume;
        source.Play();
        UnityEngine.Object.Destroy(sound, Mathf.Max(.25f, clip.length + .1f));
    }

    /// <summary>
    /// Plays the cached clip for a Spin cue action; if it is not loaded yet, a coroutine loads it,
    /// caches it for later cues and plays it. Any other action is ignored.
    /// </summary>
    internal void PlaySpinCue(TimeStopPublicAction action, Vector3 position, Transform? attachment)
    {
        AudioClip? clip;
        string fileName;
        string objectName;
        switch (action)
        {
            case TimeStopPublicAction.SpinStartCue: clip = _spinStartSound; fileName = "start_spin.wav"; objectName = "Spin Start Sound"; break;
            case TimeStopPublicAction.SpinFlyingCue: clip = _spinFlyingSound; fileName = "flying.wav"; objectName = "Spin Flying Sound"; break;
            case TimeStopPublicAction.SpinHomingCue: clip = _spinHomingSound; fileName = "modore.wav"; objectName = "Spin Homing Sound"; break;
            default: return;
        }
        if (clip is not null) PlayAttachedSpatialSound(clip, position, attachment, objectName, 1.2f, 55f);
        else MelonCoroutines.Start(LoadAndPlaySpinSound(action, fileName, position, attachment, objectName));
    }

    private System.Collections.IEnumerator LoadAndPlaySpinSound(TimeStopPublicAction action, string fileName, Vector3 position, Transform? attachment, string objectName)
    {
        AudioClip? clip = null;
        try { clip = TimeStopAudio.LoadClip(fileName, objectName); }
        catch (Exception error) { LoggerInstance.Warning("Could not decode Spin sound " + fileName + ": " + error.Message); }
        if (clip is null) yield break;
        switch (action)
        {
            case TimeStopPublicAction.SpinStartCue: _spinStartSound = clip; break;
            case TimeStopPublicAction.SpinFlyingCue: _spinFlyingSound = clip; break;
            case TimeStopPublicAction.SpinHomingCue: _spinHomingSound = clip; break;
        }
        PlayAttachedSpatialSound(clip, position, attachment, objectName, 1.2f, 55f);
    }

    /// <summary>
    /// Like PlaySpatialSound, but with an attachment the source starts at it and is parented to it,
    /// keeping world position, so the sound follows a moving hand or prop.
    /// </summary>
    private static void PlayAttachedSpatialSound(AudioClip? clip, Vector3 position, Transform? attachment, string objectName, float volume, float maxDistance)
    {
        if (clip is null) return;
        GameObject sound = new(objectName);
        sound.transform.position = attachment is not null ? attachment.position : position;
        if (attachment is not null) sound.transform.SetParent(attachment, true);
        var source = sound.AddComponent<AudioSource>();
        source.clip = clip;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = maxDistance;
        source.volume = volume;
        source.Play();
        UnityEngine.Object.Destroy(sound, Mathf.Max(.25f, clip.length + .1f));
    }

    private static Transform? ResolvePlayerHand(byte playerId)
    {
        if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer? player) && player is not null && player.HasRig && player.RigRefs.RightHand is not null)
            return player.RigRefs.RightHand.transform;
        return null;
    }

    /// <summary>
    /// Among colliders within 1.25 m, triggers included, picks the rigidbody whose centre of mass
    /// is closest to the position, comparing squared distances and skipping anything under a
    /// RigManager.
    /// </summary>
    private static Rigidbody? FindNearestSpinSoundBody(Vector3 position)
    {
        Rigidbody? nearest = null;
        float nearestDistance = float.PositiveInfinity;
        foreach (Collider collider in Physics.OverlapSphere(position, 1.25f, -1, QueryTriggerInteraction.Collide))
        {
            if (collider is null) continue;
            Rigidbody? body = collider.attachedRigidbody ?? collider.GetComponentInParent<Rigidbody>();
            if (body is null || body.GetComponentInParent<RigManager>() is not null) continue;
            float distance = (body.worldCenterOfMass - position).sqrMagnitude;
            if (distance < nearestDistance) { nearest = body; nearestDistance = distance; }
        }
        return nearest;
    }

    /// <summary>
    /// Plays the cached stop clip, or loads, caches and plays it on demand.
    /// </summary>
    internal void PlayPrivateStopCue(Vector3 position)
    {
        if (_privateStopSound is not null) PlaySpatialSound(_privateStopSound, position, "My Time Stop Sound", 1.35f, 65f);
        else MelonCoroutines.Start(LoadAndPlayLooseSound("mytime.wav", clip => _privateStopSound = clip, position, "My Time Stop Sound", 1.35f, 65f));
    }

    internal void PlayPrivateResumeCue(Vector3 position, bool useZero)
    {
        // The choice of clip and file follows useZero, and the on-demand loader caches into the
        // matching field.
        AudioClip? cached = useZero ? _privateResumeZeroSound : _privateResumeTokiSound;
        string fileName = useZero ? "zero.wav" : "toki wa ugukidas.wav";
        if (cached is not null) PlaySpatialSound(cached, position, "Time Resume Sound", 1.35f, 65f);
        else MelonCoroutines.Start(LoadAndPlayLooseSound(fileName, loaded =>
        {
            if (useZero) _privateResumeZeroSound = loaded; else _privateResumeTokiSound = loaded;
        }, position, "Time Resume Sound", 1.35f, 65f));
    }

    /// <summary>
    /// On-demand version of LoadLooseSound that also plays the clip once it is cached; a failed
    /// load is logged and plays nothing.
    /// </summary>
    private System.Collections.IEnumerator LoadAndPlayLooseSound(string fileName, Action<AudioClip> assign,
        Vector3 position, string objectName, float volume, float maxDistance)
    {
        AudioClip? clip = null;
        try { clip = TimeStopAudio.LoadClip(fileName, "Time Stop " + fileName); }
        catch (Exception error) { LoggerInstance.Warning("Could not decode " + fileName + " on demand: " + error.Message); }
        if (clip is null)
        {
            LoggerInstance.Warning("Missing public sound at all supported paths: " + fileName);
            yield break;
        }
        assign(clip);
        LoggerInstance.Msg("Loaded and playing embedded/public sound " + fileName + ".");
        PlaySpatialSound(clip, position, objectName, volume, maxDistance);
        yield break;
    }

    private void SpawnSharedFx(string barcode, Vector3 position, Quaternion rotation, string name)
    {
        try
        {
            Spawnable spawnable = LocalAssetSpawner.CreateSpawnable(barcode);
            if (NetworkSceneManager.IsLevelNetworked && NetworkInfo.HasServer)
            {
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = spawnable, Position = position, Rotation = rotation,
                    SpawnEffect = false, SpawnSource = EntitySource.Bonelab
                });
            }
            else
            {
                HelperMethods.SpawnCrate(barcode, position, rotation, Vector3.one, true, null, null);
            }
        }
        catch (Exception error)
        {
            LoggerInstance.Warning("Could not spawn " + name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Ends any earlier ghost, then ignores collisions for every pair of local and remote rig
    /// colliders and disables interaction on every grip of the sender's rig, for at least 0.1 s.
    /// Nothing happens when the local rig or the sender's rig is missing.
    /// </summary>
    private void BeginRemoteCounterGhost(byte sender, float duration)
    {
        RestoreRemoteCounterGhost();
        if (Player.RigManager is null ||
            !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer? player) ||
            player is null || !player.HasRig)
            return;

        Collider[] local = Player.RigManager.GetComponentsInChildren<Collider>(true);
        Collider[] remote = player.RigRefs.RigManager.GetComponentsInChildren<Collider>(true);
        foreach (Collider localCollider in local)
        {
            if (localCollider is null) continue;
            foreach (Collider remoteCollider in remote)
            {
                if (remoteCollider is null) continue;
                Physics.IgnoreCollision(localCollider, remoteCollider, true);
                _ghostPairs.Add(new CollisionPair { Local = localCollider, Remote = remoteCollider });
            }
        }
        // Also disable the remote avatar's grips while the ghost is active.
        foreach (Grip grip in player.RigRefs.RigManager.GetComponentsInChildren<Grip>(true))
        {
            if (grip is null) continue;
            grip.DisableInteraction();
            _ghostDisabledGrips.Add(grip);
        }
        _ghostUntil = Time.realtimeSinceStartup + Mathf.Max(.1f, duration);
    }

    /// <summary>
    /// A _ghostUntil of 0 or less means no ghost is active.
    /// </summary>
    private void UpdateRemoteCounterGhost()
    {
        if (_ghostUntil <= 0f || Time.realtimeSinceStartup < _ghostUntil) return;
        RestoreRemoteCounterGhost();
    }

    /// <summary>
    /// Enables the pairs and grips again and clears the records, whether or not the ghost has
    /// expired.
    /// </summary>
    private void RestoreRemoteCounterGhost()
    {
        foreach (CollisionPair pair in _ghostPairs)
            if (pair.Local is not null && pair.Remote is not null)
                Physics.IgnoreCollision(pair.Local, pair.Remote, false);
        foreach (Grip grip in _ghostDisabledGrips)
            if (grip is not null) grip.EnableInteraction();
        _ghostPairs.Clear();
        _ghostDisabledGrips.Clear();
        _ghostUntil = -1f;
    }

    /// <summary>
    /// A counter vanish lasts at least 0.05 s.
    /// </summary>
    private void BeginRemoteCounterVanish(byte sender, float duration)
    {
        BeginRemoteVanish(sender, Time.realtimeSinceStartup + Mathf.Max(.05f, duration));
    }

    private void BeginRemoteTimeStopVanish(byte sender)
    {
        BeginRemoteVanish(sender, float.PositiveInfinity);
    }

    /// <summary>
    /// Only one player can be hidden at a time, so the previous one is shown first. Setting
    /// _nextVanishRefresh to 0 and refreshing at once hides the renderers in this frame.
    /// </summary>
    private void BeginRemoteVanish(byte sender, float until)
    {
        RestoreRemoteCounterVanish();
        _vanishSender = sender;
        _vanishUntil = until;
        _nextVanishRefresh = 0f;
        RefreshRemoteVanish();
    }

    /// <summary>
    /// Hides every renderer on the hidden player's rig and records new ones with their current
    /// enabled state; a renderer already recorded keeps its first state, so a later refresh does
    /// not record it as disabled. Scheduled again every 0.25 s.
    /// </summary>
    private void RefreshRemoteVanish()
    {
        if (_vanishSender == byte.MaxValue) return;
        if (!NetworkPlayerManager.TryGetPlayer(_vanishSender, out NetworkPlayer? player) || player is null || !player.HasRig) return;
        foreach (Renderer renderer in player.RigRefs.RigManager.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is null) continue;
            if (_vanishedRenderers.IndexOf(renderer) < 0)
            {
                _vanishedRenderers.Add(renderer);
                _vanishedRendererStates.Add(renderer.enabled);
            }
            // Late-inserted players create fresh renderer components after the
            // original pulse. Poll instead of permanently hiding every body.
            renderer.enabled = false;
        }
        _nextVanishRefresh = Time.realtimeSinceStartup + .25f;
    }

    /// <summary>
    /// A finite deadline restores the player once passed; positive infinity never passes, so such a
    /// vanish only refreshes every 0.25 s until something restores it.
    /// </summary>
    private void UpdateRemoteCounterVanish()
    {
        if (_vanishUntil > 0f && Time.realtimeSinceStartup >= _vanishUntil) RestoreRemoteCounterVanish();
        else if (_vanishSender != byte.MaxValue && Time.realtimeSinceStartup >= _nextVanishRefresh) RefreshRemoteVanish();
    }

    /// <summary>
    /// Writes back each renderer's recorded enabled state by matching index, then clears all vanish
    /// state.
    /// </summary>
    private void RestoreRemoteCounterVanish()
    {
        for (int i = 0; i < _vanishedRenderers.Count; i++)
        {
            Renderer? renderer = _vanishedRenderers[i];
            if (renderer is not null) renderer.enabled = i < _vanishedRendererStates.Count && _vanishedRendererStates[i];
        }
        _vanishedRenderers.Clear();
        _vanishedRendererStates.Clear();
        _vanishUntil = -1f;
        _vanishSender = byte.MaxValue;
        _nextVanishRefresh = -1f;
    }

    /// <summary>
    /// Always destroys the sender's existing glow first, then creates a new one on the right hand
    /// only when turning on and that rig has a right hand.
    /// </summary>
    private void SetRemoteSuperPunchGlow(byte sender, bool active)
    {
        if (_remoteSuperPunchGlows.TryGetValue(sender, out GameObject? existingGlow))
        {
            if (existingGlow is not null) UnityEngine.Object.Destroy(existingGlow);
            _remoteSuperPunchGlows.Remove(sender);
        }
        if (!active || !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer? player) || player is null || !player.HasRig || player.RigRefs.RightHand is null) return;
        GameObject? glow = CreateHandGlow(player.RigRefs.RightHand.transform, "Remote Super Punch Glow");
        if (glow is not null) _remoteSuperPunchGlows[sender] = glow;
    }

    /// <summary>
    /// Makes a 0.19 m sphere parented to the hand 6 cm forward, removes its collider, gives it a
    /// translucent unlit material from the first shader that is found, and adds a light with range
    /// 1.6. Returns null without a hand; without a shader the sphere keeps its default material.
    /// </summary>
    private static GameObject? CreateHandGlow(Transform? hand, string objectName)
    {
        if (hand is null) return null;
        GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        glow.name = objectName;
        glow.transform.SetParent(hand, false);
        glow.transform.localPosition = new Vector3(0f, 0f, .06f);
        glow.transform.localRotation = Quaternion.identity;
        glow.transform.localScale = Vector3.one * .19f;
        Collider? col = glow.GetComponent<Collider>();
        if (col is not null) { col.enabled = false; UnityEngine.Object.Destroy(col); }
        var renderer = glow.GetComponent<MeshRenderer>();
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (renderer is not null && shader is not null)
        {
            var material = new Material(shader);
            // A translucent violet bubble.
            Color color = new(.68f, .12f, 1f, .52f);
            material.color = color;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.renderQueue = 3000;
            renderer.material = material;
        }
        Light light = glow.AddComponent<Light>();
        light.color = new Color(.68f, .12f, 1f);
        light.range = 1.6f;
        light.intensity = 7f;
        return glow;
    }

    private void ClearRemoteSuperPunchGlows()
    {
        foreach (GameObject glow in _remoteSuperPunchGlows.Values)
            if (glow is not null) UnityEngine.Object.Destroy(glow);
        _remoteSuperPunchGlows.Clear();
    }

    /// <summary>
    /// Replaces any existing local glow; turning it on needs a right hand.
    /// </summary>
    internal void SetLocalSpinGlow(bool active)
    {
        if (_localSpinGlow is not null) { UnityEngine.Object.Destroy(_localSpinGlow); _localSpinGlow = null; }
        if (active && Player.RightHand) _localSpinGlow = CreateHandGlow(Player.RightHand.transform, "Local Spin Glow");
    }

    /// <summary>
    /// Unlike the super punch glow, turning on again keeps an existing glow instead of recreating
    /// it; only an entry holding null is created anew.
    /// </summary>
    private void SetRemoteSpinGlow(byte sender, bool active)
    {
        if (_remoteSpinGlows.TryGetValue(sender, out GameObject? existingGlow))
        {
            if (!active)
            {
                if (existingGlow is not null) UnityEngine.Object.Destroy(existingGlow);
                _remoteSpinGlows.Remove(sender);
            }
            else if (existingGlow is not null) return;
        }
        if (!active || !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer? player) || player is null || !player.HasRig || player.RigRefs.RightHand is null) return;
        GameObject? glow = CreateHandGlow(player.RigRefs.RightHand.transform, "Remote Spin Glow");
        if (glow is not null) _remoteSpinGlows[sender] = glow;
    }

    /// <summary>
    /// Removes the local glow and every remote Spin glow.
    /// </summary>
    private void ClearSpinGlows()
    {
        SetLocalSpinGlow(false);
        foreach (GameObject glow in _remoteSpinGlows.Values) if (glow is not null) UnityEngine.Object.Destroy(glow);
        _remoteSpinGlows.Clear();
    }

    private void HandleBallInput()
    {
        if (!Player.ControllersExist) return;

        // Popping a held Time Stop Ball charges the ability.
        if (TryPopHeldBall())
        {
            _childAbilityGranted = true;
            Notifier.Send(new Notification
            {
                Title = new() { Text = "Time Stop charged", Color = Color.white },
                Message = new() { Text = "Press B+B at any moment", Color = Color.white },
                ShowTitleOnPopup = true, PopupLength = 2f, Type = NotificationType.Success
            });
        }

        bool bothBHeld = Player.LeftController.GetBButton() && Player.RightController.GetBButton();
        if (bothBHeld && !_ballButtonsLatched && _childAbilityGranted &&
            !_privateOwnerTimeStopped && !_childRequestPending &&
            Time.realtimeSinceStartup >= _globalChildCooldownUntil &&
            Time.realtimeSinceStartup >= _personalChildCooldownUntil && !HasAreaStop())
        {
            Vector3 center = Player.Head is not null ? Player.Head.position :
                Player.RigManager is not null ? Player.RigManager.transform.position : Vector3.zero;
            _childRequestPending = true;
            TimeStopPublicBridge.RequestChildTimeStop(center, ChildRadius, Mathf.Clamp(_publicTimeStopDuration?.Value ?? MaxChildDuration, 1f, MaxChildDuration));
        }
        _ballButtonsLatched = bothBHeld;

        if (!bothBHeld && Player.RightController.GetBButtonDown())
        {
            float now = Time.realtimeSinceStartup;
            if (now - _lastKnifeTap <= .38f)
            {
                _lastKnifeTap = -10f;
                if (now >= _nextKnifeVolleyAt && IsLocalChildStopOwner())
                {
                    _nextKnifeVolleyAt = now + 1f;
                    SpawnPublicKnifeVolley();
                }
            }
            else
            {
                _lastKnifeTap = now;
            }
        }
    }

    private static bool TryPopHeldBall()
    {
        GameObject? left = Player.GetObjectInHand(Player.LeftHand);
        if (IsTimeStopBall(left) && Player.LeftController.GetPrimaryInteractionButtonDown())
        {
            PopBall(left);
            return true;
        }
        GameObject? right = Player.GetObjectInHand(Player.RightHand);
        if (IsTimeStopBall(right) && Player.RightController.GetPrimaryInteractionButtonDown())
        {
            PopBall(right);
            return true;
        }
        return false;
    }

    private static void PopBall(GameObject held)
    {
        if (held is null) return;
        // Despawning the whole networked entity keeps LabFusion in sync.
        MarrowEntity? entity = held.GetComponentInParent<MarrowEntity>();
        if (NetworkInfo.HasServer && entity is not null &&
            IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity? networked) &&
            networked is not null && networked.IsRegistered)
        {
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
            { EntityID = networked.ID, DespawnEffect = true });
            return;
        }
        Poolee? pooled = held.GetComponentInParent<Poolee>();
        if (pooled is not null) pooled.Despawn();
        else UnityEngine.Object.Destroy(held);
    }

    private static bool IsTimeStopBall(GameObject? held)
    {
        if (held is null) return false;
        for (Transform? current = held.transform; current is not null; current = current.parent)
        {
            string name = current.gameObject.name;
            if (string.IsNullOrEmpty(name)) continue;
            // Match the ball's own name, never ordinary props that
            // happen to include "Ball" or "Stop".
            if (name.IndexOf("TimeStop Ball", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("TimeStopBall", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    private void RepairTimeStopBallGrips()
    {
        // Adds a Grip only to a ball that lacks one.
        try
        {
            HashSet<int> processed = [];
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (body is null || !IsTimeStopBall(body.gameObject)) continue;
                MarrowEntity? entity = body.GetComponentInParent<MarrowEntity>();
                GameObject ballRoot = entity is not null ? entity.gameObject : body.gameObject;
                if (!processed.Add(ballRoot.GetInstanceID()) ||
                    ballRoot.GetComponentInChildren<Grip>(true) is not null)
                    continue;
                Collider[] colliders = ballRoot.GetComponentsInChildren<Collider>(true);
                if (colliders.Length == 0) continue;
                SphereGrip grip = ballRoot.AddComponent<SphereGrip>();
                grip.autoConfigure = true;
                grip.isThrowable = true;
                grip.radius = .18f;
                grip._maxRadius = .22f;
                grip.targetTransform = ballRoot.transform;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> owned =
                    new(colliders.Length);
                for (int i = 0; i < colliders.Length; i++) owned[i] = colliders[i];
                grip.gripColliders = owned;
                if (entity is not null) grip.SetEntity(entity);
                grip.GetSubColliders();
                InteractableHost host = ballRoot.GetComponent<InteractableHost>();
                if (host is null) host = ballRoot.AddComponent<InteractableHost>();
                host.DecorateHostOnChildGrips(ballRoot.transform);
                host.EnableInteraction();
                LoggerInstance.Msg("Repaired Time Stop Ball grip.");
            }
        }
        catch (Exception error)
        {
            LoggerInstance.Warning("Could not repair Time Stop Ball grip: " + error.Message);
        }
    }

    /// <summary>
    /// Finds what the current stops cover and freezes it. The local player is anchored at its feet
    /// when first caught, its animators are paused and its held objects frozen. Every rigidbody in
    /// the scene is then checked: local-rig bodies only when the player is caught, other connected
    /// players' bodies never, and anything else when it lies within the current world radius of a
    /// StartArea stop. The screen goes grey only while the local player is caught.
    /// </summary>
    private void ScanAndFreeze()
    {
        bool freezeLocal = ShouldFreezeLocalPlayer();
        if (freezeLocal && Player.RigManager is not null)
        {
            if (!_localPlayerFrozenByStop)
            {
                _localPlayerFrozenByStop = true;
                _localPlayerFreezeAnchor = Player.PhysicsRig?._feetRb is not null
                    ? Player.PhysicsRig._feetRb.position : Player.RigManager.transform.position;
            }
            foreach (Animator animator in Player.RigManager.GetComponentsInChildren<Animator>(true))
                FreezeAnimator(animator);
            // Held objects are frozen whether or not they lie inside a stop radius, since the
            // player holding them is frozen.
            FreezeHeldObject(Player.GetObjectInHand(Player.LeftHand));
            FreezeHeldObject(Player.GetObjectInHand(Player.RightHand));
        }

        foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (body is null) continue;
            RigManager? ownerRig = body.GetComponentInParent<RigManager>();
            // Freeze/Time Freeze/Time Stop are local-time effects. Never send
            // local state or velocity changes through a networked remote rig.
            if (ownerRig is not null)
            {
                if (ReferenceEquals(ownerRig, Player.RigManager))
                {
                    // Local Time Stop also promises player movement is locked.
                    if (!freezeLocal) continue;
                    Freeze(body);
                    continue;
                }
                // Rigs of other connected players are skipped; a rig with no player falls through
                // to the area test.
                if (NetworkPlayerManager.HasExternalPlayer(ownerRig)) continue;
            }
            if (ShouldFreezeWorldTransform(body.transform))
                Freeze(body);
        }

        // BONELAB NPCs commonly use non-rigidbody animation rigs, so their animators are frozen too.
        if (HasAreaStop())
        {
            // Animators get the same area test, but only while an area stop exists, and the local
            // rig's animators are left to the first block.
            foreach (Animator animator in UnityEngine.Object.FindObjectsOfType<Animator>())
            {
                if (animator is null || (Player.RigManager is not null && animator.transform.IsChildOf(Player.RigManager.transform))) continue;
                RigManager? ownerRig = animator.GetComponentInParent<RigManager>();
                if (ownerRig is not null && NetworkPlayerManager.HasExternalPlayer(ownerRig)) continue;
                if (!ShouldFreezeWorldTransform(animator.transform)) continue;
                FreezeAnimator(animator);
            }
        }

        SetGrayscale(freezeLocal);
    }

    /// <summary>
    /// Teleports the rig back when the feet drift more than 3 cm (0.0009 squared) from the anchor.
    /// </summary>
    private void MaintainLocalPlayerFreeze()
    {
        if (!_localPlayerFrozenByStop || Player.RigManager is null) return;
        try
        {
            Vector3 currentRoot = Player.PhysicsRig?._feetRb is not null
                ? Player.PhysicsRig._feetRb.position : Player.RigManager.transform.position;
            if ((currentRoot - _localPlayerFreezeAnchor).sqrMagnitude > .0009f)
                Player.RigManager.Teleport(_localPlayerFreezeAnchor, false);
        }
        catch (Exception error)
        {
            LoggerInstance.Warning("Could not maintain local Time Stop anchor: " + error.Message);
            // Release instead of retrying a failing teleport every frame.
            _localPlayerFrozenByStop = false;
        }
    }

    /// <summary>
    /// Freezes every body under the held object's MarrowEntity, or under the object itself when it
    /// has none.
    /// </summary>
    private void FreezeHeldObject(GameObject? held)
    {
        if (held is null) return;
        MarrowEntity? heldEntity = held.GetComponentInParent<MarrowEntity>();
        foreach (Rigidbody body in (heldEntity is not null ? heldEntity.transform : held.transform).GetComponentsInChildren<Rigidbody>(true))
            if (body is not null) Freeze(body);
    }

    private bool HasAreaStop()
    {
        foreach (var stop in _stops.Values)
        {
            if (stop.Action == TimeStopPublicAction.StartArea) return true;
        }
        return false;
    }

    /// <summary>
    /// Distance is measured on the horizontal plane only, so an area stop covers a vertical
    /// cylinder. The world radius is twice the sent radius, capped at 99; e.g. a radius of 12
    /// freezes objects within 24 m once the wave is complete.
    /// </summary>
    private bool ShouldFreezeWorldTransform(Transform candidate)
    {
        if (candidate is null) return false;
        foreach (RemoteStop stop in _stops.Values)
        {
            if (stop.Action != TimeStopPublicAction.StartArea) continue;
            Vector3 delta = candidate.position - stop.Center;
            delta.y = 0f;
            float reached = GetReachedRadius(stop, true);
            if (delta.sqrMagnitude <= reached * reached) return true;
        }
        return false;
    }

    /// <summary>
    /// The player is caught when targeted by a StartTarget stop, or when its head is inside another
    /// player's StartArea stop after that stop's FreezeLocalAt time; the player's own area stop
    /// never catches it. The sent radius is used here, not the doubled world one.
    /// </summary>
    private bool ShouldFreezeLocalPlayer()
    {
        if (Player.RigManager is null) return false;
        Vector3 localHead = Player.Head ? Player.Head.position : Player.RigManager.transform.position;
        foreach (RemoteStop stop in _stops.Values)
        {
            if (stop.Action == TimeStopPublicAction.StartTarget && stop.Target == PlayerIDManager.LocalSmallID) return true;
            if (stop.Action != TimeStopPublicAction.StartArea ||
                stop.Initiator == PlayerIDManager.LocalSmallID ||
                Time.realtimeSinceStartup < stop.FreezeLocalAt) continue;
            Vector3 delta = localHead - stop.Center;
            delta.y = 0f;
            float reached = GetReachedRadius(stop, false);
            if (delta.sqrMagnitude <= reached * reached) return true;
        }
        return false;
    }

    /// <summary>
    /// The radius grows linearly from 0 to full over WaveOutDuration after StartedAt. E.g. a world
    /// radius of 24 with a 0.5 s wave, 0.25 s in, gives 12 m. Stops with StartedAt of 0 or less,
    /// such as target stops, use the full radius at once.
    /// </summary>
    private static float GetReachedRadius(RemoteStop stop, bool world)
    {
        float finalRadius = Mathf.Clamp(stop.Radius, 0f, MaximumTimeStopRadius);
        float radius = world
            ? Mathf.Min(MaximumTimeStopRadius, finalRadius * 2f) : finalRadius;
        if (stop.StartedAt <= 0f) return radius;
        float duration = stop.WaveOutDuration > 0f ? stop.WaveOutDuration : ChildWaveTravelDuration;
        float progress = Mathf.Clamp01((Time.realtimeSinceStartup - stop.StartedAt) / duration);
        return radius * progress;
    }

    /// <summary>
    /// Only the first freeze of a body records its state, so RestoreAll returns it to its state
    /// before the stop rather than to a frozen one.
    /// </summary>
    private void Freeze(Rigidbody body)
    {
        int id = body.GetInstanceID();
        if (!_bodies.ContainsKey(id))
        {
            _bodies[id] = new BodyState
            {
                Body = body,
                Kinematic = body.isKinematic,
                Constraints = body.constraints,
                Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity
            };
        }
        // Reapply every scan. PuppetMaster and physics rigs can disappear,
        // split, or replace their internal bodies after recovery.
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
    }

    /// <summary>
    /// As with bodies, only the first freeze records the original speed.
    /// </summary>
    private void FreezeAnimator(Animator? animator)
    {
        if (animator is null) return;
        int id = animator.GetInstanceID();
        if (!_animators.ContainsKey(id))
        {
            _animators[id] = new AnimatorState { Animator = animator, Speed = animator.speed };
        }
        animator.speed = 0f;
    }

    /// <summary>
    /// Runs every frame while any stop exists, forcing each recorded body back to zero velocity and
    /// kinematic and each recorded animator back to speed 0.
    /// </summary>
    private void MaintainFrozenBodies()
    {
        foreach (BodyState state in _bodies.Values)
        {
            if (state.Body is null) continue;
            state.Body.velocity = Vector3.zero;
            state.Body.angularVelocity = Vector3.zero;
            state.Body.isKinematic = true;
        }
        foreach (AnimatorState state in _animators.Values)
            if (state.Animator is not null) state.Animator.speed = 0f;
    }

    /// <summary>
    /// Undoes every recorded freeze at once, whichever stop caused it, clears the records and the
    /// player anchor, and removes the grey filter. Callers that still have stops must rescan
    /// afterwards.
    /// </summary>
    private void RestoreAll()
    {
        foreach (BodyState state in _bodies.Values)
        {
            if (state.Body is null) continue;
            state.Body.isKinematic = state.Kinematic;
            state.Body.constraints = state.Constraints;
            // Velocities are restored only for bodies that were moving physically before the
            // freeze, and they are woken so they move again at once.
            if (!state.Kinematic)
            {
                state.Body.velocity = state.Velocity;
                state.Body.angularVelocity = state.AngularVelocity;
                state.Body.WakeUp();
            }
        }

        foreach (AnimatorState state in _animators.Values)
            if (state.Animator is not null) state.Animator.speed = state.Speed;

        _bodies.Clear();
        _animators.Clear();
        _localPlayerFrozenByStop = false;
        SetGrayscale(false);
    }

    /// <summary>
    /// Builds the global volume on first use, with priority 9999 and saturation -100, and keeps it
    /// across scene loads; later calls only set its weight to 1 or 0.
    /// </summary>
    private void SetGrayscale(bool active)
    {
        if (_volume is null)
        {
            _volumeObject = new GameObject("Time Stop Public Grayscale");
            UnityEngine.Object.DontDestroyOnLoad(_volumeObject);
            _volume = _volumeObject.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = 9999f;
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            ColorAdjustments adjustments = profile.Add<ColorAdjustments>(true);
            adjustments.active = true;
            adjustments.saturation.overrideState = true;
            adjustments.saturation.value = -100f;
            _volume.sharedProfile = profile;
        }
        _volume.weight = active ? 1f : 0f;
    }

    /// <summary>
    /// Hands every renderer on the sender's rig to a RemoteDodgeFlash object; nothing happens when
    /// the rig is not loaded.
    /// </summary>
    private static void FlashRemotePlayer(byte sender)
    {
        if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer? player) || player is null || !player.HasRig) return;
        RemoteDodgeFlash flash = new GameObject("Remote Dodge Flash").AddComponent<RemoteDodgeFlash>();
        List<Renderer> renderers = [];
        foreach (Renderer renderer in player.RigRefs.RigManager.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not null) renderers.Add(renderer);
        }
        flash.Initialize(renderers);
    }

    /// <summary>
    /// Bakes a snapshot of the attacker's skinned meshes and places each part so that its offset
    /// from targetHeadPosition matches its offset from the attacker's head. A missing rig, head or
    /// shader returns before anything is created; if no mesh bakes, the material and root are
    /// destroyed. The material and baked meshes are handed to DodgeAttackerCloneFade.
    /// </summary>
    internal void SpawnDodgeAttackerClone(byte attackerPlayer, Vector3 targetHeadPosition)
    {
        RigManager? attackerRig = null;
        Transform? attackerHead = null;
        if (attackerPlayer == PlayerIDManager.LocalSmallID)
        {
            attackerRig = Player.RigManager;
            attackerHead = Player.Head;
        }
        else if (NetworkPlayerManager.TryGetPlayer(attackerPlayer, out NetworkPlayer? networkPlayer) && networkPlayer is not null && networkPlayer.HasRig)
        {
            attackerRig = networkPlayer.RigRefs.RigManager;
            attackerHead = networkPlayer.RigRefs.Head;
        }
        if (attackerRig is null) return;

        // The physics rig's head is preferred over the reported head.
        Transform? sourceHead = attackerRig.physicsRig is not null ? attackerRig.physicsRig.m_head : attackerHead;
        if (sourceHead is null) return;
        Shader? shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                         Shader.Find("Sprites/Default") ??
                         Shader.Find("Unlit/Color");
        if (shader is null) return;
        Material material = new(shader);
        Color cloneColor = new(.9f, .96f, 1f, .82f);
        material.color = cloneColor;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", cloneColor);
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
        if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 5f);
        if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 10f);
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = 3000;

        // The clone is baked from the attacker's skinned meshes at the dodge moment.
        GameObject root = new("Dodge Attacker Avatar Clone");
        List<Mesh> temporaryMeshes = [];
        int submeshCount = 0;
        foreach (SkinnedMeshRenderer source in attackerRig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (source is null || source.sharedMesh is null) continue;
            try
            {
                Mesh baked = new() { name = "Dodge Attacker Clone Mesh" };
                source.BakeMesh(baked, true);
                // Meshes that bake empty are destroyed at once and add no part.
                if (baked.vertexCount == 0)
                {
                    UnityEngine.Object.Destroy(baked);
                    continue;
                }
                GameObject part = new("Dodge Clone - " + source.name);
                part.transform.SetParent(root.transform, false);
                part.transform.position = targetHeadPosition + (source.transform.position - sourceHead.position);
                part.transform.rotation = source.transform.rotation;
                // lossyScale is copied as local scale; the parts' parent root is created at scale
                // one.
                part.transform.localScale = source.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = baked;
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                temporaryMeshes.Add(baked);
                submeshCount++;
            }
            catch (Exception error) { LoggerInstance.Warning("Could not bake Dodge attacker clone: " + error.Message); }
        }
        if (submeshCount == 0)
        {
            UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(root);
            return;
        }
        root.AddComponent<DodgeAttackerCloneFade>().Initialize(material, temporaryMeshes);
    }

    /// <summary>
    /// A radius of 0 or less spawns nothing. The radius has a floor of 0.1 and each travel time a
    /// floor of 0.05 s; the sphere's collider is removed and RadiusWaveEffect animates it.
    /// </summary>
    internal void SpawnRadiusWave(Vector3 center, float radius, Transform? returnTarget = null, float outwardDuration = ChildWaveTravelDuration, float inwardDuration = ChildWaveTravelDuration)
    {
        if (radius <= 0f) return;
        GameObject wave = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        wave.name = "Time Stop Radius Wave";
        wave.transform.position = center;
        Collider? collider = wave.GetComponent<Collider>();
        if (collider is not null) UnityEngine.Object.Destroy(collider);
        wave.AddComponent<RadiusWaveEffect>().Initialize(Mathf.Max(.1f, radius), returnTarget,
            Mathf.Max(.05f, outwardDuration), Mathf.Max(.05f, inwardDuration));
    }

    /// <summary>
    /// Returns the local head for the local player, a remote player's head or rig root when its rig
    /// is loaded, and null otherwise.
    /// </summary>
    private static Transform? ResolveWaveTarget(byte playerId)
    {
        if (playerId == PlayerIDManager.LocalSmallID) return Player.Head;
        if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer? player) && player is not null && player.HasRig)
            return player.RigRefs.Head ?? player.RigRefs.RigManager.transform;
        return null;
    }

    private bool IsLocalChildStopOwner() => _stops.TryGetValue(ChildStopKey, out RemoteStop? child)
        && child.Initiator == PlayerIDManager.LocalSmallID
        && (child.EndsAt < 0f || Time.realtimeSinceStartup < child.EndsAt);

    private void SpawnPublicKnifeVolley()
    {
        if (Player.RightHand is null) return;
        Transform hand = Player.RightHand.transform;
        Vector3 direction = hand.forward.sqrMagnitude > .01f ? hand.forward.normalized : Vector3.forward;
        Vector3 launchPosition = hand.position + direction * .5f;
        int count = Mathf.Clamp(_publicKnifeCount?.Value ?? 2, 1, 3);
        for (int index = 0; index < count; index++)
        {
            float lateral = (index - (count - 1) * .5f) * .12f;
            Vector3 spawnPosition = launchPosition + hand.right * lateral;
            Quaternion rotation = Quaternion.LookRotation(direction, hand.up) * Quaternion.Euler(0f, -90f, 0f);
            SpawnPublicKnife(spawnPosition, rotation, direction, 23f);
        }
    }

    private void SpawnPublicKnife(Vector3 position, Quaternion rotation, Vector3 direction, float speed)
    {
        if (NetworkSceneManager.IsLevelNetworked)
        {
            try
            {
                Spawnable spawnable = LocalAssetSpawner.CreateSpawnable("c1534c5a-8036-440a-8830-b99543686566");
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = spawnable, Position = position, Rotation = rotation, SpawnEffect = false,
                    SpawnSource = EntitySource.Bonelab,
                    SpawnCallback = info => RegisterPublicKnife(info.Spawned, info.Entity, direction, speed)
                });
                return;
            }
            catch (Exception error) { LoggerInstance.Warning("Public knife network spawn failed: " + error.Message); }
        }
        HelperMethods.SpawnCrate("c1534c5a-8036-440a-8830-b99543686566", position, rotation, Vector3.one, true,
            spawned => RegisterPublicKnife(spawned, null, direction, speed), null);
    }

    private void RegisterPublicKnife(GameObject spawned, NetworkEntity? entity, Vector3 direction, float speed)
    {
        if (spawned is null) return;
        Rigidbody? body = spawned.GetComponentInChildren<Rigidbody>(true) ?? spawned.GetComponentInParent<Rigidbody>();
        if (body is null) return;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
        AddKnifeMist(body.gameObject);
        _knives.Add(new PublicKnife
        {
            Spawned = spawned, Body = body, Entity = entity, Direction = direction.normalized, Speed = speed,
            Released = false, ReleaseAt = -1f, DespawnAt = -1f
        });
    }

    private static void AddKnifeMist(GameObject target)
    {
        if (target is null || target.GetComponent<TrailRenderer>() is not null) return;
        TrailRenderer trail = target.AddComponent<TrailRenderer>();
        trail.time = .18f;
        trail.startWidth = .018f;
        trail.endWidth = 0f;
        trail.minVertexDistance = .03f;
        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader is not null)
        {
            trail.material = new Material(shader);
            trail.startColor = new Color(.82f, .86f, .9f, .1f);
            trail.endColor = new Color(.82f, .86f, .9f, 0f);
        }
    }

    private void UpdatePublicKnives()
    {
        float now = Time.realtimeSinceStartup;
        bool owner = IsLocalChildStopOwner();
        for (int index = _knives.Count - 1; index >= 0; index--)
        {
            PublicKnife knife = _knives[index];
            if (knife.Body is null) { _knives.RemoveAt(index); continue; }
            if (!knife.Released)
            {
                if (owner)
                {
                    knife.Body.isKinematic = true;
                    knife.Body.velocity = Vector3.zero;
                    knife.Body.angularVelocity = Vector3.zero;
                    continue;
                }
                knife.Released = true;
                knife.ReleaseAt = now;
                knife.DespawnAt = now + 15f;
                knife.Body.isKinematic = false;
                knife.Body.constraints = RigidbodyConstraints.None;
                knife.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                PublicKnifeDamageRelay relay = knife.Body.GetComponent<PublicKnifeDamageRelay>() ??
                    knife.Body.gameObject.AddComponent<PublicKnifeDamageRelay>();
                relay.Initialize(knife.Body, knife.Direction, knife.Speed);
            }
            if (now - knife.ReleaseAt < .8f)
            {
                knife.Body.velocity = knife.Direction * knife.Speed;
                knife.Body.WakeUp();
            }
            if (knife.DespawnAt > 0f && now >= knife.DespawnAt)
            {
                DespawnKnife(knife);
                _knives.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Despawns through the network when the entity is registered and a server exists, otherwise
    /// returns it to its pool, otherwise destroys the object.
    /// </summary>
    private static void DespawnKnife(PublicKnife knife)
    {
        if (knife.Entity is not null && knife.Entity.IsRegistered && NetworkInfo.HasServer)
        {
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
                { EntityID = knife.Entity.ID, DespawnEffect = false });
            return;
        }
        Poolee? pooled = knife.Spawned is null ? null : knife.Spawned.GetComponentInParent<Poolee>();
        if (pooled is not null) pooled.Despawn();
        else if (knife.Spawned is not null) UnityEngine.Object.Destroy(knife.Spawned);
    }

    /// <summary>
    /// When the time comes, drops the 253 stop and restores everything so the player's bodies can
    /// move, teleports the player 500 m along the flattened punch direction and 500 m down, sets
    /// every non-kinematic physics-rig body to 65 m/s along it plus 18 m/s up, and runs the kill
    /// sequence. The ignored collisions move to the timed restore list instead of being enabled
    /// now, and other stops are rescanned.
    /// </summary>
    private void UpdateScheduledSuperPunch()
    {
        if (_scheduledSuperPunch is null || Time.realtimeSinceStartup < _scheduledSuperPunch.ExecuteAt) return;
        ScheduledSuperPunch pending = _scheduledSuperPunch;
        _scheduledSuperPunch = null;
        _stops.Remove(253);
        RestoreAll();

        // The direction is flattened onto the ground plane; a punch straight up or down falls back
        // to world forward.
        Vector3 direction = Vector3.ProjectOnPlane(pending.Direction, Vector3.up).normalized;
        if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
        if (Player.RigManager is not null)
        {
            Vector3 current = Player.PhysicsRig is not null && Player.PhysicsRig._feetRb is not null
                ? Player.PhysicsRig._feetRb.position : Player.RigManager.transform.position;
            Vector3 destination = current + direction * SuperPunchPlayerTeleportDistance + Vector3.down * SuperPunchPlayerTeleportDepth;
            Player.RigManager.Teleport(destination, false);
        }
        // Give the bare mod an immediate forward/knockback cue before the lethal damage resolves.
        if (Player.PhysicsRig is not null)
        {
            Vector3 blast = direction * 65f + Vector3.up * 18f;
            foreach (Rigidbody body in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body is null || body.isKinematic) continue;
                body.velocity = blast;
                body.WakeUp();
            }
        }

        // The kill sequence runs even when the rig was missing for the teleport, as long as a
        // Player_Health is found.
        Player_Health? localHealth = Player.RigManager is not null ? Player.RigManager.GetComponentInChildren<Player_Health>(true) : null;
        if (localHealth is not null) ForceKillLocalPlayer(localHealth);
        ScheduleSuperPunchCollisionRestore(pending);
        if (_stops.Count > 0) ScanAndFreeze();
    }

    /// <summary>
    /// Ignores every collider pair between the local rig and the attacker's rig and records them on
    /// the punch; nothing is ignored when the attacker's rig is not loaded.
    /// </summary>
    private void BeginSuperPunchCollisionGhost(ScheduledSuperPunch? punch)
    {
        if (punch is null || Player.RigManager is null ||
            !NetworkPlayerManager.TryGetPlayer(punch.Attacker, out NetworkPlayer? attacker) ||
            attacker is null || !attacker.HasRig) return;
        Collider[] localColliders = Player.RigManager.GetComponentsInChildren<Collider>(true);
        Collider[] remoteColliders = attacker.RigRefs.RigManager.GetComponentsInChildren<Collider>(true);
        foreach (Collider local in localColliders)
        {
            foreach (Collider remote in remoteColliders)
            {
                // Nothing deactivates or reparents. This only asks both
                // characters' exact collider components to ignore each other,
                // then stores those same references for restoring.
                if (local is null || remote is null || local == remote) continue;
                Physics.IgnoreCollision(local, remote, true);
                punch.GhostPairs.Add(new CollisionPair { Local = local, Remote = remote });
            }
        }
    }

    /// <summary>
    /// Enables the punch's pairs again at once and clears them, so a later timed restore has
    /// nothing left to do for this punch.
    /// </summary>
    private static void RestoreSuperPunchCollisionGhost(ScheduledSuperPunch? punch)
    {
        if (punch is null) return;
        foreach (CollisionPair pair in punch.GhostPairs)
        {
            if (pair.Local is null || pair.Remote is null) continue;
            Physics.IgnoreCollision(pair.Local, pair.Remote, false);
        }
        punch.GhostPairs.Clear();
    }

    private void ScheduleSuperPunchCollisionRestore(ScheduledSuperPunch? punch)
    {
        // The ignored collider pairs are restored at the punch's restore time.
        if (punch is null) return;
        foreach (CollisionPair pair in punch.GhostPairs)
            _timedSuperPunchCollisions.Add(new TimedCollisionRestore
            {
                Pair = pair,
                RestoreAt = punch.CollisionRestoreAt
            });
        punch.GhostPairs.Clear();
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries; each pair is enabled again once its time
    /// comes.
    /// </summary>
    private void UpdateTimedSuperPunchCollisions()
    {
        float now = Time.realtimeSinceStartup;
        for (int i = _timedSuperPunchCollisions.Count - 1; i >= 0; i--)
        {
            TimedCollisionRestore entry = _timedSuperPunchCollisions[i];
            if (now < entry.RestoreAt) continue;
            CollisionPair pair = entry.Pair;
            if (pair is not null && pair.Local is not null && pair.Remote is not null)
                Physics.IgnoreCollision(pair.Local, pair.Remote, false);
            _timedSuperPunchCollisions.RemoveAt(i);
        }
    }

    /// <summary>
    /// Enables every waiting pair at once regardless of its time, used on unload and
    /// deinitialization.
    /// </summary>
    private void RestoreAllTimedSuperPunchCollisions()
    {
        foreach (TimedCollisionRestore entry in _timedSuperPunchCollisions)
        {
            CollisionPair pair = entry.Pair;
            if (pair is not null && pair.Local is not null && pair.Remote is not null)
                Physics.IgnoreCollision(pair.Local, pair.Remote, false);
        }
        _timedSuperPunchCollisions.Clear();
    }

    /// <summary>
    /// Runs a chain of health calls, each in its own try so that one failing call does not stop the
    /// next. SuperPunchBypassActive is true for the whole chain and reset in finally even if a call
    /// throws past its catch.
    /// </summary>
    private void ForceKillLocalPlayer(Player_Health localHealth)
    {
        SuperPunchBypassActive = true;
        try
        {
            try
            {
                localHealth.playerDeathSaves = 0;
                localHealth.regenerating = false;
                localHealth.isInstaDying = true;
                localHealth.UpdateHealth(-1000f);
                localHealth.ShowHealthInstaDeathMode();
            }
            catch (Exception error) { LoggerInstance.Warning("Fatal health state failed: " + error.Message); }
            try { localHealth.ToggleInstantDeathMode(true); }
            catch (Exception error) { LoggerInstance.Warning("Instant-death mode failed: " + error.Message); }
            try { localHealth.TAKEDAMAGE(float.MaxValue); }
            catch (Exception error) { LoggerInstance.Warning("Fatal damage failed: " + error.Message); }
            try { localHealth.ApplyKillDamage(); }
            catch (Exception error) { LoggerInstance.Warning("Kill damage failed: " + error.Message); }
            try { localHealth.Dying(float.MaxValue); }
            catch (Exception error) { LoggerInstance.Warning("Dying transition failed: " + error.Message); }
            try { localHealth.Death(); }
            catch (Exception error) { LoggerInstance.Warning("Direct death failed: " + error.Message); }
        }
        finally { SuperPunchBypassActive = false; }
    }

    /// <summary>
    /// Acts only with a server and on a hit against another connected player's rig that this side
    /// does not own and that combat rules allow. Damage is 0.32 per m/s of the larger of throw
    /// speed and hit speed, clamped to 3 to 14; e.g. 23 m/s gives 7.36. The attack is sent to the
    /// victim through LabFusion.
    /// </summary>
    internal void DamagePlayerWithPublicKnife(Rigidbody? knifeBody, Collision collision, Vector3 direction, float speed)
    {
        if (!NetworkInfo.HasServer || collision is null) return;
        Collider collider = collision.collider;
        RigManager? rig = collider is null ? null : collider.GetComponentInParent<RigManager>();
        if (rig is null || ReferenceEquals(rig, Player.RigManager) ||
            !NetworkPlayerManager.TryGetPlayer(rig, out NetworkPlayer? victim) || victim is null || victim.NetworkEntity.IsOwner ||
            !NetworkCombatManager.CanAttack(victim)) return;
        // The body's live velocity is used when it exceeds 1 m/s, otherwise the direction scaled
        // to the throw speed.
        Vector3 velocity = knifeBody is not null && knifeBody.velocity.sqrMagnitude > 1f
            ? knifeBody.velocity : direction.normalized * speed;
        Attack attack = new()
        {
            damage = Mathf.Clamp(Mathf.Max(speed, velocity.magnitude) * .32f, 3f, 14f),
            attackType = AttackType.Piercing,
            origin = knifeBody is not null ? knifeBody.worldCenterOfMass : collider!.transform.position,
            direction = velocity.normalized,
            normal = -velocity.normalized,
            collider = collider,
            proxy = Player.RigManager is not null ? Player.RigManager.GetComponentInChildren<TriggerRefProxy>(true) : null
        };
        LabFusion.Senders.PlayerSender.SendPlayerDamage(victim.PlayerID.SmallID, attack);
    }

    // A thrown Spin prop lifts NPCs it hits and asks a remote player it hits to lift itself.
    internal bool TryApplySpinThrownImpact(Rigidbody sourceBody, Collision collision, float npcHeight, float playerHeight)
    {
        // Returns true when an effect was applied. Hits on the thrown object's own entity and on
        // the local rig are ignored. A remote player gets a lift request along the prop's
        // velocity, which the receiving side applies within the cap in Receive. An NPC, found by
        // PuppetMaster or AIBrain or through a TriggerRefProxy root, has every non-kinematic body
        // given the lift plus up to 4.5 m/s of the prop's horizontal motion.
        Collider? other = collision?.collider;
        if (sourceBody is null || other is null) return false;
        MarrowEntity sourceEntity = sourceBody.GetComponentInParent<MarrowEntity>();
        Transform sourceRoot = sourceEntity is not null ? sourceEntity.transform : sourceBody.transform;
        if (ReferenceEquals(other.transform, sourceBody.transform) || other.transform.IsChildOf(sourceRoot)) return false;

        var rig = other.GetComponentInParent<RigManager>();
        if (rig is not null)
        {
            if (ReferenceEquals(rig, Player.RigManager)) return false;
            if (NetworkPlayerManager.TryGetPlayer(rig, out NetworkPlayer? hitPlayer) && hitPlayer is not null && !hitPlayer.NetworkEntity.IsOwner)
            {
                Vector3 liftDirection = sourceBody.velocity.sqrMagnitude > .01f ? sourceBody.velocity.normalized : Vector3.up;
                TimeStopPublicBridge.SendSpinImpactLift(hitPlayer.PlayerID.SmallID, Mathf.Clamp(playerHeight, .25f, 99f), liftDirection);
                return true;
            }
        }

        TriggerRefProxy? playerProxy = other.GetComponentInParent<TriggerRefProxy>();
        PuppetMaster? puppet = other.GetComponentInParent<PuppetMaster>();
        AIBrain? ai = other.GetComponentInParent<AIBrain>();
        if (puppet is null && playerProxy?.root is not null) puppet = playerProxy.root.GetComponentInChildren<PuppetMaster>(true);
        if (puppet is null && ai is null) return false;
        Transform targetRoot = puppet is not null ? puppet.transform : ai!.transform;
        float verticalSpeed = HeightToVerticalSpeed(Mathf.Clamp(npcHeight, .5f, 99f));
        Vector3 push = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(sourceBody.velocity, Vector3.up), 4.5f);
        // Instance IDs keep a body from being pushed twice, and the count decides the return
        // value.
        HashSet<int> appliedBodyIds = [];
        foreach (Rigidbody body in targetRoot.GetComponentsInChildren<Rigidbody>(true))
            if (body is not null && !body.isKinematic && appliedBodyIds.Add(body.GetInstanceID()))
            {
                body.velocity = push + Vector3.up * verticalSpeed;
                body.WakeUp();
            }
        return appliedBodyIds.Count > 0;
    }

    /// <summary>
    /// Launch speed that reaches a height, v = sqrt(2 g h), with g taken as at least 1. E.g. 4 m
    /// with g = 9.81 gives about 8.86 m/s, and 1.5 m gives about 5.42 m/s.
    /// </summary>
    private static float HeightToVerticalSpeed(float height)
        => Mathf.Sqrt(2f * Mathf.Max(1f, Mathf.Abs(Physics.gravity.y)) * Mathf.Max(0f, height));

    /// <summary>
    /// Gives every non-kinematic local physics-rig body the lift speed plus a 2 m/s horizontal
    /// nudge along the sent direction; a direction with almost no horizontal part is not normalised
    /// and adds almost nothing.
    /// </summary>
    private void ApplyLocalSpinImpactLift(float height, Vector3 direction)
    {
        if (Player.PhysicsRig is null) return;
        float verticalSpeed = HeightToVerticalSpeed(Mathf.Clamp(height, .25f, 99f));
        Vector3 horizontalNudge = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (horizontalNudge.sqrMagnitude > .001f) horizontalNudge = horizontalNudge.normalized * 2f;
        HashSet<int> liftedBodyIds = [];
        foreach (Rigidbody body in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
            if (body is not null && !body.isKinematic && liftedBodyIds.Add(body.GetInstanceID()))
            {
                body.velocity = horizontalNudge + Vector3.up * verticalSpeed;
                body.WakeUp();
            }
    }

    /// <summary>
    /// Shows a 1.5 s popup with white title and message.
    /// </summary>
    private static void Notify(string title, string message, NotificationType type)
    {
        Notifier.Send(new Notification
        {
            Title = new NotificationText { Text = title, Color = Color.white },
            Message = new NotificationText { Text = message, Color = Color.white },
            ShowTitleOnPopup = true, PopupLength = 1.5f, Type = type
        });
    }

    /// <summary>
    /// Clears every effect and timer, because the stored bodies, colliders and renderers belong to
    /// the unloading scene. Both spins end first, then stops and authentication are dropped, the
    /// super punch collisions are enabled again, and RestoreAll returns whatever is still recorded.
    /// </summary>
    private void OnLevelUnloaded()
    {
        CancelPublicSpin(true);
        ResetPublicSpinTapSequence();
        EndLocalSpin();
        _stops.Clear();
        _authenticatedControllerSenders.Clear();
        _childAbilityGranted = false;
        _childRequestPending = false;
        _pendingChildActivation = null;
        _remoteChildPreparationUntil = -1f;
        _personalChildCooldowns.Clear();
        RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
        _scheduledSuperPunch = null;
        RestoreAllTimedSuperPunchCollisions();
        foreach (PublicKnife knife in _knives) DespawnKnife(knife);
        _knives.Clear();
        _privateOwnerTimeStopped = false;
        RestoreAll();
        RestoreRemoteCounterGhost();
        RestoreRemoteCounterVanish();
        ClearRemoteSuperPunchGlows();
        ClearSpinGlows();
    }

    /// <summary>
    /// Same teardown as on level unload, plus destroying the grayscale volume object, which
    /// otherwise persists across loads.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        CancelPublicSpin(true);
        EndLocalSpin();
        RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
        _scheduledSuperPunch = null;
        RestoreAllTimedSuperPunchCollisions();
        foreach (PublicKnife knife in _knives) DespawnKnife(knife);
        _knives.Clear();
        _authenticatedControllerSenders.Clear();
        RestoreAll();
        RestoreRemoteCounterGhost();
        RestoreRemoteCounterVanish();
        ClearRemoteSuperPunchGlows();
        ClearSpinGlows();
        if (_volumeObject is not null) UnityEngine.Object.Destroy(_volumeObject);
    }
}
