/*
 * Helpers over ModTags, Photon hashtables and Il2Cpp arrays: a flag test, typed reads from a
 * hashtable that report failure instead of throwing, and conversion of managed sequences to Il2Cpp
 * arrays.
 */
using AirframeAPI.Registration;

using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppPhoton.Client;

namespace AirframeAPI.Extensions
{
    public static class AirframeExtensions
    {
        public static bool HasTag(this ModTags tags, ModTags tag) => tags.HasFlag(tag);

        /// <summary>
        /// A missing key and a non-int value both give 0, so a stored 0 cannot be told from
        /// absence.
        /// </summary>
        public static int GetIntOrZero(this PhotonHashtable hashtable, string key) => hashtable.TryUnbox(key, out int value) ? value : 0;

        /// <summary>
        /// False when the key is missing or holds another type.
        /// </summary>
        internal static bool TryUnbox<T>(this PhotonHashtable hashtable, string key, out T value)
        {
            value = default!;
            if (!hashtable.TryGetValue(key, out var rawValue))
            {
                return false;
            }
            try
            {
                // Only InvalidCastException becomes false; any other exception from Unbox passes
                // to the caller.
                value = rawValue.Unbox<T>();
                return true;
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        public static Il2CppReferenceArray<T> ToIl2CppReferenceArray<T>(this IEnumerable<T> items) where T : Il2CppObjectBase => new(items.ToArray());

        /// <summary>
        /// Strings need their own overload because string is not an Il2CppObjectBase and fails the
        /// generic constraint above.
        /// </summary>
        public static Il2CppStringArray ToIl2CppReferenceArray(this IEnumerable<string> items) => new(items.ToArray());
    }
}
