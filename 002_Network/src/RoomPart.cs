/// <summary>
/// Room parts; names equal the matching ACCPart names.
/// </summary>
public enum RoomPart
{
    Wall,
    Floor
}
