/// <summary>
/// Request protocol of the avatar server: simple key mode or token mode.
/// </summary>
public enum ZENDALORNetMode
{
    Simple,
    Token
}
