// Does the host's part for the Spin plugin: BepInEx loads it, a run starts, two pickups are rebuilt and
// shown for 60 frames, then one is rebuilt with no run.
using System;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

// Plugins are loaded before anything is printed, because the next two lines read Spin.Main's
// settings entries.
Chainloader.LoadPlugins(typeof(Spin.Main).Assembly);
Console.WriteLine($"Loaded {Spin.Main.PluginGUID} {Spin.Main.PluginVersion}; settings in {Path.Combine(BepInEx.Paths.ConfigPath, Spin.Main.PluginGUID + ".cfg")}");
Console.WriteLine($"Y speed {Spin.Main.ySpinSpeedMin.Value}-{Spin.Main.ySpinSpeedMax.Value}, X x{Spin.Main.xSpinScale.Value}, Z x{Spin.Main.zSpinScale.Value}, " +
    $"amplitude {Spin.Main.waveAmplitudeMin.Value}-{Spin.Main.waveAmplitudeMax.Value}, frequency {Spin.Main.waveFrequencyMin.Value}-{Spin.Main.waveFrequencyMax.Value}");

// The Run exists while both pickups are first rebuilt. It is destroyed before the last rebuild, so
// the output compares a pickup built with a run and one built without.
Run run = new GameObject("Run").AddComponent<Run>();
Console.WriteLine("Run started");
PickupDisplay[] pickups = [new GameObject("Pickup A").AddComponent<PickupDisplay>(), new GameObject("Pickup B").AddComponent<PickupDisplay>()];
foreach (PickupDisplay pickup in pickups) pickup.RebuildModel();
// 60 frames of 1/60 s each step one second of game time, so the pickups spin and bob before their
// state is printed.
for (int frame = 0; frame < 60; frame++) Engine.Frame(1f / 60f);
foreach (PickupDisplay pickup in pickups) Print(pickup);

UnityEngine.Object.Destroy(run.gameObject);
// Unity carries out Destroy at the end of a frame, so one frame is stepped here before Pickup A is
// rebuilt without a run.
Engine.Frame(1f / 60f);
Console.WriteLine("Run ended; rebuilding Pickup A with no run");
pickups[0].RebuildModel();
Print(pickups[0]);

// Prints the spin speed with two decimals, the wave values with three, and the model's local
// rotation and position as they are after the frames run.
static void Print(PickupDisplay pickup) => Console.WriteLine(
    $"{pickup.name}: spinSpeed {pickup.spinSpeed:F2}, wave amplitude {pickup.verticalWave.amplitude:F3}, frequency {pickup.verticalWave.frequency:F3}, " +
    $"localEulerAngles {pickup.modelObject.transform.localEulerAngles}, localPosition {pickup.modelObject.transform.localPosition}");
