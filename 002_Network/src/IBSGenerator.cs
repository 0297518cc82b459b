/// <summary>
/// Marks a blend-shape data generator (BlendShapeGeneratorBase).
/// </summary>
public interface IBSGenerator
{
}
