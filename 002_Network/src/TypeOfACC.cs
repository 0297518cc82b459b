/// <summary>
/// How an accessory part is applied.
/// </summary>
public enum TypeOfACC
{
    Mesh,
    Texture,
    Color,
    NotACC
}
