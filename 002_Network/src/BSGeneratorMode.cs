/// <summary>
/// Blend-shape set a role is built for; END is the count sentinel.
/// </summary>
public enum BSGeneratorMode
{
    ElnoriaFacedrive,
    ElnoriaFacepup,
    Normal,
    Gif,
    END
}
