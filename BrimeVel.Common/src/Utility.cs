using System;

namespace BrimeVel.Common {
    /// <summary>
    /// General utilities and helper methods.
    /// </summary>
    public static class Utility {

        /// <summary>
        /// Determines an optimal initial capacity for a concurrent generic list collection
        /// based on the length of the incoming stream of data.
        /// </summary>
        /// <param name="estimatedLength">
        ///     The estimated number of items expected to be in the capacity.
        /// </param>
        /// <returns>
        ///     The initial collection capacity to specify when instantiating a <see cref="object"/>.
        /// </returns>
        public static int GetInitialCollectionCapacity(int estimatedLength) {
            // Rounds up to the next power of two, so 5 gives 8 and 100 gives 128; an exact power
            // such as 16 stays 16.
            var capacity = (int) Math.Pow(2, Math.Ceiling(Math.Log(estimatedLength, 2)));
            // Values below 4, including the results for 0, 1 and negative lengths, fall back to a
            // floor of 4.
            return capacity < 4 ? 4 : capacity;
        }
    }
}
