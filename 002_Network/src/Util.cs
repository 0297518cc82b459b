using System.IO;
using BraneRex.IO;
using UnityEngine;

/// <summary>
/// Shared helpers of the P2A and mesh code.
/// </summary>
public static class Util
{
    public static readonly WaitForEndOfFrame _endOfFrame = new WaitForEndOfFrame();

    /// <summary>
    /// Writes the bytes to dir/name, creating dir when missing.
    /// </summary>
    public static void SaveBytesFile(byte[] bytes, string dir, string name)
    {
        bytes.Write(Path.Combine(dir, name));
    }
}
