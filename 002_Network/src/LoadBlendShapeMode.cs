/// <summary>
/// Which blend-shape frame ranges MeshBuilder loads.
/// </summary>
public enum LoadBlendShapeMode
{
    Facepup,
    FacedriveAR
}
