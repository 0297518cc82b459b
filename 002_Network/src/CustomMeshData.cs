/*
 * Holds mesh vertex, normal and tangent values as flat, serializable float arrays.
 */
using System;
using UnityEngine;

/// <summary>
/// 自定义网格数据结构
/// </summary>
[Serializable]
public class CustomMeshData
{
    public float[] verticesData;
    public float[] normalsData;
    public float[] tangentsData;
}
