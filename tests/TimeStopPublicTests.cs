/*
 * Drives a scripted scene of the public spin mod frame by frame and checks its menu, preferences,
 * sounds, notifications, relayed network messages and rigidbody state. TimeStopScene.Start builds
 * the scene. Tests then set controller fields such as gripForce, bButton and velocity, and step
 * frames. Frames and the Notifications and MessageRelay.Sent lists are static and shared, so each
 * test begins by starting a new scene. The frame counts in the tests treat 60 frames as one
 * second, as 60 * 12 and 60 * 20 show. Dispose must quit the host before the base class restores
 * and deletes the temp folder, because quitting writes the preferences file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using MelonLoader;
using MelonLoader.Utils;
using TimeStopPublic;
using TimeStopPublicExample;
using UnityEngine;
using Xunit;

namespace Tests;

public class TimeStopPublicTests : InTempDirectory
{
    private static readonly string Preferences = Path.Combine("UserData", "MelonPreferences.cfg");

    /// <summary>
    /// This runs after the base constructor has already entered the temp folder, so the full path
    /// puts UserData inside it.
    /// </summary>
    public TimeStopPublicTests() => MelonEnvironment.UserDataDirectory = Path.GetFullPath("UserData");

    public override void Dispose()
    {
        // Quitting first lets the mod finish with its saves and cleanup while the temp folder
        // still exists.
        MelonHost.Quit();
        base.Dispose();
    }

    /// <summary>
    /// Decodes the action of every relayed message in send order, so tests can compare exact cue
    /// sequences.
    /// </summary>
    private static List<TimeStopPublicAction> Sent() => MessageRelay.Sent.Select(m => TimeStopScene.Read(m).Action).ToList();

    private static Page SpinPage() => (Page)Page.Root.Elements.Single(e => e.ElementName == "Spin");

    private static T Setting<T>(string name) where T : Element => (T)SpinPage().Elements.Single(e => e.ElementName == name);

    /// <summary>
    /// Single throws unless exactly one AudioSource has the name, so each sound must exist once.
    /// </summary>
    private static AudioSource Sound(string name) => UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == name);

    /// <summary>
    /// This is the launch speed that reaches the given height against gravity of 9.81, from v =
    /// sqrt(2gh). Height 4 gives about 8.86 and height 1.5 about 5.42.
    /// </summary>
    private static float Lift(float height) => MathF.Sqrt(2f * 9.81f * height);

    /// <summary>
    /// StartPropSpin leaves the prop spinning. Thirty frames of spin follow, and dropping the grip
    /// to zero then releases it as a throw on the next frame.
    /// </summary>
    private static void Throw(TimeStopScene scene)
    {
        scene.StartPropSpin();
        TimeStopScene.Frames(30);
        scene.Right.gripForce = 0f;
        TimeStopScene.Frames(1);
    }

    /// <summary>
    /// Throws the crate and grips again after the homing delay, so it starts home.
    /// </summary>
    private static void ThrowAndCallBack(TimeStopScene scene)
    {
        Throw(scene);
        // Seventy frames wait out the homing delay, and the 0.8 grip then calls the prop back.
        TimeStopScene.Frames(70);
        scene.Right.gripForce = .8f;
        TimeStopScene.Frames(2);
    }

    /// <summary>
    /// Both bodies must carry a Collider, since the null-forgiving operator hides a missing one.
    /// </summary>
    private static bool Ignored(Rigidbody a, Rigidbody b) => Physics.GetIgnoreCollision(a.GetComponent<Collider>()!, b.GetComponent<Collider>()!);

    [Fact]
    public void StartMakesThePreferencesTheMenuTheModuleAndLoadsTheSounds()
    {
        Directory.CreateDirectory("UserData");
        // The stored HomingSpeed of 100 must come back clamped to 40, while ThrowSpeed 12 is
        // inside range and is kept.
        File.WriteAllText(Preferences, "[PublicSpin]\nHomingSpeed = 100\nThrowSpeed = 12\n");
        File.WriteAllBytes(Path.Combine("TimeStopMod", "flying.wav"),
            TimeStopAudioTests.Riff(TimeStopAudioTests.Chunk("fmt ", TimeStopAudioTests.Format(1, 1, 8000, 8)), TimeStopAudioTests.Chunk("data", new byte[800])));
        var output = new StringWriter();
        // Console output is captured to count the sound-load lines and is then pointed back at
        // standard output even if Start throws.
        Console.SetOut(output);
        TimeStopScene scene;
        try { scene = TimeStopScene.Start(); }
        finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }

        Assert.Equal(["Enabled", "Ready timeout", "Homing delay", "Homing speed", "Throw speed"], SpinPage().Elements.Select(e => e.ElementName));
        Assert.Equal(40f, Setting<FloatElement>("Homing speed").Value);
        Assert.Equal(12f, Setting<FloatElement>("Throw speed").Value);
        // Eight load lines are expected, covering embedded and loose sounds alike.
        Assert.Equal(8, output.ToString().Split("Loaded embedded/public sound").Length - 1);
        // The loose flying.wav wins over the embedded one; the others come from the assembly.
        TimeStopScene.Deliver(scene.Remote.PlayerID.SmallID, new TimeStopPublicData { Action = TimeStopPublicAction.SpinFlyingCue });
        TimeStopScene.Deliver(scene.Remote.PlayerID.SmallID, new TimeStopPublicData { Action = TimeStopPublicAction.SpinHomingCue });
        Assert.Equal(8000, Sound("Spin Flying Sound").clip.frequency);
        Assert.Equal(22050, Sound("Spin Homing Sound").clip.frequency);
        MelonHost.Quit();
        // The clamped 40, not the stored 100, is written back when the host quits.
        Assert.Contains("HomingSpeed = 40", File.ReadAllText(Preferences));
    }

    [Fact]
    public void EachMenuSettingClampsWhatItIsGivenAndSaves()
    {
        TimeStopScene.Start();
        // Each out-of-range value is clamped: 100 to 15, 0 to 0.25, 1000 to 40 and -5 to 1. The
        // file is read without quitting, so every menu change saves at once.
        Setting<FloatElement>("Ready timeout").Value = 100f;
        Setting<FloatElement>("Homing delay").Value = 0f;
        Setting<FloatElement>("Homing speed").Value = 1000f;
        Setting<FloatElement>("Throw speed").Value = -5f;
        Setting<BoolElement>("Enabled").Value = false;
        string saved = File.ReadAllText(Preferences);
        foreach (string line in new[] { "ArmTimeout = 15", "HomingDelay = 0.25", "HomingSpeed = 40", "ThrowSpeed = 1", "Enabled = false" })
            Assert.Contains(line, saved);
    }

    [Fact]
    public void TurningSpinOffCancelsTheSpinAndDropsPropsFlyingHome()
    {
        TimeStopScene scene = TimeStopScene.Start();
        ThrowAndCallBack(scene);
        // A homing prop flies without gravity. Turning spin off must put gravity back and reset
        // drag to zero.
        Assert.False(scene.Prop.useGravity);
        Setting<BoolElement>("Enabled").Value = false;
        Assert.True(scene.Prop.useGravity);
        Assert.Equal(0f, scene.Prop.drag);

        scene.Right.gripForce = 0f;
        TimeStopScene.Frames(2);
        scene.TapRightB(4);
        // The two notifications from the first spin are skipped, and no new SPIN READY may follow
        // the four taps while spin is off.
        Assert.DoesNotContain("SPIN READY", TimeStopScene.Notifications.Skip(2));
    }

    [Fact]
    public void FourQuickRightBTapsArmSpin()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.TapRightB(3);
        Assert.Empty(TimeStopScene.Notifications);
        scene.TapRightB(1);
        Assert.Equal(["SPIN READY"], TimeStopScene.Notifications);
    }

    [Fact]
    public void AGapOverTheTapWindowOrALeftBPressStartsTheCountAgain()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.TapRightB(3);
        // Thirty frames without a tap exceed the tap window, so the next three taps start a new
        // count and only reach three.
        TimeStopScene.Frames(30);
        scene.TapRightB(3);
        Assert.Empty(TimeStopScene.Notifications);
        // A left B press also resets the count. Holding left B down during taps keeps even four
        // taps from arming.
        scene.Left.bButton = true;
        TimeStopScene.Frames(1);
        scene.Left.bButton = false;
        scene.TapRightB(3);
        Assert.Empty(TimeStopScene.Notifications);
        scene.Left.bButton = true;
        scene.TapRightB(4);
        Assert.Empty(TimeStopScene.Notifications);
    }

    [Fact]
    public void TheReadyStateExpiresAfterTheTimeout()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.TapRightB(4);
        // Eleven seconds leave the ready state alive. One more second reaches the twelve-second
        // timeout and adds the expiry notice, after which a firm grip no longer spins.
        TimeStopScene.Frames(60 * 12 - 60);
        Assert.Equal(["SPIN READY"], TimeStopScene.Notifications);
        TimeStopScene.Frames(60);
        Assert.Equal(["SPIN READY", "Spin expired"], TimeStopScene.Notifications);
        scene.RightHand.AttachObject(scene.Prop.gameObject);
        scene.Right.gripForce = 1f;
        TimeStopScene.Frames(1);
        Assert.DoesNotContain("SPIN!", TimeStopScene.Notifications);
    }

    [Fact]
    public void AFirmGripWhileArmedSpinsTheHeldPropFasterEachSecond()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.StartPropSpin();
        Assert.Equal(["SPIN READY", "SPIN!"], TimeStopScene.Notifications);
        // While spinning, the prop is released from the hand's grip and held by the mod, with hand
        // collisions ignored so it does not hit the hand.
        Assert.Null(Player.GetObjectInHand(scene.RightHand));
        Assert.Empty(scene.Prop.GetComponent<Grip>()!.attachedHands);
        Assert.True(Ignored(scene.Prop, scene.RightHand.GetComponent<Rigidbody>()!));
        Assert.Equal([TimeStopPublicAction.SpinStartCue], Sent());
        Assert.Same(scene.RightHand.transform, Sound("Spin Start Sound").transform.parent);
        TimeStopScene.Frames(60);
        // After one second the spin reaches about 900 degrees per second, within 20 either way.
        // The prop stays within 0.1 m of a point 0.12 m in front of the hand.
        Assert.InRange(scene.Prop.angularVelocity.magnitude * Mathf.Rad2Deg, 880f, 920f);
        Assert.True(Vector3.Distance(scene.Prop.position, scene.RightHand.transform.TransformPoint(new Vector3(0f, 0f, .12f))) < .1f);
    }

    [Fact]
    public void ALoosenedGripThrowsThePropAlongTheHandAxis()
    {
        TimeStopScene scene = TimeStopScene.Start();
        Throw(scene);
        // The 10 m/s along Z is the throw speed with untouched preferences, and hand collisions
        // are restored on release.
        Assert.Equal(10f, scene.Prop.velocity.z, 1);
        Assert.False(Ignored(scene.Prop, scene.RightHand.GetComponent<Rigidbody>()!));
        Assert.Equal([TimeStopPublicAction.SpinStartCue, TimeStopPublicAction.SpinFlyingCue], Sent());
    }

    [Fact]
    public void AThrowFollowsTheHandWhenItMovesFasterThanOneMetrePerSecond()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.StartPropSpin();
        // A hand speed of 3 m/s is above the 1 m/s threshold, so the throw follows the hand's X
        // motion at the same 10 m/s.
        scene.Right.velocity = new Vector3(3f, 0f, 0f);
        TimeStopScene.Frames(10);
        scene.Right.gripForce = 0f;
        TimeStopScene.Frames(1);
        Assert.Equal(10f, scene.Prop.velocity.x, 1);
    }

    [Fact]
    public void DriftingMoreThanNineTenthsOfAMetreFromTheHandThrowsTheProp()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.StartPropSpin();
        TimeStopScene.Frames(5);
        // Pulling the hand 1.2 m back puts the prop past the 0.9 m limit, which throws it even
        // though the grip stays firm.
        scene.RightHand.transform.position += new Vector3(0f, 0f, -1.2f);
        TimeStopScene.Frames(1);
        Assert.Equal([TimeStopPublicAction.SpinStartCue, TimeStopPublicAction.SpinFlyingCue], Sent());
    }

    [Fact]
    public void AnNpcSpinsWithItsAnimatorsPausedAndIsLaunchedAlongTheHandAxis()
    {
        TimeStopScene scene = TimeStopScene.Start();
        Rigidbody pelvis = scene.NpcBodies.Single(b => b.name == "Pelvis");
        Vector3 start = pelvis.position;
        scene.RightHand.AttachObject(scene.NpcBodies.Single(b => b.name == "Arm").gameObject);
        // A half grip during the taps arms spin without starting it. The firm grip of 1 afterwards
        // starts the spin on the grabbed arm.
        scene.Right.gripForce = .5f;
        scene.TapRightB(4);
        scene.Right.gripForce = 1f;
        TimeStopScene.Frames(20);
        Assert.Contains("SPIN!", TimeStopScene.Notifications);
        // The NPC's animator is paused while it spins, and the whole body is moved, as the pelvis
        // shows.
        Assert.Equal(0f, scene.Npc.GetComponent<Animator>()!.speed);
        Assert.True(Vector3.Distance(start, pelvis.position) > .3f);
        scene.Right.gripForce = 0f;
        TimeStopScene.Frames(1);
        // On release every NPC body gets the same velocity and the animator speed returns to 1.
        Assert.All(scene.NpcBodies, body => Assert.Equal(new Vector3(0f, 1.5f, 8f), body.velocity));
        Assert.Equal(1f, scene.Npc.GetComponent<Animator>()!.speed);
    }

    [Fact]
    public void AnotherPlayersRigIsLockedAgainstSpin()
    {
        TimeStopScene scene = TimeStopScene.Start();
        GameObject remoteHead = scene.RemoteRig.physicsRig.m_head.gameObject;
        scene.RightHand.AttachObject(remoteHead);
        scene.TapRightB(4);
        scene.Right.gripForce = 1f;
        TimeStopScene.Frames(2);
        // Each frame of firm grip on another player's rig adds a Spin locked notice. Two frames
        // give two, the head stays in hand and nothing is sent.
        Assert.Equal(["SPIN READY", "Spin locked", "Spin locked"], TimeStopScene.Notifications);
        Assert.Same(remoteHead, Player.GetObjectInHand(scene.RightHand));
        Assert.Empty(Sent());
    }

    [Fact]
    public void AThrownPropHomesWhenGrippedAgainAndIsCaughtByTheHand()
    {
        TimeStopScene scene = TimeStopScene.Start();
        Rigidbody barrel = new GameObject("Barrel").AddComponent<Rigidbody>();
        barrel.gameObject.AddComponent<SphereCollider>();
        barrel.useGravity = false;
        // The barrel floats without gravity at a point near the throw's path, to check that homing
        // ignores obstacles.
        barrel.position = new Vector3(1f, 0f, 4f);
        Throw(scene);
        TimeStopScene.Frames(10);
        // The left hand takes hold of the prop first, so the callback must force it out of that
        // hand.
        scene.LeftHand.AttachObject(scene.Prop.gameObject);
        TimeStopScene.Frames(60);
        scene.Right.gripForce = .8f;
        TimeStopScene.Frames(2);
        Assert.Equal([TimeStopPublicAction.SpinStartCue, TimeStopPublicAction.SpinFlyingCue, TimeStopPublicAction.SpinHomingCue], Sent());
        Assert.Null(Player.GetObjectInHand(Player.LeftHand));
        // A homing prop flies without gravity and with drag 0.15. It ignores the barrel but still
        // collides with the NPC bodies.
        Assert.Equal((false, .15f), (scene.Prop.useGravity, scene.Prop.drag));
        Assert.True(Ignored(scene.Prop, barrel));
        Assert.False(Ignored(scene.Prop, scene.NpcBodies[0]));
        // Frames are stepped one at a time, up to 600, until the right hand catches the prop.
        for (int frame = 0; frame < 600 && Player.GetObjectInHand(scene.RightHand) is null; frame++) TimeStopScene.Frames(1);
        Assert.Same(scene.Prop.gameObject, Player.GetObjectInHand(scene.RightHand));
        // On the catch the prop is within 0.22 m of the hand, gravity and zero drag are restored
        // and the barrel collision is back.
        Assert.True(Vector3.Distance(scene.Prop.position, scene.RightHand.transform.position) <= .22f);
        Assert.Equal((true, 0f), (scene.Prop.useGravity, scene.Prop.drag));
        Assert.False(Ignored(scene.Prop, barrel));
    }

    [Fact]
    public void LettingGoWhileHomingEndsTheReturn()
    {
        TimeStopScene scene = TimeStopScene.Start();
        ThrowAndCallBack(scene);
        Vector3 toHand = (scene.RightHand.transform.position - scene.Prop.position).normalized;
        scene.Right.gripForce = 0f;
        TimeStopScene.Frames(1);
        Assert.True(scene.Prop.useGravity);
        // After release the prop has gravity again and no longer moves toward the hand, so the dot
        // product stays under 0.1.
        Assert.True(Vector3.Dot(scene.Prop.velocity, toHand) < .1f);
        scene.Right.gripForce = .8f;
        TimeStopScene.Frames(120);
        Assert.Null(Player.GetObjectInHand(scene.RightHand));
        // Gripping again does not restart the return: the prop is never caught and only one homing
        // cue was sent.
        Assert.Single(Sent(), TimeStopPublicAction.SpinHomingCue);
    }

    [Fact]
    public void APropNotCalledBackWithinTwentySecondsIsDropped()
    {
        TimeStopScene scene = TimeStopScene.Start();
        Throw(scene);
        // Twenty seconds pass without a callback, so a later grip neither homes nor catches the
        // prop.
        TimeStopScene.Frames(60 * 20);
        scene.Right.gripForce = .8f;
        TimeStopScene.Frames(60);
        Assert.DoesNotContain(TimeStopPublicAction.SpinHomingCue, Sent());
        Assert.Null(Player.GetObjectInHand(scene.RightHand));
    }

    [Fact]
    public void AThrownPropLiftsTheNpcItHits()
    {
        TimeStopScene scene = TimeStopScene.Start();
        Throw(scene);
        // Frames step until the first NPC body starts rising, with a limit of 60.
        for (int frame = 0; frame < 60 && scene.NpcBodies[0].velocity.y <= 0f; frame++) TimeStopScene.Frames(1);
        foreach (Rigidbody body in scene.NpcBodies)
        {
            // Every body must rise with the speed that reaches 4 m, about 8.86. Its horizontal
            // speed must land between 4.4 and 4.51.
            Assert.Equal(Lift(4f), body.velocity.y, 2);
            Assert.InRange(Vector3.ProjectOnPlane(body.velocity, Vector3.up).magnitude, 4.4f, 4.51f);
        }
    }

    [Fact]
    public void AThrownPropThatHitsARemotePlayerAsksThemToLiftThemselvesOnce()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.RemoteRig.transform.position = new Vector3(0f, 0f, 1.5f);
        Throw(scene);
        TimeStopScene.Frames(40);
        // Exactly one lift request goes out. It is addressed to the remote player's id with radius
        // 1.5, and the local NPC bodies are not lifted.
        SentMessage lift = MessageRelay.Sent.Single(m => TimeStopScene.Read(m).Action == TimeStopPublicAction.SpinImpactLift);
        Assert.Equal((scene.Remote.PlayerID.SmallID, 1.5f), (TimeStopScene.Read(lift).TargetPlayer, TimeStopScene.Read(lift).Radius));
        Assert.All(scene.NpcBodies, body => Assert.Equal(0f, body.velocity.y));
    }

    [Fact]
    public void AReceivedImpactLiftLiftsTheLocalPlayerAtMostOneAndAHalfMetresFromAnUntrustedSender()
    {
        TimeStopScene scene = TimeStopScene.Start();
        // A lift addressed to player 5 leaves the local feet still.
        TimeStopScene.Deliver(scene.Remote.PlayerID.SmallID, new TimeStopPublicData { Action = TimeStopPublicAction.SpinImpactLift, TargetPlayer = 5, Radius = 3f });
        Assert.Equal(Vector3.zero, scene.LocalRig.physicsRig._feetRb.velocity);
        TimeStopScene.Deliver(scene.Remote.PlayerID.SmallID, new TimeStopPublicData { Action = TimeStopPublicAction.SpinImpactLift, TargetPlayer = 0, Radius = 3f, Center = Vector3.right });
        // A lift addressed to the local player with radius 3 is capped at a 1.5 m lift height,
        // along with a 2 m/s push along X.
        Assert.Equal(new Vector3(2f, Lift(1.5f), 0f), scene.LocalRig.physicsRig._feetRb.velocity);
    }

    [Fact]
    public void ReceivedCuesPlayAtTheSendersHandOrTheNearestBody()
    {
        TimeStopScene scene = TimeStopScene.Start();
        byte remote = scene.Remote.PlayerID.SmallID;
        TimeStopScene.Deliver(remote, new TimeStopPublicData { Action = TimeStopPublicAction.SpinStartCue });
        TimeStopScene.Deliver(remote, new TimeStopPublicData { Action = TimeStopPublicAction.SpinFlyingCue, Center = new Vector3(0f, 1.2f, 3f) });
        TimeStopScene.Deliver(remote, new TimeStopPublicData { Action = TimeStopPublicAction.SpinHomingCue, Center = new Vector3(50f, 0f, 0f) });
        // A start cue attaches to the sender's right hand. A flying cue attaches to the body
        // nearest its centre, here the pelvis.
        Assert.Same(scene.RemoteRig.physicsRig.rightHand.transform, Sound("Spin Start Sound").transform.parent);
        Assert.Equal("Pelvis", Sound("Spin Flying Sound").transform.parent.name);
        // A homing cue far from every body plays unparented at the given centre.
        Assert.Null(Sound("Spin Homing Sound").transform.parent);
        Assert.Equal(new Vector3(50f, 0f, 0f), Sound("Spin Homing Sound").transform.position);
        Assert.True(Sound("Spin Homing Sound").isPlaying);
    }

    [Fact]
    public void BallStopMessagesAndPrivateActionsFromAnUntrustedSenderChangeNothing()
    {
        TimeStopScene scene = TimeStopScene.Start();
        byte remote = scene.Remote.PlayerID.SmallID;
        foreach (TimeStopPublicAction action in new[] { TimeStopPublicAction.ChildPrepare, TimeStopPublicAction.ChildStart,
            TimeStopPublicAction.StartArea, TimeStopPublicAction.StartTarget, TimeStopPublicAction.SpinPlayerStart,
            TimeStopPublicAction.Dodge, TimeStopPublicAction.SuperPunch, TimeStopPublicAction.PrivateStopCue, TimeStopPublicAction.CounterVanish })
            TimeStopScene.Deliver(remote, new TimeStopPublicData { Action = action, Radius = 50f, Duration = 5f, TargetPlayer = 0 });
        TimeStopScene.Frames(30);
        // None of these actions may freeze a body, change the local body state, create a sound or
        // hide the remote rig's renderers.
        Assert.All(UnityEngine.Object.FindObjectsOfType<Rigidbody>(), body => Assert.False(body.isKinematic));
        Assert.Equal(RigManager.BodyState.Standing, scene.LocalRig.bodyState);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioSource>());
        Assert.All(scene.RemoteRig.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));
        // Local spin must still work after the ignored messages.
        scene.StartPropSpin();
        Assert.Contains("SPIN!", TimeStopScene.Notifications);
    }

    [Fact]
    public void WithoutAServerNothingGoesOut()
    {
        // Without a server the spin and homing still run locally, but no message is relayed.
        TimeStopScene scene = TimeStopScene.Start(server: false);
        ThrowAndCallBack(scene);
        Assert.Contains("SPIN!", TimeStopScene.Notifications);
        Assert.False(scene.Prop.useGravity);
        Assert.Empty(MessageRelay.Sent);
    }

    [Fact]
    public void LevelUnloadCancelsTheSpinAndRestoresPropsFlyingHome()
    {
        TimeStopScene scene = TimeStopScene.Start();
        ThrowAndCallBack(scene);
        Hooking.UnloadLevel();
        // Unloading the level during homing restores gravity and drag, and the prop is never
        // caught afterwards.
        Assert.Equal((true, 0f), (scene.Prop.useGravity, scene.Prop.drag));
        TimeStopScene.Frames(120);
        Assert.Null(Player.GetObjectInHand(scene.RightHand));

        scene.StartPropSpin();
        // Unloading during a spin restores the hand collision and gives the prop back to the hand.
        Hooking.UnloadLevel();
        Assert.False(Ignored(scene.Prop, scene.RightHand.GetComponent<Rigidbody>()!));
        Assert.Same(scene.Prop.gameObject, Player.GetObjectInHand(scene.RightHand));
    }

    [Fact]
    public void DeinitializeCancelsTheSpinAndRestoresIgnoredCollisions()
    {
        TimeStopScene scene = TimeStopScene.Start();
        scene.StartPropSpin();
        // Quitting the host during a spin must undo it the same way a level unload does.
        MelonHost.Quit();
        Assert.False(Ignored(scene.Prop, scene.RightHand.GetComponent<Rigidbody>()!));
        Assert.Same(scene.Prop.gameObject, Player.GetObjectInHand(scene.RightHand));
    }
}
