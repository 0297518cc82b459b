/*
 * Sets up an offscreen render texture that a live camera draws into and passes its native texture
 * handle to a native encoder. The constructor rescales the main canvas to the target aspect ratio,
 * creates the texture and prepares native rendering. Render starts native rendering once, on the
 * first call, and CommitFrame then offers the texture as the newest frame. Dispose stops native
 * rendering and restores the canvas scale, after which CommitFrame does nothing.
 */
using System;
using NatCorder;
using NatCorder.Dispatch;
using UnityEngine;

namespace Live
{
    public class LiveRenderInput : IDisposable
    {
        public static RenderTexture _framebuffer;
        private readonly RenderTexture framebuffer;
        private int framebufferTextureID;

        /// <summary>
        /// Returns only the millisecond part of the current time (0 to 999), so it orders log lines
        /// within one second at most.
        /// </summary>
        private long Timestamp() { return DateTime.Now.Millisecond; }

        private bool firstRender = true;

        public LiveRenderInput(int width, int height)
        {
            float beishu = width * 1f / height; //获取横纵比

            float M_width = Screen.width; // 获取当前屏幕宽度、高度
            float M_height = Screen.height;

            float newWidth = M_height * beishu;
            float newHeight = M_height; //适配后摄像机视野宽高

            // Example: target 1280x720 gives a ratio of 1.778; on a 2400x1080 screen newWidth is
            // 1920 and 2.22 > 1.778, so the scale is 2400/1920 = 1.25.
            if (M_width / M_height > beishu) // 计算缩放比例
            {
                UIManager.Ins.mainCanvas.SetFullViewScale(M_width / newWidth); //在当前屏幕可以看到最大化的游戏画面，屏幕最边缘的画面可能看不到了。
            }
            else
            {
                UIManager.Ins.mainCanvas.SetFullViewScale(1);//显示未剪裁的完整游戏画面
            }

            LiveManager.Ins.GetLiveRT((int)newWidth, (int)newHeight);

            // 24-bit depth buffer and 4x multisampling.
            framebuffer = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB, 4);//创建一个临时渲染纹理framebuffer
            LiveManager.Ins.GetLiveCamera().targetTexture = framebuffer;
            // This int handle is what StartRender and OfferFrame receive; Dispose sets it to -1.
            framebufferTextureID = framebuffer.GetNativeTexturePtr().ToInt32();
            
            // Each new instance overwrites this static field.
            _framebuffer = framebuffer;
            
            DebugE.Log("[" + Timestamp() + "]创建渲染工具类 此时纹理ID为 " + framebufferTextureID.ToString());

            NativeAPI.PrepareRender(width, height); 
            firstRender = true;
            dispose = false;
        }

        private bool dispose = false;

        public void Dispose()
        {
            DebugE.Log("[" + Timestamp() + "]停止渲染");
            LiveManager.Ins.DestoryLiveRT();
            UIManager.Ins.mainCanvas.SetFullViewScale(1f); //恢复摄像机拉起
            dispose = true;
            NativeAPI.StopRender();
            framebufferTextureID = -1;
        }
        /// <summary>
        /// 执行一次渲染
        /// </summary>
        public void Render()
        {
            if (firstRender)//第一次渲染，创建编码器并且编码线程启动，持续编码
            {
                // Cleared before dispatching, so every later call to Render does nothing.
                firstRender = false;
                
                if (Application.platform == RuntimePlatform.Android)
                {
                    using (RenderDispatcher time = new RenderDispatcher())// 安卓平台额外处理，放到GL线程执行
                    {
                        time.Dispatch(() =>//安卓需要绑定jni线程到gl线程。增加线程：jni线程和gl线程
                        {
                            DebugE.Log("[" + Timestamp() + "]开始渲染 textureID:" + framebufferTextureID);
                            
                            // The dispatched code runs on a thread that must be attached to the
                            // JVM before the native call.
                            AndroidJNI.AttachCurrentThread();
                            NativeAPI.StartRender(framebufferTextureID);
                        });
                    }
                }
                else
                {
                    DebugE.Log("[" + Timestamp() + "]开始渲染 textureID:" + framebufferTextureID);
                    NativeAPI.StartRender(framebufferTextureID);
                }
            }
        }

        public void CommitFrame()
        {
            DebugE.LogErrorFormat("CommitFrame: {0}, {1}", framebuffer == null ? "NULL" : framebuffer.GetNativeTexturePtr().ToInt32().ToString(), framebufferTextureID);
            // The dispose flag stops frames from being offered once native rendering has stopped.
            if (null == framebuffer || dispose)
            {
                return;
            }

            NativeAPI.OfferFrame(framebufferTextureID, 0);//允许插入渲染纹理为最新帧
        } 

        //获取渲染纹理的截图，用来生成缩略图
        public Texture2D GetShotcut()
        {
            if (framebuffer == null)
            {
                return null;
            }

            // Null is returned above when there is no texture.
            return UnitySE.GetTexture2D(framebuffer);
        }
    }
}
