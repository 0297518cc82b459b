/*
 * Serializable containers for vectors and mesh vertex data, using public float fields, plus a Mesh
 * extension that builds a new Mesh from copies of another mesh's data. MeshCopy clones each
 * attribute array and copies the bounds, then reapplies each submesh's indices and topology.
 */
using UnityEngine;
using System;

/// <summary>
/// Holds positions, normals and tangents as serializable vectors.
/// </summary>
[Serializable]
public class SerializableMesh
{
    public SerializableVector3[] vertices;
    public SerializableVector3[] normals;
    public SerializableVector4[] tangents;
}

[Serializable]
public class SerializableVector3
{
    public float x;
    public float y;
    public float z;
    public SerializableVector3()
    {

    }
    /// <summary>
    /// Copies the components by value, so later changes to the source vector do not affect this
    /// object.
    /// </summary>
    public SerializableVector3(Vector3 vector)
    {
        this.x = vector.x;
        this.y = vector.y;
        this.z = vector.z;
    }
}

[Serializable]
public class SerializableVector4
{
    public float x;
    public float y;
    public float z;
    public float w;
    public SerializableVector4()
    {

    }
    public SerializableVector4(Vector4 vector)
    {
        this.x = vector.x;
        this.y = vector.y;
        this.z = vector.z;
        this.w = vector.w;
    }
}
public static class MeshE
{
	public static Mesh MeshCopy(this Mesh sharedMesh)
	{
		// In the initializer, indexFormat is set before the vertices so meshes with more vertices
		// than 16-bit indices can address still accept them. Vertices are also set before
		// triangles, because triangle indices must refer to vertices that already exist.
		Mesh mesh = new Mesh
		{
			indexFormat = sharedMesh.indexFormat,
			vertices = (Vector3[])sharedMesh.vertices.Clone(),
			normals = (Vector3[])sharedMesh.normals.Clone(),
			tangents = (Vector4[])sharedMesh.tangents.Clone(),
			uv = (Vector2[])sharedMesh.uv.Clone(),
			uv2 = (Vector2[])sharedMesh.uv2.Clone(),
			uv3 = (Vector2[])sharedMesh.uv3.Clone(),
			uv4 = (Vector2[])sharedMesh.uv4.Clone(),
			uv5 = (Vector2[])sharedMesh.uv5.Clone(),
			uv6 = (Vector2[])sharedMesh.uv6.Clone(),
			uv7 = (Vector2[])sharedMesh.uv7.Clone(),
			uv8 = (Vector2[])sharedMesh.uv8.Clone(),
			colors = (Color[])sharedMesh.colors.Clone(),
			colors32 = (Color32[])sharedMesh.colors32.Clone(),
			triangles = (int[])sharedMesh.triangles.Clone(),
			boneWeights = (BoneWeight[])sharedMesh.boneWeights.Clone(),
			bindposes = (Matrix4x4[])sharedMesh.bindposes.Clone(),
			bounds = new Bounds(sharedMesh.bounds.center, sharedMesh.bounds.size),
		};
		// Rebuilds each submesh after the triangles assignment, keeping each one's topology. The
		// false argument skips recalculating bounds, so the copied bounds stay in place.
		mesh.subMeshCount = sharedMesh.subMeshCount;
		for (int i = 0; i < sharedMesh.subMeshCount; i++)
		{
			mesh.SetIndices(sharedMesh.GetIndices(i), sharedMesh.GetTopology(i), i, false);
		}
		return mesh;
	}
}
