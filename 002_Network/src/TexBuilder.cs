/*
 * Composites up to eight texture layers on the GPU with BuildShader and reads the result back into
 * a Texture2D. It runs as a single instance kept across scene loads. BuildMat creates the material
 * lazily and resets every slot on each access. Build binds layer 0 as the blit source and layers
 * 1–7 to the _TexN and _ColorN slots. GetEmpty caches a blank layer, and GetEyeBrowTexData loads a
 * head texture from bytes and returns a TexData whose offset and scale crop the brow area.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Runtime.InteropServices;

public class TexBuilder : MonoBehaviour
{
    const int MAXINPUTTEX = 8;
    const int DEFAULTWIDTH = 1024;
    const int DEFAULTHEIGHT = 1024;
    public Shader BuildShader;
    private Material BuildMaterial;

    public Material BuildMat
    {
        get
        {
            if (BuildMaterial == null)
            {
                BuildMaterial = new Material(BuildShader);
                BuildMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            // set texture & uvinfo & base rgba color
            BuildMaterial.SetTexture("_MainTex", null);
            BuildMaterial.SetTextureOffset("_MainTex", Vector2.zero);
            BuildMaterial.SetTextureScale("_MainTex", Vector2.one);

            // Every slot is cleared on each access, so a Build with fewer layers than the one
            // before does not blend in leftover textures or colors.
            for (int i = 1; i < MAXINPUTTEX; ++i)
            {
                BuildMaterial.SetTexture("_Tex" + i, null);
                BuildMaterial.SetTextureOffset("_Tex" + i, Vector2.zero);
                BuildMaterial.SetTextureScale("_Tex" + i, Vector2.one);
                BuildMaterial.SetColor("_Color" + i, new Color(0, 0, 0, 0));
            }
            return BuildMaterial;
        }
    }

    public static TexBuilder instance;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (instance != this)
        {
            // A second instance is disabled, not destroyed, and the static field keeps the first
            // one.
            enabled = false;
        }
    }

    // GPU合图
    public Texture2D Build(TexData[] texdata, int width = DEFAULTWIDTH, int height = DEFAULTHEIGHT)
    {
        // With no layers, a blank texture of the requested size is returned without rendering
        // anything.
        if (texdata.Length == 0)
            return new Texture2D(width, height, TextureFormat.ARGB32, false);
        // ReadPixels copies from the active render texture, so targetRT is made active before the
        // blit and the previous target is restored afterwards.
        RenderTexture oldActive = RenderTexture.active;
        RenderTexture targetRT = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture.active = targetRT;

        Texture2D original = texdata[0].Tex;
        Material ResultBlendMaterial = BuildMat;
        ResultBlendMaterial.SetTextureOffset("_MainTex", texdata[0].Offset);
        ResultBlendMaterial.SetTextureScale("_MainTex", texdata[0].Scale);

        // Entries past the eighth are ignored; 10 layers use indices 0 to 7.
        int num = Mathf.Min(texdata.Length, MAXINPUTTEX);
        for (int i = 1; i < num; ++i)
        {
            ResultBlendMaterial.SetTexture("_Tex" + i, texdata[i].Tex);
            ResultBlendMaterial.SetTextureOffset("_Tex" + i, texdata[i].Offset);
            ResultBlendMaterial.SetTextureScale("_Tex" + i, texdata[i].Scale);
            ResultBlendMaterial.SetColor("_Color" + i, texdata[i].Color);
        }

        Graphics.Blit(original, targetRT, ResultBlendMaterial);
        Texture2D result = new Texture2D(width, height, TextureFormat.ARGB32, false);
        result.wrapMode = TextureWrapMode.Clamp;
        result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        result.Apply();

        RenderTexture.ReleaseTemporary(targetRT);
        RenderTexture.active = oldActive;

        return result;
    }

    TexData EmptyTexData;
    public TexData GetEmpty()
    {
        if (EmptyTexData == null)
        {
            Texture2D tex = new Texture2D(DEFAULTWIDTH, DEFAULTHEIGHT, TextureFormat.ARGB32, false);
            // At 4 bytes per ARGB32 pixel this is 1024 * 1024 * 4 = 4,194,304 zero bytes, so the
            // layer is transparent black; it is built once and then shared.
            byte[] bytes = new byte[DEFAULTWIDTH * DEFAULTHEIGHT * 4];
            tex.LoadRawTextureData(bytes);
            tex.Apply();
            EmptyTexData = new TexData(tex, Vector2.zero, Vector2.one, Color.black);
        }
        return EmptyTexData;
    }

    public IEnumerator GetEyeBrowTexData(float[] brow_area, int texture_height, int texture_width, byte[] headbytes, Action<TexData, string> callback = null)
    {
        // The array is pinned so the pointer given to LoadTexture stays valid while the coroutine
        // waits; the handle is freed only after it resumes.
        GCHandle headbundle_handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        IntPtr headbytes_ptr = headbundle_handle.AddrOfPinnedObject();

        Texture2D tex = null;
        string result = "";
        yield return P2AWorker.LoadTexture(headbytes_ptr, headbytes.Length, (_tex, outputstr) => { tex = _tex; result = outputstr; });
        float plus_size = 0;
        Vector2 textureSize = new Vector2(texture_width, texture_height); // 头部纹理大小

        // Indices 0 and 1 act as x and a y measured from the top, and 2 and 3 as width and height;
        // the y is flipped to Unity's bottom origin. On a 1024x1024 texture, {100, 200, 300, 50}
        // gives offset (100/1024, 774/1024) and scale (1024/300, 1024/50).
        Vector2 offset = new Vector2(brow_area[0] / textureSize.x,
                (textureSize.y - brow_area[1] - brow_area[3] - plus_size) / textureSize.y);
        Vector2 scale = new Vector2(textureSize.x / brow_area[2], textureSize.y / brow_area[3]);
        headbundle_handle.Free();

        if (callback != null)
        {
            // The string returned by LoadTexture is not passed on; the callback always gets null
            // as its second argument.
            callback(new TexData(tex, offset, scale, Color.black), null);
        }
    }

}
