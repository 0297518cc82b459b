/// <summary>
/// Kind of pet custom animation; the name, lower-cased, is the bundle folder.
/// </summary>
public enum PetAnimType
{
    Action,
    Boring
}
