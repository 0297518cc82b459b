/*
 * Holds blend-shape weight arrays for the face, the tooth and both eyes in serializable form;
 * SetData fills them from a generator. PetData, a serializable record of a pet's name, type and
 * ID, sits alongside it.
 */
using UnityEngine;
using System;

/// <summary>
/// 用于序列化的BS数据
/// </summary>
[System.Serializable]
public class SerializableBSData
{
    public float[] face;

    public float[] tooth;

    public float[] eyeL;

    public float[] eyeR;

    /// <summary>
    /// Overwrites all four arrays with the generator's facepup data in ElnoriaFacepup mode, or with
    /// its expression data otherwise. A null generator leaves the earlier values untouched.
    /// </summary>
    public void SetData(BSGeneratorMode mode, BlendShapeGeneratorBase bsGenerator)
    {
        if (bsGenerator == null)
        {
            return;
        }

        // Any mode other than ElnoriaFacepup takes the Expression path.
        if (mode == BSGeneratorMode.ElnoriaFacepup)
        {
            face = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Face);
            tooth = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Tooth);
            eyeL = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeL);
            eyeR = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeR);
        }
        else
        {
            face = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Face);
            tooth = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Tooth);
            eyeL = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeL);
            eyeR = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeR);
        }
    }
}

[Serializable]
public class PetData
{
    public string name;
    public PetType type;
    public int petID;

    /// <summary>
    /// Leaves every field at its default; the second constructor sets all three fields.
    /// </summary>
    public PetData()
    {

    }

    public PetData(string name, PetType petType, int petID)
    {
        this.name = name;
        this.type = petType;
        this.petID = petID;
    }
}
