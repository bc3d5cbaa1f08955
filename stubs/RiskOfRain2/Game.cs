// Stand-in for the Risk of Rain 2 game types that the Spin plugin uses: PickupDisplay, Run, Wave and
// the run's Xoroshiro128Plus generator.
using UnityEngine;

namespace RoR2
{
    public struct Wave
    {
        public float amplitude;
        public float frequency;

        public float Evaluate(float t) => amplitude * Mathf.Sin(2f * Mathf.PI * frequency * t);
    }

    /// <summary>
    /// xoroshiro128+, its state filled from the seed by splitmix64.
    /// </summary>
    public class Xoroshiro128Plus
    {
        private ulong _state0, _state1;

        public Xoroshiro128Plus(ulong seed)
        {
            _state0 = SplitMix(ref seed);
            _state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = _state0, s1 = _state1, result = s0 + s1;
                s1 ^= s0;
                _state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
                _state1 = (s1 << 37) | (s1 >> 27);
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));

        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;
    }

    public class Run : MonoBehaviour
    {
        private ulong _seed;

        public static Run instance { get; private set; }

        public Xoroshiro128Plus treasureRng { get; private set; }

        public ulong seed
        {
            get => _seed;
            set
            {
                _seed = value;
                treasureRng = new Xoroshiro128Plus(value);
            }
        }

        private void Awake() => instance = this;
    }

    public class PickupDisplay : MonoBehaviour
    {
        public float spinSpeed = 75f;
        public Wave verticalWave;
        public float localTime;
        public GameObject modelObject;
        public Vector3 localModelPivotPosition;

        public void RebuildModel() => global::On.RoR2.PickupDisplay.CallRebuildModel(this, BuildModel);

        private void Update() => global::On.RoR2.PickupDisplay.CallUpdate(this, Animate);

        /// <summary>
        /// The game's own rebuild: a fresh model under the display, turning and bobbing at the vanilla rates.
        /// </summary>
        private static void BuildModel(PickupDisplay self)
        {
            if (self.modelObject) Destroy(self.modelObject);
            self.modelObject = new GameObject("PickupModel");
            self.modelObject.transform.SetParent(self.transform, false);
            self.localModelPivotPosition = Vector3.zero;
            self.spinSpeed = 75f;
            self.verticalWave = new Wave { amplitude = 0.2f, frequency = 0.25f };
        }

        private static void Animate(PickupDisplay self)
        {
            self.localTime += Time.deltaTime;
            if (!self.modelObject) return;
            self.modelObject.transform.localEulerAngles = new Vector3(0f, self.spinSpeed * self.localTime, 0f);
            self.modelObject.transform.localPosition = self.localModelPivotPosition + Vector3.up * self.verticalWave.Evaluate(self.localTime);
        }
    }
}
