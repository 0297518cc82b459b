/*
 * Renders a role camera into a temporary RenderTexture shown in scalableViewer, and sizes rect to
 * match. ActiveScalableMode must run first, because SetRTSize refuses to work unless scalable mode
 * is on. Resizing swaps in a new texture before releasing the old one. DisactiveScalableMode takes
 * the camera out of scalable mode, releases the texture and clears the state.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScalablePanelPresent : MonoBehaviour
{
	public MainCanvas mainCanvas;

	public bool isInScalableMode { get; private set; }
	public RawImage scalableViewer;

	public RoleCamera roleCamera { get; private set; }
	public RectTransform rect;

	private RenderTexture scalableRT;

	//记录屏幕尺寸
	float origin_screen_w;
	float origin_screen_h;


	/// <summary>
	/// 启用ScalablviewMode
	/// </summary>
	/// <param name="rolecamera"></param>
	/// <param name="width">宽，物理单位</param>
	/// <param name="height">高，物理单位</param>
	public bool ActiveScalableMode(RoleCamera rolecamera, int width = 0, int height = 0)
	{
		if (rolecamera == null || !rolecamera.enabled)
		{
			DebugE.LogError("SetRTSize error: roleCamera is NULL or Not Enable");
			return false;
		}
		isInScalableMode = true;
		origin_screen_w = ApplicationE.screenWidth;
		origin_screen_h = ApplicationE.screenHeight;

		// When another camera takes over, the old one exits scalable mode and the new one starts
		// on the existing texture at once. This is needed because SetRTSize returns early when the
		// size is unchanged.
		if (roleCamera != null && roleCamera != rolecamera)
		{
			roleCamera.ExitScalableMode();
			if (scalableRT != null)
				rolecamera.StartScalableMode(scalableRT);
		}
		roleCamera = rolecamera;

		// A zero or negative size means full screen.
		if (width <= 0)
			width = ApplicationE.screenWidth;
		if (height <= 0)
			height = ApplicationE.screenHeight;

		if (!scalableViewer.enabled) scalableViewer.enabled = true;

		return SetRTSize(width, height);
	}

	// 设置尺寸
	// 修改RT和显示尺寸
	public bool SetRTSize(int width, int height)
	{
		if (!isInScalableMode)
			return false;

		if (roleCamera == null || !roleCamera.enabled)
		{
			DebugE.LogError("SetRTSize error: roleCamera is NULL or Not Enable");
			return false;
		}
		if (width <= 0 || height <= 0)
		{
			DebugE.LogError("SetRTSize error: 尺寸错误");
			return false;
		}

		// A request matching the current size returns true with no change. Otherwise the new
		// texture is bound to the rect, camera and viewer before the old one is released, so
		// nothing points at a released texture.
		RenderTexture lastRT = scalableRT;
		if (lastRT != null)
		{
			if (width == scalableRT.width && height == scalableRT.height)
				return true;

			// 24-bit depth, sRGB and 4x anti-aliasing.
			scalableRT = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
			ApplySizeToRect();
			roleCamera.StartScalableMode(scalableRT);
			scalableViewer.texture = scalableRT;
			RenderTextureE.ReleaseTemporary(lastRT);
		}
		else
		{
			scalableRT = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
			ApplySizeToRect();
			roleCamera.StartScalableMode(scalableRT);
			scalableViewer.texture = scalableRT;
		}

		return true;
	}

	// 退出ScalabelMode
	public void DisactiveScalableMode()
	{
		scalableViewer.enabled = false;
		if (roleCamera != null)
		{
			roleCamera.ExitScalableMode();
			roleCamera = null;
		}
		if (scalableRT != null)
		{
			RenderTextureE.ReleaseTemporary(scalableRT);
			scalableRT = null;
		}
		isInScalableMode = false;
	}

	/// <summary>
	/// Shrinks a size larger than the screen to fit while keeping its aspect: 4000x1000 on a
	/// 1920x1080 screen has ratio 4 &gt; 1.78, so it becomes 1920x480.
	/// </summary>
	void FixWidthHeight(ref int width, ref int height)
	{
		float screen_width = ApplicationE.screenWidth;
		float screen_height = ApplicationE.screenHeight;
		if (screen_width < width || screen_height < height)
		{
			float rtRatio = (float)width / (float)height;
			float screenRatio = screen_width / screen_height;
			// 等比
			if (rtRatio == screenRatio)
			{
				width = (int)screen_width;
				height = (int)screen_height;
			}
			// rt更宽
			else if (rtRatio > screenRatio)
			{
				width = (int)screen_width;
				height = (int)(screen_width / rtRatio);
			}
			// 屏幕更宽
			else
			{
				height = (int)screen_height;
				width = (int)(screen_height * rtRatio);
			}
		}
	}

	// 调整Canvas大小
	void ApplySizeToRect()
	{
		if (scalableRT == null)
			return;

		Vector2 rootsize = mainCanvas.rootRect.sizeDelta;

		float w = scalableRT.width;
		float h = scalableRT.height;

		// The rect spans the root width, with height taken from the texture's aspect: a root width
		// of 1080 and a 1080x1920 texture give a height of 1920.
		rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rootsize.x);
		rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (rootsize.x) * h / w);

	}
}
