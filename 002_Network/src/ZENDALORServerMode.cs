/// <summary>
/// Avatar server profile chosen by the host; each selects a ZENDALORServerConfig.
/// </summary>
public enum ZENDALORServerMode
{
    Release,
    Test
}
