/*
 * Looks up mesh vertex positions for a list of indices and returns them in list order, or logs and
 * returns null when any index is out of range.
 */
using UnityEngine;

public static class AvatarBuilder
{
    public static Vector3[] GetFeaturePosition(Mesh mesh, int[] posIdx)
    {
        Vector3[] posAll = new Vector3[posIdx.Length];
        Vector3[] vertices = mesh.vertices;
        int vertexCount = mesh.vertexCount;
        for (int i = 0; i < posIdx.Length; i++)
        {
            int idx = posIdx[i];
            // Negative indices fail too, and positions already collected are discarded when one
            // index fails.
            if (idx >= 0 && idx < vertexCount)
            {
                posAll[i] = vertices[idx];
            }
            else
            {
                DebugE.LogErrorFormat("GetFeaturePosition Error! posIdx[{0}]={1} is out of boundary! vertnum={2}", i, idx, vertexCount);
                return null;
            }
        }
        return posAll;
    }
}
