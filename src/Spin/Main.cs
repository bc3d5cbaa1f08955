/*
 * Pickup displays spin on all three axes and bob up and down with randomly drawn speeds and waves,
 * driven by eight config values. Awake binds the config entries and hooks the game's PickupDisplay
 * RebuildModel and Update methods. RebuildModel keeps the game's setup but, during a run, redraws
 * spinSpeed and verticalWave from the plugin's own generator. Update then animates the model every
 * frame from those fields, deriving X and Z rotation by scaling spinSpeed with the static config
 * multipliers.
 */
using System;
using System.Linq;
using UnityEngine;
using RoR2;
using BepInEx;
using BepInEx.Configuration;
namespace Spin
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Joined at compile time from author and name, giving "VELREZO.Spin".
        /// </summary>
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "VELREZO";
        public const string PluginName = "Spin";
        public const string PluginVersion = "1.0.2";
        public static ConfigEntry<float> xSpinScale { get; private set; }
        public static ConfigEntry<float> ySpinSpeedMin { get; private set; }
        public static ConfigEntry<float> ySpinSpeedMax { get; private set; }
        public static ConfigEntry<float> zSpinScale { get; private set; }
        public static ConfigEntry<float> waveAmplitudeMin { get; private set; }
        public static ConfigEntry<float> waveAmplitudeMax { get; private set; }
        public static ConfigEntry<float> waveFrequencyMin { get; private set; }
        public static ConfigEntry<float> waveFrequencyMax { get; private set; }
        /// <summary>
        /// Seeded from the current UTC tick count, so the drawn speeds and waves differ between
        /// sessions.
        /// </summary>
        private readonly Xoroshiro128Plus spinRng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
        public void Awake()
        {
            // X speed is the drawn Y speed times this value: with the defaults, a Y speed of 400
            // gives 100 degrees per second on X.
            xSpinScale = Config.Bind<float>("Speeeen", "X Axis Spin Multiplier", 0.25f, "Multiplied from Y Axis Minimum Spin Speed and Y Axis Maximum Spin Speed. Vanilla is 0");
            ySpinSpeedMin = Config.Bind<float>("Speeeen", "Y Axis Minimum Spin Speed", 300f, "Degrees Per Second. Random value between Min and Max. Vanilla is 75");
            ySpinSpeedMax = Config.Bind<float>("Speeeen", "Y Axis Maximum Spin Speed", 600f, "Degrees Per Second. Random value between Min and Max. Vanilla is 75");
            zSpinScale = Config.Bind<float>("Speeeen", "Z Axis Spin Multiplier", 0.25f, "Multiplied from Y Axis Minimum Spin Speed and Y Axis Maximum Spin Speed. Vanilla is 0");
            waveAmplitudeMin = Config.Bind<float>("Waaaave", "Wave Amplitude Minimum", 0.7f, "Random value between Min and Max. Vanilla is 0.2");
            waveAmplitudeMax = Config.Bind<float>("Waaaave", "Wave Amplitude Maximum", 1.5f, "Random value between Min and Max. Vanilla is 0.2");
            waveFrequencyMin = Config.Bind<float>("Waaaave", "Wave Frequency Minimum", 0.4f, "Random value between Min and Max. Vanilla is 0.25");
            waveFrequencyMax = Config.Bind<float>("Waaaave", "Wave Frequency Maximum", 0.8f, "Random value between Min and Max. Vanilla is 0.25");
            // Both hooks stay attached for the plugin's lifetime and affect every PickupDisplay.
            On.RoR2.PickupDisplay.RebuildModel += PickupDisplay_RebuildModel;
            On.RoR2.PickupDisplay.Update += PickupDisplay_Update;
        }
        /// <summary>
        /// orig is never called, so this body is the entire per-frame behaviour.
        /// </summary>
        private void PickupDisplay_Update(On.RoR2.PickupDisplay.orig_Update orig, PickupDisplay self)
        {
            // localTime only grows, and both the rotation and the bob are computed from it.
            self.localTime += Time.deltaTime;
            if (self.modelObject)
            {
                Transform transform = self.modelObject.transform;
                Vector3 localEulerAngles = transform.localEulerAngles;
                // Angles are set from total elapsed time, not added per frame: at spinSpeed 400
                // and localTime 2, y is 800, which is the same rotation as 80 degrees.
                localEulerAngles.y = self.spinSpeed * self.localTime;
                // With scale 0.25 and the same numbers, x is 200.
                localEulerAngles.x = (self.spinSpeed * xSpinScale.Value) * self.localTime;
                localEulerAngles.z = (self.spinSpeed * zSpinScale.Value) * self.localTime;
                transform.localEulerAngles = localEulerAngles;
                // The model bobs above its pivot by the verticalWave set in RebuildModel.
                transform.localPosition = self.localModelPivotPosition + Vector3.up * self.verticalWave.Evaluate(self.localTime);
            }
        }
        private void PickupDisplay_RebuildModel(On.RoR2.PickupDisplay.orig_RebuildModel orig, PickupDisplay self)
        {
            // orig runs first so the model and default values exist before they are overridden.
            orig(self);
            // Outside a run the values from orig are kept.
            if (Run.instance)
            {
                // Draws come from the plugin's own generator, so the run's treasureRng and the drops
                // it decides are left untouched.
                self.spinSpeed = spinRng.RangeFloat(ySpinSpeedMin.Value, ySpinSpeedMax.Value);
                self.verticalWave = new Wave
                {
                    amplitude = spinRng.RangeFloat(waveAmplitudeMin.Value, waveAmplitudeMax.Value),
                    frequency = spinRng.RangeFloat(waveFrequencyMin.Value, waveFrequencyMax.Value)
                };
            }
        }
    }
}
