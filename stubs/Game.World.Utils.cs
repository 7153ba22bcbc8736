// Stand-in for the game's small helpers (Utils.DistanceXZ, the string hash StringExtensionMethods.
// GetStableHashCode): the hash is a plain FNV-1a over the string's UTF-16 code units, the same in every
// process, so prefab and item hashes agree between server and clients.
using UnityEngine;

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}
