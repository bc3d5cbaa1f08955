/*
 * Tests a plugin that replaces the pickup display's spin speed and bobbing wave with values drawn
 * from its eight config settings, and turns the model on three axes each frame. Each test starts
 * from a fresh engine and a fresh config folder. It loads the plugin through the chainloader and
 * builds a pickup with or without a seeded Run. Then it checks the drawn values, the written
 * config file or the model's transform after stepping frames. Test parallelization is off for the
 * whole assembly because the engine, the config paths and the plugin's bound settings are static.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class SpinTests : IDisposable
{
    private readonly string _configFile;

    public SpinTests()
    {
        // Reset comes first so no objects or Run from an earlier test survive. The unique root
        // under the temp folder gives each test an empty config folder, which Dispose deletes with
        // everything in it.
        Engine.Reset();
        BepInEx.Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "spin-tests-" + Guid.NewGuid().ToString("N"));
        _configFile = Path.Combine(BepInEx.Paths.ConfigPath, Spin.Main.PluginGUID + ".cfg");
    }

    public void Dispose() => Directory.Delete(BepInEx.Paths.BepInExRootPath, true);

    private static void Load() => Chainloader.LoadPlugins(typeof(Spin.Main).Assembly);

    /// <summary>
    /// A seed creates a Run first so the rebuild can draw from it. Null skips the Run entirely,
    /// which is the no-run case tested below.
    /// </summary>
    private static PickupDisplay Rebuilt(ulong? seed)
    {
        if (seed is ulong value) new GameObject("Run").AddComponent<Run>().seed = value;
        PickupDisplay pickup = new GameObject("Pickup").AddComponent<PickupDisplay>();
        pickup.RebuildModel();
        return pickup;
    }

    [Fact]
    public void LoadBindsTheEightSettingsWithDefaultsAndWritesTheConfigFile()
    {
        Load();
        Assert.Equal(300f, Spin.Main.ySpinSpeedMin.Value);
        Assert.Equal(0.8f, Spin.Main.waveFrequencyMax.Value);
        string text = File.ReadAllText(_configFile);
        Assert.Contains("[Speeeen]", text);
        Assert.Contains("[Waaaave]", text);
        // Each bound entry writes one "# Default value" line, so eight occurrences means exactly
        // eight settings.
        Assert.Equal(8, text.Split("# Default value").Length - 1);
    }

    [Fact]
    public void LoadUsesAStoredValue()
    {
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(_configFile, "[Speeeen]\nY Axis Minimum Spin Speed = 10\nY Axis Maximum Spin Speed = 20\n");
        Load();
        Assert.Equal(10f, Spin.Main.ySpinSpeedMin.Value);
        // The stored maximum of 20 must survive the rewrite of the file on load, and the drawn
        // speed must then fall within 10 to 20.
        Assert.Contains("Y Axis Maximum Spin Speed = 20", File.ReadAllText(_configFile));
        float speed = Rebuilt(5).spinSpeed;
        Assert.InRange(speed, 10f, 20f);
    }

    [Fact]
    public void RebuildDrawsBetweenTheSettingsAndLeavesTheRunsTreasureRngAlone()
    {
        Load();
        PickupDisplay pickup = Rebuilt(42);
        Assert.InRange(pickup.spinSpeed, 300f, 600f);
        Assert.InRange(pickup.verticalWave.amplitude, 0.7f, 1.5f);
        Assert.InRange(pickup.verticalWave.frequency, 0.4f, 0.8f);
        // The run's treasure RNG must yield the same next value as a fresh generator with seed 42,
        // so the rebuild drew nothing from it. Seed 43 must give a different speed.
        Assert.Equal(new Xoroshiro128Plus(42).nextUlong, Run.instance.treasureRng.nextUlong);
        Assert.NotEqual(pickup.spinSpeed, Rebuilt(43).spinSpeed);
    }

    [Fact]
    public void RebuildWithNoRunKeepsTheGamesValues()
    {
        Load();
        PickupDisplay pickup = Rebuilt(null);
        // With no Run the plugin must leave the game's own 75, 0.2 and 0.25 in place.
        Assert.Equal(75f, pickup.spinSpeed);
        Assert.Equal(0.2f, pickup.verticalWave.amplitude);
        Assert.Equal(0.25f, pickup.verticalWave.frequency);
    }

    [Fact]
    public void EachFrameTurnsTheModelOnThreeAxesFromLocalTimeAndBobsItAboveItsPivot()
    {
        Load();
        PickupDisplay pickup = Rebuilt(7);
        pickup.localModelPivotPosition = new Vector3(0f, 0.3f, 0f);
        // Thirty frames of 0.01 seconds bring local time to 0.3.
        for (int frame = 0; frame < 30; frame++) Engine.Frame(0.01f);
        float t = pickup.localTime, speed = pickup.spinSpeed;
        Assert.Equal(0.3f, t, 4);
        // X and Z turn at a quarter of the Y speed. With speed 400 and t 0.3, that is Euler (30,
        // 120, 30).
        Quaternion expected = Quaternion.Euler(speed * 0.25f * t, speed * t, speed * 0.25f * t);
        Assert.True(Quaternion.Angle(expected, pickup.modelObject.transform.localRotation) < 0.01f);
        float wave = pickup.verticalWave.Evaluate(t);
        Assert.NotEqual(0f, wave);
        Assert.Equal(new Vector3(0f, 0.3f + wave, 0f), pickup.modelObject.transform.localPosition);
    }

    [Fact]
    public void AMultiplierOfZeroKeepsThatAxisStill()
    {
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(_configFile, "[Speeeen]\nX Axis Spin Multiplier = 0\n");
        Load();
        PickupDisplay pickup = Rebuilt(7);
        for (int frame = 0; frame < 10; frame++) Engine.Frame(0.01f);
        Vector3 angles = pickup.modelObject.transform.localEulerAngles;
        Assert.Equal(0f, angles.x, 3);
        // Only X is zeroed, so Z still turns at the default quarter rate.
        Assert.Equal(pickup.spinSpeed * 0.25f * pickup.localTime, angles.z, 2);
    }
}
