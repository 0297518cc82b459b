/*
 * Holds a texture with the offset, scale and color set once in the constructor. Width and Height
 * read the live texture's size, so a null texture makes them throw.
 */
using UnityEngine;

public class TexData {
    private Texture2D _tex;
    public TexData(Texture2D tex, Vector2 offset,Vector2 scale, Color color) {
        this._tex = tex;
        this._offset = offset;
        this._scale = scale;
        this._color = color;
    }
    public Texture2D Tex { get { return this._tex; } }

    private Vector2 _offset;
    public int Width { get { return this._tex.width; } }
    public int Height { get { return this._tex.height; } }
    public Vector2 Offset { get { return this._offset; } }
    private Vector2 _scale;
    public Vector2 Scale { get { return this._scale; } }
    private Color _color;
    public Color Color { get { return this._color; } }
}
