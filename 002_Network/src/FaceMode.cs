/// <summary>
/// Where a role's head comes from: the host, the server (mini or full bundle) or a local server bundle.
/// </summary>
public enum FaceMode
{
    Elnoria_FromNative,
    Elnoria_FromServerMini,
    Elnoria_FromServerFull,
    Elnoria_FromLocalServerBundle
}
