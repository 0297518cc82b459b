using UnityEngine;

/// <summary>
/// Symmetry fix for the Nama trackers: when the two sides of a left/right expression pair differ
/// by less than SYMMETRY_TOLERANCE, both are shown at their mean, so tracker noise does not make
/// the face lopsided while one-sided expressions (a wink) still pass.
/// </summary>
public class RoleBSFixer : MonoBehaviour
{
    /// <summary>
    /// Left/right pairs of expression blend-shape IDs (ID = tracker coefficient + 1, coefficients
    /// in ARKit name order: eyes 1-7 / 8-14, then jaw, mouth, brows, cheeks and nose pairs).
    /// </summary>
    public static readonly int[] LeftRightPairs = { 1, 8, 2, 9, 3, 10, 4, 11, 5, 12, 6, 13, 7, 14, 16, 17, 22, 23, 24, 25,
        26, 27, 28, 29, 30, 31, 36, 37, 38, 39, 40, 41, 42, 43, 45, 46, 48, 49, 50, 51 };
    const float SYMMETRY_TOLERANCE = 0.2f;

    int[] partner;
    float[] lastWeight;

    public void Init(int blendShapeCount)
    {
        partner = new int[blendShapeCount];
        lastWeight = new float[blendShapeCount];
        for (int i = 0; i < LeftRightPairs.Length; i += 2)
        {
            if (LeftRightPairs[i + 1] < blendShapeCount)
            {
                partner[LeftRightPairs[i]] = LeftRightPairs[i + 1];
                partner[LeftRightPairs[i + 1]] = LeftRightPairs[i];
            }
        }
    }

    /// <summary>
    /// Weight to show for bsID; the partner's latest weight is the one last passed here.
    /// </summary>
    public float FixBS(int bsID, float weight)
    {
        lastWeight[bsID] = weight;
        int other = partner[bsID];
        if (other > 0 && Mathf.Abs(weight - lastWeight[other]) < SYMMETRY_TOLERANCE)
        {
            return (weight + lastWeight[other]) / 2f;
        }
        return weight;
    }
}
