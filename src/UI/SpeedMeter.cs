using System.Collections.Generic;

namespace Launcher.UI
{
    /// <summary>
    /// Bytes per second over a sliding window of (time, total bytes) samples.
    /// </summary>
    internal sealed class SpeedMeter
    {
        private readonly double windowSeconds;
        private readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
        private KeyValuePair<double, long> last;

        public SpeedMeter(double windowSeconds)
        {
            this.windowSeconds = windowSeconds;
        }

        public void Reset()
        {
            samples.Clear();
        }

        public double Add(double nowSeconds, long totalBytes)
        {
            // A total that went down (bytes taken back after a failed hash) restarts the window,
            // so the speed never turns negative.
            if (samples.Count > 0 && totalBytes < last.Value) samples.Clear();
            last = new KeyValuePair<double, long>(nowSeconds, totalBytes);
            samples.Enqueue(last);
            while (samples.Peek().Key < nowSeconds - windowSeconds) samples.Dequeue();
            var first = samples.Peek();
            var span = nowSeconds - first.Key;
            return span > 0 ? (totalBytes - first.Value) / span : 0d;
        }
    }
}
