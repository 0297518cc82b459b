/// <summary>
/// Unity-to-host calls: paths, toast, scene and click events, and live render output.
/// </summary>
public interface IUnity2NativeBridge
{
    void ShowToast(string content);
    string GetResourcesBasicPath();
    string GetConfigDataBasicPath();
    void SceneReady(string sceneName);
    void OnClickUnity(string jsonData);
    bool PrepareRender(int width, int height);
    bool StartRender(int textureID);
    bool OfferFrame(int textureID, long frameCount);
    bool StopRender();
}
