/*
 * Each frame this component stores the unscaled frame time in a static 4096-slot buffer and
 * updates a running count, sum and maximum, all static so any code can read them without a
 * reference. Restart zeroes count, sum and maximum but leaves the buffer, since new samples
 * overwrite it from slot zero. Report turns these into average, FPS, 99th percentile and worst
 * frame in milliseconds, and AutoCapture logs it at capture time.
 */
using System;
using UnityEngine;

namespace MySwarm.App
{
    // Mesure des images réelles : percentiles de frame time, pas moyenne de résultats ponctuels.
    public sealed class FrameStats : MonoBehaviour
    {
        private const int Capacity = 4096;

        private static readonly float[] Samples = new float[Capacity];

        private static int _count;

        private static float _sum;

        private static float _max;

        // Repart de zéro pour une nouvelle mesure.
        public static void Restart()
        {
            _count = 0;
            _sum = 0f;
            _max = 0f;
        }

        private void Update()
        {
            var delta = Time.unscaledDeltaTime;
            // After 4096 frames the count, sum and maximum keep growing but no more samples are
            // stored, so the percentile only reflects the first 4096 frames.
            if (_count < Capacity)
            {
                Samples[_count] = delta;
            }

            _count++;
            _sum += delta;
            if (delta > _max)
            {
                _max = delta;
            }
        }

        public static int Frames => _count;

        public static float AverageMs => _count > 0 ? _sum / _count * 1000f : 0f;

        public static float MaxMs => _max * 1000f;

        public static float Percentile99Ms
        {
            get
            {
                var used = Mathf.Min(_count, Capacity);
                if (used == 0)
                {
                    return 0f;
                }

                var times = new float[used];
                Array.Copy(Samples, times, used);
                Array.Sort(times);

                // With 200 samples, floor(198) picks index 198, the second largest; with one
                // sample floor(0.99) is 0, and the clamp keeps the index inside the array.
                return times[Mathf.Clamp(Mathf.FloorToInt(used * 0.99f), 0, used - 1)] * 1000f;
            }
        }

        public static string Report() =>
            $"{_count} images, moyenne {AverageMs:0.00} ms ({(AverageMs > 0f ? 1000f / AverageMs : 0f):0} FPS), 99e centile {Percentile99Ms:0.00} ms, pire {MaxMs:0.00} ms";
    }
}
