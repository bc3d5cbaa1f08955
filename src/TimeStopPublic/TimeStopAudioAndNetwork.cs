/*
 * Loads sound clips for the mod and carries its ability events between players in a LabFusion
 * session. TimeStopAudio builds an AudioClip from a loose file next to the game or mod, or from a
 * resource embedded in the assembly. It tries AudioImportLib first and falls back to its own WAV
 * parser. TimeStopPublicBridge fills a TimeStopPublicData record and relays it to the other
 * clients. On each receiving client, TimeStopPublicMessage reads the record and hands it to
 * TimeStopPublicMod.Instance, and TimeStopPublicModule registers that handler.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using MelonLoader;
using MelonLoader.Utils;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using BoneLib;
using BoneLib.BoneMenu;

namespace TimeStopPublic;

public static class TimeStopAudio
{
    /// <summary>
    /// Returns null when no bytes are found, the file is shorter than a 44-byte WAV header, there
    /// are no frames or SetData fails. A malformed WAV throws instead, so callers see both
    /// outcomes.
    /// </summary>
    public static AudioClip LoadClip(string fileName, string clipName)
    {
        // AudioImportLib needs a file path, so embedded sounds are first copied to disk; if it
        // throws or returns null, the manual WAV path below runs instead.
        string audioImportPath = ResolveAudioImportPath(fileName);
        if (!string.IsNullOrEmpty(audioImportPath))
        {
            try
            {
                AudioClip audioImportClip = AudioImportLib.API.LoadAudioClip(audioImportPath, true);
                if (audioImportClip != null)
                {
                    audioImportClip.name = clipName;
                    MelonLogger.Msg($"[Spin Audio] AudioImportLib loaded {fileName}.");
                    return audioImportClip;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[Spin Audio] AudioImportLib failed for {fileName}: {ex.Message}");
            }
        }

        byte[] bytes = ReadSoundBytes(fileName);
        if (bytes == null || bytes.Length < 44) return null;

        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream);
        // The RIFF size that follows is skipped; the chunk walk below uses the real stream length.
        if (ReadFourCC(reader) != "RIFF") throw new InvalidDataException($"{fileName} is not a RIFF file.");
        reader.ReadUInt32();
        if (ReadFourCC(reader) != "WAVE") throw new InvalidDataException($"{fileName} is not a WAVE file.");

        ushort format = 0, channels = 0, bits = 0;
        int sampleRate = 0;
        byte[] pcm = null;
        // Walks every chunk until fewer than 8 bytes (id plus size) remain; chunks other than "fmt
        // " and "data" are skipped.
        while (stream.Position + 8 <= stream.Length)
        {
            string id = ReadFourCC(reader);
            int size = reader.ReadInt32();
            // The declared size is checked against what is left, so a truncated chunk throws
            // instead of reading past the end.
            if (size < 0 || stream.Position + size > stream.Length) throw new InvalidDataException($"Invalid {id} chunk in {fileName}.");
            // Odd-sized chunks carry one pad byte, so a 13-byte chunk advances 14 bytes.
            long next = stream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                // Byte rate and block align are read only to reach the bit depth.
                reader.ReadUInt32();
                reader.ReadUInt16();
                bits = reader.ReadUInt16();
            }
            else if (id == "data")
            {
                pcm = reader.ReadBytes(size);
            }
            // Seeking to the computed offset makes the next read correct even if the branch above
            // read less than the chunk, such as a longer fmt chunk.
            stream.Position = Math.Min(next, stream.Length);
        }
        if (pcm == null || channels == 0 || sampleRate <= 0) throw new InvalidDataException($"No playable PCM data in {fileName}.");
        // Format 1 is integer PCM and 3 is IEEE float; any other tag is rejected here.
        if (format != 1 && format != 3) throw new NotSupportedException($"WAV format {format} is not supported for {fileName}.");

        float[] samples = DecodeSamples(pcm, format, bits);
        // Samples are interleaved, so 1000 decoded stereo values give 500 frames.
        int sampleCount = samples.Length / channels;
        if (sampleCount <= 0) return null;
        AudioClip clip = AudioClip.Create(clipName, sampleCount, channels, sampleRate, false);
        // Unity's SetData under Il2Cpp takes an Il2CppStructArray, so the managed array is wrapped
        // first.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> il2cppSamples = new(samples);
        if (!clip.SetData(il2cppSamples, 0))
        {
            UnityEngine.Object.Destroy(clip);
            return null;
        }
        // Keeps the clip from being freed by Unity's unused-asset cleanup while the mod still
        // holds it.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>
    /// A loose file wins; otherwise the embedded resource is written to a SpinAudioCache folder in
    /// MelonLoader's UserData and that path is returned. Returns null when neither exists.
    /// </summary>
    private static string ResolveAudioImportPath(string fileName)
    {
        string loosePath = FindLooseSoundPath(fileName);
        if (!string.IsNullOrEmpty(loosePath)) return loosePath;

        byte[] embeddedBytes = ReadEmbeddedSoundBytes(fileName);
        if (embeddedBytes == null || embeddedBytes.Length == 0) return null;

        string cacheDir = Path.Combine(MelonEnvironment.UserDataDirectory, "SpinAudioCache");
        Directory.CreateDirectory(cacheDir);
        string cachedPath = Path.Combine(cacheDir, Path.GetFileName(fileName));
        FileInfo info = new(cachedPath);
        // A cached copy is rewritten only when it is missing or its length differs from the
        // resource.
        if (!info.Exists || info.Length != embeddedBytes.Length)
        {
            File.WriteAllBytes(cachedPath, embeddedBytes);
        }
        return cachedPath;
    }

    /// <summary>
    /// Same lookup order as ResolveAudioImportPath, but it returns bytes and writes no cache file.
    /// </summary>
    private static byte[] ReadSoundBytes(string fileName)
    {
        string loosePath = FindLooseSoundPath(fileName);
        if (!string.IsNullOrEmpty(loosePath)) return File.ReadAllBytes(loosePath);

        return ReadEmbeddedSoundBytes(fileName);
    }

    /// <summary>
    /// Checks four TimeStopMod folders in order and returns the first that holds the file: under
    /// the working directory, the app base, the folder above the assembly and the assembly's own
    /// folder.
    /// </summary>
    private static string FindLooseSoundPath(string fileName)
    {
        string assemblyDir = Path.GetDirectoryName(typeof(TimeStopAudio).Assembly.Location);
        // When the assembly location is empty, the last two entries are empty strings, and the
        // loop skips them.
        string[] candidates =
        {
            Path.Combine(Directory.GetCurrentDirectory(), "TimeStopMod", fileName),
            Path.Combine(AppContext.BaseDirectory, "TimeStopMod", fileName),
            string.IsNullOrEmpty(assemblyDir) ? string.Empty : Path.GetFullPath(Path.Combine(assemblyDir, "..", "TimeStopMod", fileName)),
            string.IsNullOrEmpty(assemblyDir) ? string.Empty : Path.Combine(assemblyDir, "TimeStopMod", fileName)
        };
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static byte[] ReadEmbeddedSoundBytes(string fileName)
    {
        var assembly = typeof(TimeStopAudio).Assembly;
        string resourceName = null;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            // Manifest names are namespace-qualified, so a resource such as "X.Sounds.stop.wav"
            // matches "stop.wav"; the first match wins, and case is ignored.
            if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
            {
                resourceName = name;
                break;
            }
        }
        if (resourceName == null) return null;

        using Stream resource = assembly.GetManifestResourceStream(resourceName);
        if (resource == null) return null;
        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// At the end of the stream fewer than 4 bytes come back, so the string is shorter and matches
    /// no chunk id.
    /// </summary>
    private static string ReadFourCC(BinaryReader reader)
    {
        return Encoding.ASCII.GetString(reader.ReadBytes(4));
    }

    /// <summary>
    /// Converts little-endian PCM to floats in about -1 to 1, one value per sample across all
    /// channels. Trailing bytes that do not fill a whole sample are dropped by the integer
    /// division.
    /// </summary>
    private static float[] DecodeSamples(byte[] pcm, ushort format, ushort bits)
    {
        // Math.Max keeps the step at least 1 when bits is under 8, so that case reaches the throw
        // below and does not divide by zero.
        int bytesPerSample = Math.Max(1, bits / 8);
        int count = pcm.Length / bytesPerSample;
        float[] data = new float[count];
        int output = 0, input = 0;
        while (output < count)
        {
            // 8-bit PCM is unsigned around 128: a byte of 0 gives -1, 128 gives 0 and 255 gives
            // about 0.992.
            if (format == 3 && bits == 32) data[output] = BitConverter.ToSingle(pcm, input);
            else if (bits == 8) data[output] = (pcm[input] - 128) / 128f;
            else if (bits == 16) data[output] = BitConverter.ToInt16(pcm, input) / 32768f;
            else if (bits == 24)
            {
                // Builds the 24-bit value from three bytes, low byte first.
                int value = pcm[input] | (pcm[input + 1] << 8) | (pcm[input + 2] << 16);
                // Sign extension: bytes 00 00 80 give 0x800000, which becomes -8388608 and then
                // -1.0 after the division.
                if ((value & 0x800000) != 0) value |= unchecked((int)0xff000000);
                data[output] = value / 8388608f;
            }
            else if (bits == 32) data[output] = BitConverter.ToInt32(pcm, input) / 2147483648f;
            else throw new NotSupportedException($"Unsupported PCM bit depth: {bits}.");
            output++;
            input += bytesPerSample;
        }
        return data;
    }
}

/// <summary>
/// Wire record shared by every action. Several actions reuse fields for other meanings, for example
/// SuperPunch puts a direction in Center and a launch speed in Radius.
/// </summary>
public sealed class TimeStopPublicData : LabFusion.Network.Serialization.INetSerializable
{
    public TimeStopPublicAction Action;
    public Vector3 Center;
    public float Radius;
    public float Duration;
    public byte TargetPlayer;
    public float MoveDuration;
    public byte Initiator;

    /// <summary>
    /// Fixed size reported to the serializer. Center (12 bytes), the three floats (12) and the two
    /// bytes (2) add up to 26, so it must be changed with any field change.
    /// </summary>
    public int? GetSize() => 27;

    /// <summary>
    /// The same method writes and reads, so the field order here is the wire order on both ends.
    /// </summary>
    public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
    {
        serializer.SerializeValue(ref Action, LabFusion.Network.Serialization.Precision.None);
        serializer.SerializeValue(ref Center);
        serializer.SerializeValue(ref Radius);
        serializer.SerializeValue(ref Duration);
        serializer.SerializeValue(ref TargetPlayer);
        serializer.SerializeValue(ref MoveDuration);
        serializer.SerializeValue(ref Initiator);
    }
}

public sealed class TimeStopPublicMessage : ModuleMessageHandler
{
    /// <summary>
    /// Drops messages with no known sender and any ChildRequest, then forwards the rest. If no mod
    /// instance exists, the message is ignored.
    /// </summary>
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        if (!received.Sender.HasValue) return;
        TimeStopPublicData data = received.ReadData<TimeStopPublicData>();
        if (data.Action == TimeStopPublicAction.ChildRequest) return;
        TimeStopPublicMod.Instance?.Receive(received.Sender.Value, data);
    }
}

public sealed class TimeStopPublicModule : Module
{
    public override string Name => "Spin";
    public override string Author => "Meldevel";
    public override Version Version => new(1, 6, 6);
    public override ConsoleColor Color => ConsoleColor.Cyan;
    /// <summary>
    /// The type check keeps a repeated registration from adding a second handler.
    /// </summary>
    protected override void OnModuleRegistered()
    {
        if (ModuleMessageManager.GetHandlerByType(typeof(TimeStopPublicMessage)) == null)
        {
            ModuleMessageManager.RegisterHandler<TimeStopPublicMessage>();
        }
    }
}

/// <summary>
/// Static entry points for the ability code: local effect calls plus one sender per action.
/// </summary>
internal static class TimeStopPublicBridge
{
    /// <summary>
    /// Byte sentinel for "no player" in TargetPlayer.
    /// </summary>
    public const byte NoTarget = 255;

    // Only an active ability owner announces world effects.
    public static void RegisterPrivateAbilityOwner()
    {
        TimeStopPublicMod.RegisterPrivateAbilityOwner();
    }

    public static void SetPrivateOwnerTimeStopped(bool stopped)
    {
        TimeStopPublicMod.SetPrivateOwnerTimeStopped(stopped);
    }

    /// <summary>
    /// MoveDuration carries the wave travel time; Duration stays 0.
    /// </summary>
    public static void SendAreaStart(Vector3 center, float radius, float waveTravelDuration)
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.StartArea, Center = center,
            Radius = radius, MoveDuration = waveTravelDuration,
            TargetPlayer = NoTarget
        });
    }

    /// <summary>
    /// Local only: spawns the wave at the player's head and sends nothing. The travel time is
    /// passed twice.
    /// </summary>
    public static void ShowLocalWave(Vector3 center, float radius, float waveTravelDuration)
    {
        TimeStopPublicMod.Instance?.SpawnRadiusWave(center, radius,
            Player.Head, waveTravelDuration, waveTravelDuration);
    }

    /// <summary>
    /// False whenever no mod instance exists.
    /// </summary>
    public static bool HasForeignActiveTimeStop =>
        TimeStopPublicMod.Instance != null && TimeStopPublicMod.Instance.HasActiveAreaStop;

    public static bool HasRunningTimeStop =>
        TimeStopPublicMod.Instance != null && TimeStopPublicMod.Instance.HasRunningAreaStop;

    public static void SendTargetStart(byte targetPlayer)
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.StartTarget,
            TargetPlayer = targetPlayer
        });
    }

    public static void SendEnd()
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.End,
            TargetPlayer = NoTarget
        });
    }

    /// <summary>
    /// Duration is the freeze time and MoveDuration the dodge movement time.
    /// </summary>
    public static void SendDodge(byte targetPlayer, float freezeDuration, float moveDuration)
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.Dodge, TargetPlayer = targetPlayer,
            Duration = freezeDuration, MoveDuration = moveDuration
        });
    }

    public static void SendCounterGhost(byte targetPlayer, float duration)
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.CounterGhost,
            TargetPlayer = targetPlayer, Duration = duration
        });
    }

    public static void SendCounterVanish(float duration)
    {
        Send(new TimeStopPublicData
        {
            Action = TimeStopPublicAction.CounterVanish,
            TargetPlayer = NoTarget, Duration = duration
        });
    }

    /// <summary>
    /// Gate for most senders: nothing leaves unless this client registered as the ability owner and
    /// a server is running. The route excludes the sender, so local effects must be run separately.
    /// </summary>
    private static void Send(TimeStopPublicData data)
    {
        if (!TimeStopPublicMod.PrivateAbilityOwner || !NetworkInfo.HasServer) return;
        MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
            CommonMessageRoutes.ReliableToOtherClients);
    }

    public static void RequestChildTimeStop(Vector3 center, float radius, float duration) { }

    /// <summary>
    /// Unlike Send, this skips the ability-owner check and needs only a server.
    /// </summary>
    internal static void BroadcastChildStart(TimeStopPublicData data)
    {
        if (!NetworkInfo.HasServer) return;
        MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
            CommonMessageRoutes.ReliableToOtherClients);
    }

    internal static void BroadcastChildPrepare(TimeStopPublicData data)
    {
        if (!NetworkInfo.HasServer) return;
        MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
            CommonMessageRoutes.ReliableToOtherClients);
    }

    internal static void SendChildDenied(byte target)
    {
        if (!NetworkInfo.HasServer) return;
        // Needs a server here and, through Send, the ability-owner flag too.
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.ChildDenied,
            TargetPlayer = target });
    }

    public static void SendSuperPunch(byte target, Vector3 direction,
        float freezeDuration, float launchSpeed)
    {
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SuperPunch,
            TargetPlayer = target, Center = direction, Duration = freezeDuration,
            Radius = launchSpeed });
    }

    public static void SendSuperPunchGlow(bool active)
    {
        // Booleans travel in Duration as 1 or 0.
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SuperPunchGlow,
            TargetPlayer = NoTarget, Duration = active ? 1f : 0f });
    }

    public static void SendPrivateStopCue(Vector3 position)
    {
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivateStopCue,
            Center = position, TargetPlayer = NoTarget });
    }

    public static void SendPrivateResumeCue(Vector3 position, bool useZero)
    {
        // Duration 1 means useZero was set, 0 means it was not.
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivateResumeCue,
            Center = position, TargetPlayer = NoTarget,
            Duration = useZero ? 1f : 0f });
    }

    public static void SendSpinPlayerStart(byte targetPlayer, Vector3 handPosition)
    {
        // Duration is fixed at 16 for every spin start.
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SpinPlayerStart,
            TargetPlayer = targetPlayer, Center = handPosition, Duration = 16f });
    }

    public static void SendSpinPlayerUpdate(byte targetPlayer, Vector3 handPosition)
    {
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SpinPlayerUpdate,
            TargetPlayer = targetPlayer, Center = handPosition });
    }

    public static void SendSpinPlayerEnd(byte targetPlayer, Vector3 launchVelocity)
    {
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SpinPlayerEnd,
            TargetPlayer = targetPlayer, Center = launchVelocity });
    }

    /// <summary>
    /// The glow is applied locally first, because the relay does not reach the sender.
    /// </summary>
    public static void SetSpinGlow(bool active)
    {
        TimeStopPublicMod.Instance?.SetLocalSpinGlow(active);
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.SpinGlow,
            TargetPlayer = NoTarget, Duration = active ? 1f : 0f });
    }

    public static void PlayAndBroadcastSpinStart(Vector3 position)
    { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinStartCue, position, null); }

    public static void PlayAndBroadcastSpinFlying(Rigidbody body)
    { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinFlyingCue,
        body != null ? body.worldCenterOfMass : Vector3.zero, body); }

    public static void PlayAndBroadcastSpinHoming(Rigidbody body)
    { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinHomingCue,
        body != null ? body.worldCenterOfMass : Vector3.zero, body); }

    public static void SendSpinImpactLift(byte targetPlayer, float height,
        Vector3 direction)
    {
        // Radius holds the lift height and Center the direction; it goes through SendPublicSpin,
        // so the owner check does not apply.
        SendPublicSpin(new TimeStopPublicData { Action =
            TimeStopPublicAction.SpinImpactLift, TargetPlayer = targetPlayer,
            Radius = height, Center = direction });
    }

    /// <summary>
    /// The cue is parented to the body, or to the right hand for the start cue when that hand
    /// exists. It plays locally, then is broadcast.
    /// </summary>
    private static void PlayAndBroadcastSpinCue(TimeStopPublicAction action,
        Vector3 position, Rigidbody body)
    {
        Transform parent = body != null ? body.transform : null;
        if (action == TimeStopPublicAction.SpinStartCue && Player.RightHand != null)
            parent = Player.RightHand.transform;
        TimeStopPublicMod.Instance?.PlaySpinCue(action, position, parent);
        SendPublicSpin(new TimeStopPublicData { Action = action, Center = position,
            TargetPlayer = NoTarget });
    }

    private static void SendPublicSpin(TimeStopPublicData data)
    {
        // Needs a server but not the owner flag. Only the impact lift and the three spin cues
        // pass; every other action is dropped.
        if (!NetworkInfo.HasServer || (data.Action !=
            TimeStopPublicAction.SpinImpactLift && data.Action !=
            TimeStopPublicAction.SpinStartCue && data.Action !=
            TimeStopPublicAction.SpinFlyingCue && data.Action !=
            TimeStopPublicAction.SpinHomingCue)) return;
        MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
            CommonMessageRoutes.ReliableToOtherClients);
    }

    /// <summary>
    /// Spawns the clone locally, then broadcasts it only if this client is the ability owner.
    /// </summary>
    public static void SendDodgeAttackerClone(byte attackerPlayer, Vector3 targetHeadPosition)
    {
        TimeStopPublicMod.Instance?.SpawnDodgeAttackerClone(attackerPlayer, targetHeadPosition);
        Send(new TimeStopPublicData { Action = TimeStopPublicAction.DodgeAttackerClone,
            TargetPlayer = attackerPlayer, Center = targetHeadPosition });
    }
}
