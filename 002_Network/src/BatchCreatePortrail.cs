/*
 * Batch tool that turns each PNG or JPG in a source folder into a role and saves a 2048x2048
 * half-body portrait of it into a destination folder. PortraitShotcut checks the folders and
 * starts the coroutine. The coroutine builds one capture camera copied from the current role's
 * camera. It then handles the images strictly one at a time: clear the scene, generate, wait for
 * the presenter and the default hair, wait, capture, save. A failed generation is retried after a
 * one-second pause before the loop moves on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BraneRex.IO;
using System.IO;
using BraneRex.Date;
using BraneRex.UnityRenderer;

public class BatchCreatePortrail : MonoBehaviour
{
    RolePortraitShotcut portraitShotcuter;
    /// <summary>
    /// A missing source folder stops the call with a log message; a missing destination folder is
    /// created.
    /// </summary>
    public void PortraitShotcut(string srcFloder,string desFloder,bool isMale)
    {
        if (!Directory.Exists(srcFloder))
        {
            DebugE.Log("源文件夹不存在");
            return;
        }
        if (!Directory.Exists(desFloder))
        {
            Directory.CreateDirectory(desFloder);
        }
        StartCoroutine(PortraitShotcutAsync(srcFloder, desFloder, isMale));
    }

    IEnumerator PortraitShotcutAsync(string srcFloder, string desFloder, bool isMale)
    {
        var srcPicture = FileExpansion.GetFilesBySuffix(srcFloder, new string[] { ".png", ".PNG", ".JPG", ".jpg" });
        GameObject portraitCameraGround = new GameObject("RolePortraitShotcutCamera");
        Camera portraitShotcutCamera = portraitCameraGround.AddComponent<Camera>();
        // A current role must exist when the batch starts, because its camera settings seed the
        // capture camera.
        portraitShotcutCamera.CopyFrom(RoleManager.Ins.currentRole.roleCamera.cam);
        portraitCameraGround.transform.localPosition = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Half);
        portraitCameraGround.transform.localEulerAngles = CameraStandConfig.Ins.GetCameraRotation(RoleCameraLookPosition.Half);
        portraitShotcuter = new RolePortraitShotcut(portraitShotcutCamera, 2048, 2048);
        bool buildDone = false;
        bool buildSuc = false;
        int retryCount = 0;
        for (int i = 0; i < srcPicture.Count; i++)
        {
            DebugE.Log("开始生成:"+srcPicture[i]);
            buildDone = false;
            buildSuc = false;
            // Each image starts from an empty scene, so the previous role cannot appear in the
            // next portrait.
            Global.Ins.clearConfig = true;
            RoleManager.Ins.RemoveAllRole(true);
            string roleID = DateExpansion.GetNowDateStamp() + "_batch";
            InitRoleData initData = new InitRoleData(roleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity);
            initData.isMale = isMale;
            initData.initCallback = (suc) =>
            {
                if (!suc)
                {
                    DebugE.Log(srcPicture[i] + " 生成形象失败");
                }
                buildSuc = suc;
                buildDone = true;
            };

            RoleManager.Ins.GenerateRolePC(initData, srcPicture[i].ReadBytes(), Global.Ins.faceMode);
            // Success from the init callback does not yet mean the presenter is ready, which is
            // why the waits below follow.
            yield return new WaitUntil(() => buildDone);
            if (buildSuc == true)
            {
                retryCount = 0;
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();

                yield return new WaitUntil(()=>RoleManager.Ins.currentRole!=null);
                yield return new WaitUntil(() => RoleManager.Ins.currentRole.currentRolePresenter != null);
                yield return new WaitUntil(() => RoleManager.Ins.currentRole.currentRolePresenter.initDone);
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
                bool suitDone = false;
                // Puts the default hair for the chosen gender on the role and waits for Suitup's
                // callback before capturing.
                int defaultHair = RoleConfiger.GetDefaultType(ACCPart.Hair, isMale);
                RoleManager.Ins.currentRole.currentRolePresenter.suituper.Suitup(ACCPart.Hair, defaultHair, false, (suc, str) =>
                {
                    suitDone = true;
                });
                yield return new WaitUntil(() => suitDone);

                //两个加载完全才能加载下一个
                yield return new WaitForEndOfFrame();
                yield return new WaitForSeconds(2);

                var t = portraitShotcuter.PortraitShotcut();

                // The PNG takes the source file's name without its extension.
                t.SaveTexture2DToPng(Path.GetFileNameWithoutExtension(srcPicture[i]), desFloder);
                // Destroys the captured texture right after saving, so a long batch does not pile
                // up textures.
                DestroyImmediate(t);
                DebugE.Log("已生成:" + srcPicture[i]);
            }
            else
            {
                // A failed image is retried by stepping i back while retryCount is 0 through 5,
                // which gives one image at most seven attempts. After that the counter resets and
                // the loop goes on to the next image.
                if (retryCount <= 5)
                {
                    yield return new WaitForSeconds(1);
                    i--;
                    retryCount++;
                }
                else
                {
                    retryCount = 0;
                }

            }
        }
        // Runs once, after the whole list has been processed.
        portraitShotcuter.Destory();
        DebugE.Log("生成完毕");
    }
}
