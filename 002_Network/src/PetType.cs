/// <summary>
/// Pet kind; the name, lower-cased, is the bundle folder. END marks an unknown pet.
/// </summary>
public enum PetType
{
    Dog,
    Cat,
    END
}
