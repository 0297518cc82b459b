using UnityEngine;

public static class ColorExpansion
{
    /// <summary>
    /// Colour from r, g, b, a channels in 0..255.
    /// </summary>
    public static Color Float2Color(this float[] col)
    {
        return new Color(col[0] / 255f, col[1] / 255f, col[2] / 255f, col[3] / 255f);
    }
}
