// Does the host's part for TimeStopPublic: MelonLoader loads the mod, a LabFusion server runs with the local
// player and one remote player, and the player spins a crate, throws it at an NPC, calls it back, and is lifted
// by a SpinImpactLift from the remote player.
using System;
using System.Linq;
using BoneLib.Notifications;
using LabFusion.Network;
using TimeStopPublic;
using TimeStopPublicExample;
using UnityEngine;

// Each notification is printed as it appears, so the mod's messages show up between the script's
// own lines.
Notifier.Shown += note => Console.WriteLine($"[Notification] {note.Title.Text}: {note.Message.Text}");
// Start is called with its default argument, so a server is running and Remote is set. The local
// player joins first and gets small id 0, and the remote player gets 1.
TimeStopScene scene = TimeStopScene.Start();
Console.WriteLine($"Server running: local player {LabFusion.Player.PlayerIDManager.LocalSmallID}, remote player {scene.Remote.PlayerID.SmallID}");

// The crate is attached to the hand before any input. Grip force stays at 0.5 while B is tapped.
scene.RightHand.AttachObject(scene.Prop.gameObject);
scene.Right.gripForce = .5f;
Console.WriteLine("Right hand holds the crate; pressing right B four times");
// Each tap is one pressed frame followed by 6 released frames, so 4 taps take 28 frames.
scene.TapRightB(4);
Console.WriteLine("Gripping firmly");
scene.Right.gripForce = 1f;
// Ten steps of 6 frames make 60 frames, one second at 1/60 s. The line prints at steps 5 and 10
// (0.5 s and 1.0 s). Angular velocity comes in rad/s and is multiplied by Rad2Deg to give deg/s.
for (int tenth = 1; tenth <= 10; tenth++)
{
    TimeStopScene.Frames(6);
    if (tenth % 5 == 0) Console.WriteLine($"  after {tenth / 10f:F1} s: crate turns at {scene.Prop.angularVelocity.magnitude * Mathf.Rad2Deg:F0} deg/s, held by the hand: {scene.RightHand.m_CurrentAttachedGO?.name ?? "nothing (virtual hold)"}");
}

Console.WriteLine("Letting go");
scene.Right.gripForce = 0f;
TimeStopScene.Frames(1);
Console.WriteLine($"  crate flies at {scene.Prop.velocity} ({scene.Prop.velocity.magnitude:F1} m/s)");
// Steps one frame at a time, for at most 30 frames. It stops as soon as any NPC body moves upward
// at 0.1 m/s or faster.
for (int frame = 0; frame < 30 && scene.NpcBodies.All(body => body.velocity.y < .1f); frame++) TimeStopScene.Frames(1);
foreach (Rigidbody body in scene.NpcBodies) Console.WriteLine($"  NPC {body.name} velocity {body.velocity}");

TimeStopScene.Frames(40);
Console.WriteLine("Gripping again to call the crate back");
scene.Right.gripForce = .8f;
// Waits at most 600 frames (10 s) for the hand to hold something again.
for (int frame = 0; frame < 600 && scene.RightHand.m_CurrentAttachedGO is null; frame++) TimeStopScene.Frames(1);
Console.WriteLine($"  crate is {Vector3.Distance(scene.Prop.position, scene.RightHand.transform.position):F2} m from the hand, gravity {scene.Prop.useGravity}, drag {scene.Prop.drag}");

Console.WriteLine($"Remote player {scene.Remote.PlayerID.SmallID} sends a SpinImpactLift of 3 m");
// TargetPlayer 0 is the local player's small id, so the lift is aimed at the local rig.
TimeStopScene.Deliver(scene.Remote.PlayerID.SmallID, new TimeStopPublicData { Action = TimeStopPublicAction.SpinImpactLift, TargetPlayer = 0, Radius = 3f, Center = Vector3.forward });
Console.WriteLine($"  local feet velocity {scene.LocalRig.physicsRig._feetRb.velocity}");

Console.WriteLine("Messages sent:");
// Only messages this process sent are listed. The SpinImpactLift delivered above came in through
// ReceiveMessage, which does not add to this list.
foreach (SentMessage message in MessageRelay.Sent)
{
    // Decodes the message's bytes back into a TimeStopPublicData with NetReader.
    TimeStopPublicData data = TimeStopScene.Read(message);
    Console.WriteLine($"  {message.Route} from {message.Sender}: {data.Action} at {data.Center} ({message.Data.Length} bytes)");
}
Console.WriteLine($"Right hand holds: {scene.RightHand.m_CurrentAttachedGO?.name ?? "nothing"}");
MelonLoader.MelonHost.Quit();
