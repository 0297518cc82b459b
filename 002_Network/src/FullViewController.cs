/*
 * Shows a RenderTexture through a RawImage, turning the image on when attached and off when
 * detached.
 */
using UnityEngine;
using UnityEngine.UI;

public class FullViewController : MonoBehaviour {

    public RawImage fullViewer;

    public void AttachVIew(RenderTexture RT)
    {
        fullViewer.gameObject.SetActive(true);
        fullViewer.texture = RT;
    }
    public void DisattachVIew()
    {
        // The texture is cleared before hiding, so the hidden image keeps no reference to the
        // RenderTexture passed to AttachVIew.
        fullViewer.texture = null;
        fullViewer.gameObject.SetActive(false);
    }
}
