/// <summary>
/// Animation state of a pet.
/// </summary>
public enum PetAnimState
{
    Idle,
    Walk,
    CustomAnim
}
