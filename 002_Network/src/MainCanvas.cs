/*
 * Holds the main UGUI canvas parts and shows a render texture full-height in fullViewer, with
 * attach, detach and scale calls.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Canvas))]
public class MainCanvas : MonoBehaviour
{
	public bool isInScalableMode { get { return scalablePanel.isInScalableMode; } }
	// 全屏Viewer
	public RawImage fullViewer;
	// Canvas
	public Canvas mainUguiCanvas;
	// Camera
	public Camera uguiCamera;
	public RectTransform rootRect;
	// 画幅控制器
	public ScalablePanelPresent scalablePanel;

	public void AttachFullView(RenderTexture RT)
	{
		Vector2 originSize = transform.GetComponent<RectTransform>().sizeDelta;
		Vector2 RTSize = new Vector2(RT.width, RT.height);

		fullViewer.gameObject.SetActive(true);
		fullViewer.texture = RT;
		// The viewer keeps the canvas height and the texture's aspect; a 1080-high canvas with a
		// 720x1280 texture gives a width of 1080 * 0.5625 = 607.5.
		fullViewer.GetComponent<RectTransform>().sizeDelta = new Vector2(originSize.y * (RTSize.x / RTSize.y), originSize.y);
	}

	public void DisattachFullView()
	{
		fullViewer.texture = null;
		fullViewer.gameObject.SetActive(false);
	}

	public void SetFullViewScale(float scale)
	{
		fullViewer.GetComponent<RectTransform>().localScale = Vector3.one * scale;
	}

}
