/// <summary>
/// Bundle kind asked from the avatar server; its int value is the client_type parameter.
/// </summary>
public enum ClientType
{
    HeadBundle_Mini,
    ServerBundle
}
