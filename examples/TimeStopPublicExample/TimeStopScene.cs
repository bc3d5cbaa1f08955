using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;
using TimeStopPublic;
using UnityEngine;

namespace TimeStopPublicExample;

/// <summary>
/// The host's part for TimeStopPublic: the game's scene (the local rig, a remote player's rig, a prop with a grip
/// and an NPC in front of the player), the mod loaded by MelonLoader, frames and controller input.
/// </summary>
public sealed class TimeStopScene
{
    public static readonly List<string> Notifications = [];

    static TimeStopScene() => Notifier.Shown += note => Notifications.Add(note.Title.Text);

    public required MelonMod Mod { get; init; }
    public required RigManager LocalRig { get; init; }
    public required RigManager RemoteRig { get; init; }
    public required NetworkPlayer Remote { get; init; }
    public required Rigidbody Prop { get; init; }
    public required GameObject Npc { get; init; }

    public Hand RightHand => Player.RightHand;
    public Hand LeftHand => Player.LeftHand;
    public BaseController Right => Player.RightController;
    public BaseController Left => Player.LeftController;
    public Rigidbody[] NpcBodies => Npc.GetComponentsInChildren<Rigidbody>();

    /// <summary>
    /// A fresh game: the level, the mod, and a server with the local player and one remote player when asked.
    /// </summary>
    public static TimeStopScene Start(bool server = true)
    {
        MelonHost.Quit();
        Engine.Reset();
        NetworkHelper.Disconnect();
        ModuleManager.Reset();
        Notifications.Clear();
        RigManager local = BuildRig("Local Rig", Vector3.zero);
        Player.SetLocalRig(local);
        MelonMod mod = MelonHost.Load(typeof(TimeStopPublicMod).Assembly);
        RigManager remoteRig = BuildRig("Remote Rig", new Vector3(2f, 0f, 0f));
        NetworkPlayer remote = server ? JoinServer(local, remoteRig) : null!;

        GameObject crate = Body("Crate", null, local.physicsRig.rightHand.transform.position + new Vector3(0f, 0f, .12f), .1f).gameObject;
        crate.AddComponent<Grip>();
        crate.AddComponent<MarrowEntity>();

        var npc = new GameObject("NPC");
        npc.transform.position = new Vector3(0f, 0f, 3f);
        npc.AddComponent<PuppetMaster>();
        npc.AddComponent<Animator>();
        Body("Pelvis", npc.transform, new Vector3(0f, 1f, 3f), .2f).useGravity = false;
        Body("Head", npc.transform, new Vector3(0f, 1.6f, 3f), .15f).useGravity = false;
        Body("Arm", npc.transform, new Vector3(.3f, 1.3f, 3f), .15f).useGravity = false;
        return new TimeStopScene { Mod = mod, LocalRig = local, RemoteRig = remoteRig, Remote = remote, Prop = crate.GetComponent<Rigidbody>()!, Npc = npc };
    }

    private static NetworkPlayer JoinServer(RigManager local, RigManager remoteRig)
    {
        NetworkHelper.StartServer(local);
        return NetworkHelper.JoinPlayer(remoteRig);
    }

    private static Rigidbody Body(string name, Transform? parent, Vector3 position, float radius)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.position = position;
        part.AddComponent<SphereCollider>().radius = radius;
        return part.AddComponent<Rigidbody>();
    }

    private static RigManager BuildRig(string name, Vector3 position)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        RigManager rig = root.AddComponent<RigManager>();
        var physics = new GameObject("PhysicsRig");
        physics.transform.SetParent(root.transform, false);
        rig.physicsRig = physics.AddComponent<PhysicsRig>();
        rig.physicsRig._feetRb = Body("Feet", physics.transform, position + new Vector3(0f, .15f, 0f), .15f);
        rig.physicsRig.m_head = Body("Head", physics.transform, position + new Vector3(0f, 1.7f, 0f), .12f).transform;
        rig.physicsRig.leftHand = BuildHand("LeftHand", physics.transform, position + new Vector3(-.25f, 1.3f, .35f));
        rig.physicsRig.rightHand = BuildHand("RightHand", physics.transform, position + new Vector3(.25f, 1.3f, .35f));
        foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>()) body.useGravity = false;
        return rig;
    }

    private static Hand BuildHand(string name, Transform parent, Vector3 position)
    {
        Rigidbody body = Body(name, parent, position, .05f);
        Hand hand = body.gameObject.AddComponent<Hand>();
        hand.controller = body.gameObject.AddComponent<BaseController>();
        return hand;
    }

    public static void Frames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
    }

    /// <summary>
    /// Presses right B for one frame, then lets it go for the given frames.
    /// </summary>
    public void TapRightB(int times, int framesBetween = 6)
    {
        for (int i = 0; i < times; i++)
        {
            Right.bButton = true;
            Frames(1);
            Right.bButton = false;
            Frames(framesBetween);
        }
    }

    /// <summary>
    /// Picks the crate up, arms Spin with four right-B taps and grips firmly, so the crate starts to spin.
    /// </summary>
    public void StartPropSpin()
    {
        RightHand.AttachObject(Prop.gameObject);
        Right.gripForce = .5f;
        TapRightB(4);
        Right.gripForce = 1f;
        Frames(1);
    }

    /// <summary>
    /// A message from another player: the data's bytes and the sender go to the registered handler.
    /// </summary>
    public static void Deliver(byte sender, TimeStopPublicData data) =>
        ModuleMessageManager.ReceiveMessage<TimeStopPublicMessage>(sender, NetWriter.Write(data));

    public static TimeStopPublicData Read(SentMessage message) => new NetReader(message.Data).Read<TimeStopPublicData>();
}
