/*
 * Sends face images or face bundles to a remote service and returns the resulting bundle bytes
 * through callbacks, all as Unity coroutines. BuildBundle picks a path by FaceMode. The server
 * paths call GetServerBundle, and the full path then passes the server result to
 * P2AWorker.P2AProcessHead; GetFacepupBundle instead sends an existing bundle together with
 * face_pup coefficients. In Simple mode one multipart POST returns the bundle directly, while in
 * Token mode TokenMode_RefreshToken keeps TOKEN current, an upload returns a taskid, and that
 * taskid is polled on the download URL until data arrives. Every request goes through
 * Post_Multipart_unity, which builds the multipart body by hand and reports either a
 * DownloadHandler or an error string, and TOKEN with TOKEN_Expire_Time is the state kept between
 * calls.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Text;
using BraneRex.Date;
using BraneRex.CustomThread;
using DG.Tweening;
using System.Collections.Generic;
using BraneRex.IO;
using System.Security.Cryptography;
using Network.ZENDALOR.Model;

/// <summary>
/// Holds the endpoint settings for both modes plus the cached token; the shown code never checks
/// the public URL and key fields for empty values before using them.
/// </summary>
public class ZENDALORNetWorker
{
    /// <summary>
    /// 简单模式的json中文件传输对应的字段数据类型，SDK里默认使用image/jpeg
    /// </summary>
    public string ImageContentType = "image/jpeg";
    ///==a
    public ZENDALORNetMode netMode = ZENDALORNetMode.Simple;
    /// <summary>
    /// Single endpoint for Simple mode; the response body itself is returned as the bundle bytes.
    /// </summary>
    public string SimpleMode_url = "";
    /// <summary>
    /// Sent as the "key" form field in Simple mode; DebugWebRequest replaces this field's value
    /// with *** when logging.
    /// </summary>
    public string SimpleMode_key = "";
    /// <summary>
    /// Sent unchanged as the is_q form field, only in Simple mode requests.
    /// </summary>
    string is_q = "1";


    ///==b
    public string TokenMode_token_url = "";
    /// <summary>
    /// The upload and download URLs both get "?access_token=" plus TOKEN appended by concatenation,
    /// so a URL that already has a query string would end up with a second '?'.
    /// </summary>
    public string TokenMode_upload_url = "";
    public string TokenMode_download_url = "";
    /// <summary>
    /// Sent as the version form field on token-mode uploads only.
    /// </summary>
    public string TokenMode_serverVersion = "";
    /// <summary>
    /// Number of pending replies tolerated while polling for a task result; in GetServerBundle each
    /// one costs a 0.1 s wait, so 60 gives about six seconds of waiting plus request time before
    /// the overtime message.
    /// </summary>
    public int DownloadTryTimes = 60;


    /// <summary>
    /// Sent in clear as the Key query parameter and also part of the string that Sign hashes.
    /// </summary>
    string sign_key = "YOUR_SIGN_KEY";
    /// <summary>
    /// Appended to the string that Sign hashes, but never sent on its own.
    /// </summary>
    string sign_secret = "YOUR_SIGN_SECRET";

    //common
    const string accessStr = "?access_token=";
    /// <summary>
    /// Together with reply code 1, this message marks a task as still running during polling.
    /// </summary>
    const string downloadWaitingMessge = "PROCESSING";


    //token Mode
    private string TOKEN = "";
    /// <summary>
    /// Expiry in the units of DateExpansion.GetNowDateStamp; starting at 0 makes the first
    /// token-mode request fetch a token.
    /// </summary>
    private int TOKEN_Expire_Time = 0;

    #region 业务流程
    /// <summary>
    /// 封装流程
    /// </summary>
    /// <param name="bMale"></param>
    /// <param name="aryJpg"></param>
    /// <param name="mode"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public IEnumerator BuildBundle(bool bMale, byte[] aryJpg, FaceMode mode, Action<bool, object> callback)
    {
        // Each branch runs its worker as a nested coroutine and waits for it; the callback
        // receives true with a byte[] on success or false with a string message.
        switch (mode)
        {
            case FaceMode.Elnoria_FromServerMini:
                yield return BuildBundle_Elnoria_FromServerMini(bMale, aryJpg, callback);
                break;
            case FaceMode.Elnoria_FromServerFull:
                yield return BuildBundle_Elnoria_FromServerFull(bMale, aryJpg, callback);
                break;
            case FaceMode.Elnoria_FromLocalServerBundle:
                yield return BunildBundle_Elnoria_FromLocalServerBundle(callback);
                break;
            default:
            {
                // Any other FaceMode reports failure immediately through the callback instead of
                // starting a request.
                string resultstr = "BuildBundle: 不支持的模式";
                DebugE.LogError(resultstr);
                callback?.Invoke(false, resultstr);
            }
            break;
        }
    }



    /// <summary>
    /// elnoria 的轻量模式
    /// </summary>
    /// <param name="bMale"></param>
    /// <param name="aryJpg"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    IEnumerator BuildBundle_Elnoria_FromServerMini(bool bMale, byte[] aryJpg, Action<bool, object> callback)
    {
        // Only null is rejected here; an empty array is passed on, and GetServerBundle does its
        // own empty check.
        if (aryJpg == null)
        {
            string resultstr = "图片数据错误";
            DebugE.LogError(resultstr);
            callback?.Invoke(false, resultstr);
            yield break;
        }

        string resultmsg = "";
        byte[] headbundle = null;
        Gender gender = bMale ? Gender.Male : Gender.Female;
        // Gender goes over the wire as the enum's underlying integer written as text. The lambda
        // copies the outcome into locals, which are read only after the nested coroutine finishes,
        // and a non-empty message means failure.
        yield return GetServerBundle(aryJpg, ((int)gender).ToString(), ClientType.HeadBundle_Mini, (outputbytes, outputstr) =>
        {
            headbundle = outputbytes;
            resultmsg = outputstr;
        });

        if (!string.IsNullOrEmpty(resultmsg))
        {
            string resultstr = "GetServerBundle failed:" + resultmsg;
            DebugE.LogError(resultstr);
            callback?.Invoke(false, resultstr);
            yield break;
        }

        callback?.Invoke(true, headbundle);
    }



    /// <summary>
    /// elnoria的完整模式
    /// </summary>
    /// <param name="bMale"></param>
    /// <param name="jpgbytes"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    IEnumerator BuildBundle_Elnoria_FromServerFull(bool bMale, byte[] jpgbytes, Action<bool, object> callback)
    {
        Gender gender = bMale ? Gender.Male : Gender.Female;
        byte[] headbytes = null;


        //# get server bundle
        byte[] serverbytes = null;
        string result = "";
        // The bytes returned for ClientType.ServerBundle are not handed to the caller; they become
        // the input of the P2A step below.
        yield return GetServerBundle(jpgbytes, ((int)gender).ToString(), ClientType.ServerBundle, (outputbytes, outputstr) =>
        {
            serverbytes = outputbytes;
            result = outputstr;
        });
        if (!string.IsNullOrEmpty(result))
        {
            DebugE.LogError(result);
            callback?.Invoke(false, result);
            yield break;
        }


        //# p2a
        result = "";
        // The P2A call is wrapped in Asyncer.RunAsyncCoroutine and awaited; its callback fills
        // headbytes and result, and both are checked only after the wait ends.
        yield return Asyncer.RunAsyncCoroutine(() =>
        {
            P2AWorker.P2AProcessHead(serverbytes, (outputbytes, outputstr) =>
            {
                headbytes = outputbytes;
                result = outputstr;
            }, "", "");
        });
        if (!string.IsNullOrEmpty(result))
        {
            DebugE.LogError(result);
            callback?.Invoke(false, result);
            yield break;
        }

        callback?.Invoke(true, headbytes);
    }




    IEnumerator BunildBundle_Elnoria_FromLocalServerBundle(Action<bool, object> callback)
    {
        // Drops the last seven characters of ApplicationE.dataPath, so a path ending in "/Assets"
        // becomes its parent folder, then appends BackResources/Debug/ to it.
        string presistfilepath = ApplicationE.dataPath.Substring(0, ApplicationE.dataPath.Length - 7) + "/BackResources/Debug/";
        // Skips the network entirely and feeds a fixed bundle file from that folder to P2AWorker;
        // success or failure is decided inside the callback by whether outputstr is empty.
        yield return P2AWorker.P2AProcessHead(presistfilepath + "mid_server_bundle.bundle", (outputbytes, outputstr) =>
        {
            if (!string.IsNullOrEmpty(outputstr))
            {
                DebugE.LogError(outputstr);
                callback?.Invoke(false, outputstr);
            }
            else
            {
                callback?.Invoke(true, outputbytes);
            }
        }, "", "");
    }
    #endregion
    #region 网络

    /// <summary>
    /// Q版：获取只有头部（简化了的）缩小版头模
    /// 轻量Q版头模
    /// </summary>
    /// <param name="imagebytes"></param>
    /// <param name="gender"></param>
    /// <param name="client_type"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public IEnumerator GetServerBundle(byte[] imagebytes, string gender, ClientType client_type, Action<byte[], string> callback)
    {
        // Null or empty input is logged and the coroutine ends without invoking the callback, so
        // callers that read captured locals find them unchanged.
        if (imagebytes == null || imagebytes.Length == 0)
        {
            DebugE.LogError("imagebytes is null");
            yield break;
        }
        // The same fixed file name is sent with every image upload.
        string name = "test.jpg";



        //# upload
        //## simple mode
        if (netMode == ZENDALORNetMode.Simple)
        {
            string result = "";
            byte[] data = null;
            // params carries client_type as a JSON number built by concatenation, so a client_type
            // whose integer value is 2 gives {"client_type":2}.
            yield return Post_Multipart_unity(SimpleMode_url, new Dictionary<string, object>()
            {
                { "key",SimpleMode_key },
                { "gender",gender },
                { "is_q",is_q },
                { "params","{\"client_type\":"+(int)client_type+"}" },
                { "input",new FormFile(){Name =name,ContentType =ImageContentType,bytedata=imagebytes}}
            }, (downloadHandler, resultstr) =>
            {

                // On failure Post_Multipart_unity passes a null handler, so data stays null and
                // only the error string is set.
                if (downloadHandler != null)
                {
                    data = downloadHandler.data;
                }
                result = resultstr;
            });
            // A null or empty error string signals success, and the callback then gets the raw
            // response bytes.
            if (!string.IsNullOrEmpty(result))
            {
                callback?.Invoke(null, result);
            }
            else
            {
                callback?.Invoke(data, result);
            }
            yield break;
        }



        //## token mode
        if (netMode == ZENDALORNetMode.Token)
        {
            string result = "";
            // The refresh runs before the URLs are built so that they carry the current token; a
            // failed refresh is only logged, and the upload goes ahead with whatever TOKEN holds.
            yield return TokenMode_RefreshToken();

            string upload_url = TokenMode_upload_url + accessStr + TOKEN;//上传URL
            string upload_feedback = "";

            // Token-mode uploads send the image under the "image" field and carry no key field,
            // because authentication is in the URL.
            yield return Post_Multipart_unity(upload_url, new Dictionary<string, object>()
            {
                { "gender",gender },
                { "version",TokenMode_serverVersion},
                { "params","{\"client_type\":"+(int)client_type+"}" },
                { "image",new FormFile(){Name=name,ContentType=ImageContentType,bytedata=imagebytes}}
            }, (downloadHandler, resultstr) =>
             {
                 if (downloadHandler != null)
                 {
                     upload_feedback = downloadHandler.text;
                 }
                 result = resultstr;
             });

            if (!string.IsNullOrEmpty(result))
            {
                DebugE.LogFormat("upload data Network Error! result={0}", result);
                callback?.Invoke(null, result);
                yield break;
            }
            // The upload reply is JSON; code 2 is the only value treated as accepted, and its
            // data.taskid names the job to poll.
            UploadFeedback feedback = JsonUtility.FromJson<UploadFeedback>(upload_feedback);
            if (feedback.code != 2)
            {
                string sMsg = string.Format("upload feedback Data Error! code={0},message={1}", feedback.code, feedback.message);
                DebugE.LogError(sMsg);
                callback?.Invoke(null, sMsg);
                yield break;
            }
            else
            {
                string taskid = feedback.data.taskid;


                string download_feedback = "";
                // Built once before the loop, so the token is not refreshed while polling.
                string download_url = TokenMode_download_url + accessStr + TOKEN;
                int trycount = DownloadTryTimes;
                // Each pass POSTs only the taskid. Pending replies consume a try, while success,
                // any other reply or a network error ends the coroutine at once.
                while (trycount > 0)
                {
                    yield return Post_Multipart_unity(download_url, new Dictionary<string, object>()
                    {
                        { "taskid", taskid }
                    }, (downloadHandler, resultstr) =>
                     {
                         if (downloadHandler != null)
                         {
                             download_feedback = downloadHandler.text;
                         }
                         result = resultstr;
                     });

                    if (!string.IsNullOrEmpty(result))
                    {
                        DebugE.LogFormat("download data Network Error! result={0}", result);
                        callback?.Invoke(null, result);
                        yield break;
                    }
                    DownloadFeedback downfeedback = JsonUtility.FromJson<DownloadFeedback>(download_feedback);
                    // Pending means code 1 together with the message PROCESSING; code 1 with any
                    // other message falls to the error branch.
                    if (downfeedback.code == 1 && downloadWaitingMessge.CompareTo(downfeedback.message) == 0)
                    {
                        trycount--;
                        // The 0.1 s pause spaces out the polls, so DownloadTryTimes counts pending
                        // replies rather than elapsed time.
                        yield return new WaitForSeconds(0.1f);
                    }
                    else if (downfeedback.code == 2)
                    {
                        //bundle
                        byte[] bundlebytes = Convert.FromBase64String(downfeedback.data);
                        callback?.Invoke(bundlebytes, null);
                        yield break;
                    }
                    else
                    {
                        string resultstr = string.Format("download feedback Data Error! code={0},message={1}", downfeedback.code, downfeedback.message);
                        DebugE.LogError(resultstr);
                        callback?.Invoke(null, resultstr);
                        yield break;
                    }
                }
                // Reached only when the tries have run out, because every other way out of the
                // loop ends the coroutine directly.
                if (trycount <= 0)
                {
                    string resultstr = string.Format("download data Overtime! please try again");
                    DebugE.LogError(resultstr);
                    callback?.Invoke(null, resultstr);
                    yield break;
                }
                yield break;
            }

        }
    }


    /// <summary>
    /// 获取人脸捏脸系数bundle, 是PTA全维度小头模的二次转换
    /// </summary>
    /// <param name="bundlebytes"></param>
    /// <param name="gender"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public IEnumerator GetFacepupBundle(byte[] bundlebytes, string bundle_name, string gender, float[] face_pup, Action<byte[], string> callback = null, string savebundle_path = "", string savebundle_name = "")
    {

        // As in GetServerBundle, empty input ends without calling the callback; face_pup is not
        // checked, and a null array throws at its Length.
        if (bundlebytes == null || bundlebytes.Length == 0)
        {
            DebugE.LogError("bundlebytes is null");
            yield break;
        }

        // Builds a JSON array with four decimals per value, so {0.5, 1.25, 0} gives
        // [0.5000,1.2500,0.0000]; the first element opens the bracket and the last one closes it.
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < face_pup.Length; i++)
        {
            if (i == 0)
            {
                sb.AppendFormat("[{0:F4},", face_pup[i]);
            }
            else if (i == face_pup.Length - 1)
            {
                sb.AppendFormat("{0:F4}]", face_pup[i]);
            }
            else
            {
                sb.AppendFormat("{0:F4},", face_pup[i]);
            }
        }


        //## upload
        //### simple mode
        if (netMode == ZENDALORNetMode.Simple)
        {
            string result = "";
            byte[] data = null;
            yield return Post_Multipart_unity(SimpleMode_url, new Dictionary<string, object>()
            {
                { "key",SimpleMode_key },
                { "gender",gender },
                { "is_q",is_q },
                { "params","{\"client_type\":" + 3 + ",\"face_pup\":"+sb.ToString()+"}" },
                { "input",new FormFile(){Name =bundle_name,ContentType =ImageContentType,bytedata=bundlebytes}}
            }, (downloadHandler, resultstr) =>
            {

                if (downloadHandler != null)
                {
                    data = downloadHandler.data;
                }
                result = resultstr;
            });
            // Saving needs both path parts and bytes that actually came back, and it happens
            // before the error check. The path is plain concatenation, so "cache/" plus "a.bundle"
            // gives "cache/a.bundle", while a path without a trailing separator is fused with the
            // name.
            if (!string.IsNullOrEmpty(savebundle_path) && !string.IsNullOrEmpty(savebundle_name))
            {
                if (data != null)
                {
                    if (!System.IO.Directory.Exists(savebundle_path))
                    {
                        System.IO.Directory.CreateDirectory(savebundle_path);
                    }
                    string savebundle = savebundle_path + savebundle_name;
                    System.IO.File.WriteAllBytes(savebundle, data);
                    DebugE.Log("保存了一个bundle:" + savebundle);
                }
            }
            if (!string.IsNullOrEmpty(result))
            {
                DebugE.LogFormat("result={0}", result);
                callback?.Invoke(null, result);
                yield break;
            }
            else
            {
                callback?.Invoke(data, result);
            }
            yield break;
        }



        //### token mode
        if (netMode == ZENDALORNetMode.Token)
        {
            string result = "";
            // Same token flow as in GetServerBundle: refresh, upload with the face_pup params,
            // then poll by taskid.
            yield return TokenMode_RefreshToken();

            string upload_url = TokenMode_upload_url + accessStr + TOKEN;//上传URL
            string upload_feedback = "";

            yield return Post_Multipart_unity(upload_url, new Dictionary<string, object>()
            {
                { "gender",gender },
                { "version",TokenMode_serverVersion},
                { "params","{\"client_type\":" + 3 + ",\"face_pup\":" + sb.ToString() + "}" },
                { "image",new FormFile(){Name=bundle_name,ContentType=ImageContentType,bytedata=bundlebytes}}
            }, (downloadHandler, resultstr) =>
            {
                if (downloadHandler != null)
                {
                    upload_feedback = downloadHandler.text;
                }
                result = resultstr;
            });

            if (!string.IsNullOrEmpty(result))
            {
                DebugE.LogErrorFormat("GetFacepupBundle：upload data Network Error! result={0}", result);
                callback?.Invoke(null, result);
                yield break;
            }
            UploadFeedback feedback = JsonUtility.FromJson<UploadFeedback>(upload_feedback);
            if (feedback.code != 2)
            {
                string sMsg = string.Format("GetFacepupBundle：upload feedback Data Error! code={0},message={1}", feedback.code, feedback.message);
                DebugE.LogError(sMsg);
                callback?.Invoke(null, sMsg);
                yield break;
            }
            else
            {
                string taskid = feedback.data.taskid;


                string download_feedback = "";
                string download_url = TokenMode_download_url + accessStr + TOKEN;
                int trycount = DownloadTryTimes;
                while (trycount > 0)
                {
                    yield return Post_Multipart_unity(download_url, new Dictionary<string, object>()
                    {
                        { "taskid", taskid }
                    }, (downloadHandler, resultstr) =>
                    {
                        if (downloadHandler != null)
                        {
                            download_feedback = downloadHandler.text;
                        }
                        result = resultstr;
                    });

                    if (!string.IsNullOrEmpty(result))
                    {
                        DebugE.LogFormat("download data Network Error! result={0}", result);
                        callback?.Invoke(null, result);
                        yield break;
                    }
                    DownloadFeedback downfeedback = JsonUtility.FromJson<DownloadFeedback>(download_feedback);
                    if (downfeedback.code == 1 && downloadWaitingMessge.CompareTo(downfeedback.message) == 0)
                    {
                        // Pending replies only decrement the counter; this loop sends the next
                        // poll straight away with no pause.
                        trycount--;
                    }
                    else if (downfeedback.code == 2)
                    {
                        //bundle
                        byte[] de_bundlebytes = Convert.FromBase64String(downfeedback.data);
                        callback?.Invoke(de_bundlebytes, null);
                        yield break;
                    }
                    else
                    {
                        string resultstr = string.Format("download feedback Data Error! code={0},message={1}", downfeedback.code, downfeedback.message);
                        DebugE.LogError(resultstr);
                        callback?.Invoke(null, resultstr);
                        yield break;
                    }
                }
                if (trycount <= 0)
                {
                    string resultstr = string.Format("download data Overtime! please try again");
                    DebugE.LogError(resultstr);
                    callback?.Invoke(null, resultstr);
                    yield break;
                }
                yield break;
            }

        }
    }
    #endregion
    #region 私有
    /// <summary>
    /// Builds a multipart/form-data body by hand and POSTs it. FormFile values become file
    /// sections, and every other value is cast to string. The callback gets the DownloadHandler
    /// with a null message on HTTP 200, or null with an error message otherwise.
    /// </summary>
    IEnumerator Post_Multipart_unity(string url, Dictionary<string, object> parameters, Action<DownloadHandler, string> callback = null)
    {
        //# prepare
        byte[] boundary = UnityWebRequest.GenerateBoundary();
        // The boundary text is needed twice more: in the closing delimiter and in the Content-Type
        // header.
        string boundarystr = System.Text.Encoding.UTF8.GetString(boundary);
        List<IMultipartFormSection> form = new List<IMultipartFormSection>();
        if (parameters != null && parameters.Count > 0)
        {
            foreach (KeyValuePair<string, object> pair in parameters)
            {
                if (pair.Value is Network.ZENDALOR.Model.FormFile)
                {
                    Network.ZENDALOR.Model.FormFile file = (Network.ZENDALOR.Model.FormFile)pair.Value;
                    // In-memory bytes take priority over FilePath when both are set.
                    if (file.bytedata != null)//## 优先使用bytedata 
                    {
                        form.Add(new MultipartFormFileSection(pair.Key, file.bytedata, file.Name, file.ContentType));
                    }
                    else if (!string.IsNullOrEmpty(file.FilePath))
                    {
                        // A FilePath is loaded through WWW and awaited before its bytes are added
                        // to the form.
                        WWW filedata = new WWW(file.FilePath);
                        yield return filedata;
                        form.Add(new MultipartFormFileSection(pair.Key, filedata.bytes, file.Name, file.ContentType));
                    }
                    else
                    {
                        // A FormFile with neither bytes nor a path aborts the whole request with
                        // an error before anything is sent.
                        string resultstr = string.Format("FormFile Value ERROR! key={0}", pair.Key);
                        DebugE.LogError(resultstr);
                        callback?.Invoke(null, resultstr);
                        yield break;
                    }
                }
                else
                {
                    // A value that is neither FormFile nor string throws InvalidCastException
                    // here.
                    form.Add(new MultipartFormDataSection(pair.Key, (string)pair.Value));
                }
            }
        }

        // SerializeFormSections writes the sections separated by the boundary; the closing
        // --boundary-- delimiter is built separately on the next line.
        byte[] boundaryBytes = UnityWebRequest.SerializeFormSections(form, boundary);
        byte[] endBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundarystr + "--\r\n"); //多结尾结束

        // The sections and the terminator are joined into one array, which becomes the raw upload
        // body.
        byte[] dolby = new byte[boundaryBytes.Length + endBytes.Length];
        System.Buffer.BlockCopy(boundaryBytes, 0, dolby, 0, boundaryBytes.Length);
        System.Buffer.BlockCopy(endBytes, 0, dolby, boundaryBytes.Length, endBytes.Length);

        // The header must name the same boundary as the body, or the receiver cannot split the
        // parts.
        string content_type = "multipart/form-data; boundary=" + boundarystr;


        //# begin to upload multi-part
        //# 注意！switch的时候 如果没有using和Dispose函数(--等效)调用，将会出现Failed to connect to the remote server
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // The timeout is in seconds, so each request can wait up to a minute.
            request.timeout = 60;
            request.certificateHandler = new certificateHandler();
            UploadHandlerRaw uploadHandler = new UploadHandlerRaw(dolby);
            request.uploadHandler = uploadHandler;
            request.uploadHandler.contentType = content_type;
            request.downloadHandler = new DownloadHandlerBuffer();
            // Logs the request before sending it; this also writes the bytes of each FormFile to a
            // debug file.
            DebugWebRequest(request.url, parameters);
            yield return request.SendWebRequest();
            // Network and HTTP errors both end here. The response body goes through
            // HandleReturnCoce to turn service codes into messages, and for status 500 the raw
            // body is included as well.
            if (request.isNetworkError || request.isHttpError)
            {
                string resultstr = request.error;
                if (request.responseCode == 500)
                {
                    resultstr = string.Format("服务器错误:{0}! code={1} msg={2}", request.responseCode, request.downloadHandler.text,HandleReturnCoce(request.downloadHandler.text));
                }
                else
                {
                    resultstr = string.Format("Error! code={0} msg={1}", request.responseCode, HandleReturnCoce( request.downloadHandler.text));
                }
                DebugE.LogError(resultstr);
                callback?.Invoke(null, resultstr);
                yield break;
            }
            else
            {
                // Only 200 counts as success; any other non-error status, such as 204, is reported
                // as a responseCode error.
                if (request.responseCode == 200)
                {
                    callback?.Invoke(request.downloadHandler, null);
                    yield break;
                }
                else
                {
                    string resultstr = string.Format("responseCode={0}", request.responseCode);
                    DebugE.LogError(resultstr);
                    callback?.Invoke(null, resultstr);
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Plain GET with the same timeout, handlers and callback convention as Post_Multipart_unity:
    /// the DownloadHandler on 200, an error string otherwise.
    /// </summary>
    IEnumerator Get_unity(string url, Action<DownloadHandler, string> callback = null)
    {
        using (UnityWebRequest request = new UnityWebRequest(url, "GET"))
        {
            request.timeout = 60;
            request.certificateHandler = new certificateHandler();
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                string resultstr = request.error;
                DebugE.LogError(resultstr);
                callback?.Invoke(null, resultstr);
                yield break;
            }
            else
            {
                if (request.responseCode == 200)
                {
                    callback?.Invoke(request.downloadHandler, null);
                    yield break;
                }
                else
                {
                    string resultstr = string.Format("responseCode={0}", request.responseCode);
                    DebugE.LogError(resultstr);
                    callback?.Invoke(null, resultstr);
                    yield break;
                }
            }
        }
    }
    #region Token机制
    IEnumerator TokenMode_RefreshToken()
    {
        // Refreshes only when within 60 units of expiry. With expirein 7200 fetched at stamp 1000,
        // the expiry is 8200, and no refresh happens until the stamp reaches 8140.
        if (DateExpansion.GetNowDateStamp() < TOKEN_Expire_Time - 60)
        {
            yield break;
        }
        else
        {
            // The only signed pair is Key with sign_key.
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("Key", sign_key));
            // Key is URL-escaped; the signature is lowercase hex and is inserted as is.
            string request_url = string.Format("{0}?Key={1}&Signature={2}", TokenMode_token_url, UnityWebRequest.EscapeURL(sign_key), Sign(list));
            // Logs only the base URL, so the key and signature do not appear in the log.
            DebugE.Log("RefreshToken Url: " + TokenMode_token_url);
            using (UnityWebRequest request = new UnityWebRequest(request_url, "GET"))
            {
                request.timeout = 60;
                request.certificateHandler = new certificateHandler();
                request.downloadHandler = new DownloadHandlerBuffer();
                yield return request.SendWebRequest();
                // Every failure here is only logged. TOKEN and its expiry keep their previous
                // values, so the next token-mode call tries again.
                if (request.isNetworkError || request.isHttpError)
                {
                    string resultstr = request.error;
                    DebugE.LogError("RefreshToken Url: " + TokenMode_token_url);
                    DebugE.LogError(resultstr);
                    yield break;
                }
                else
                {
                    if (request.responseCode == 200)
                    {
                        if (request.downloadHandler != null)
                        {
                            GetTokenFeedback tokenbody = JsonUtility.FromJson<GetTokenFeedback>(request.downloadHandler.text);
                            // Code 2 means success for token replies, as it does for upload and
                            // download replies.
                            if (tokenbody.code != 2)
                            {
                                DebugE.LogError("RefreshToken Url: " + TokenMode_token_url);
                                DebugE.LogError("RefreshToken Error: " + request.downloadHandler.text);
                                yield break;
                            }
                            // Token and expiry are updated together, and only on a successful
                            // reply.
                            TOKEN = tokenbody.data.access_token;
                            TOKEN_Expire_Time = DateExpansion.GetNowDateStamp() + tokenbody.data.expirein;
                            yield break;
                        }
                        else
                        {
                            DebugE.LogError("RefreshToken Url: " + TokenMode_token_url);
                            DebugE.LogError("RefreshToken Error: request.downloadHandler 为空");
                            yield break;
                        }
                    }
                    else
                    {
                        string s = string.Format("RefreshToken Error: responseCode={0}", request.responseCode);
                        DebugE.LogError("RefreshToken Url: " + TokenMode_token_url);
                        DebugE.LogError(s);
                        yield break;
                    }
                }
            }
        }
    }
    #endregion
    #region Sign
    /// <summary>
    /// Sorts the pairs by Value in descending ordinal order, joins each Key with its Value, appends
    /// sign_secret and hashes the result; with the single Key pair the hashed text is "Key" +
    /// sign_key + sign_secret.
    /// </summary>
    string Sign(List<KeyValuePair<string, string>> list)
    {
        string signstr = "";
        // Sorting works in place and reorders the caller's list.
        list.Sort((s1, s2) => string.Compare(s2.Value, s1.Value, StringComparison.Ordinal));
        for (int i = 0; i < list.Count; i++)
        {
            signstr += list[i].Key + list[i].Value;
        }
        signstr += sign_secret;
        return Sha1Sign(signstr, System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// Returns the SHA-1 digest as 40 lowercase hex characters; BitConverter yields text like
    /// "0A-1B", which loses its dashes and becomes "0a1b".
    /// </summary>
    private static string Sha1Sign(string content, System.Text.Encoding encode)
    {
        try
        {
            var sha1 = new SHA1CryptoServiceProvider();
            var bytes_in = encode.GetBytes(content);
            var bytes_out = sha1.ComputeHash(bytes_in);
            sha1.Dispose();
            string result = BitConverter.ToString(bytes_out);
            result = result.Replace("-", "").ToLower();
            return result;
        }
        catch (Exception ex)
        {
            // On any exception the message text is returned in place of a hash, and Sign passes it
            // on as the signature.
            return ex.Message;
        }
    }
    #endregion
    #region 错误处理
    /// <summary>
    /// Maps the server's plain-text reply to a Chinese message by exact match, so extra whitespace
    /// or different case falls to the default branch, which returns the same text as code "9".
    /// </summary>
    string HandleReturnCoce(string text)
    {
        switch (text)
        {
            // 服务器错误码定义
            case "server busy":
                return "服务器被占用";
            case "bad input":
                return "输入参数错误";

            // 功能错误码定义
            case "1":
                return "无法加载输入图片";
            case "2":
                return "未检测到人脸";
            case "3":
                return "检测到多个人脸";
            case "4":
                return "检测不到头发";
            case "5":
                return "输入图片不符合要求";
            case "6":
                return "非正脸图片";
            case "7":
                return "非清晰人脸";
            case "8":
                return "未找到匹配发型";
            case "9":
                return "未知错误";
            case "10":
                return "FOV错误";
            default:
                return "未知错误";
           
        }
    }
    #endregion
    #region debug
    /// <summary>
    /// Logs each parameter on its own line, masking the value of the "key" field as *** and
    /// replacing file contents with the path of a dump file.
    /// </summary>
    void DebugWebRequest(string url, Dictionary<string, object> parameters)
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, object> pair in parameters)
        {
            if (pair.Value is FormFile)
            {
                FormFile formfile = (FormFile)pair.Value;
                // Each file parameter is also written to disk under
                // persistentDataPath/DEBUG/Files, named from DateExpansion.GetNowDateString().
                string dataurl = ApplicationE.persistentDataPath + "/DEBUG/Files/" + DateExpansion.GetNowDateString() + ".data";
                sb.AppendLine("[File]" + formfile.Name + ":" + dataurl);
                FileExpansion.Write(formfile.bytedata, dataurl);
            }
            else
            {
                sb.AppendLine(pair.Key + ":" + (pair.Key == "key" ? "***" : pair.Value));
            }
        }
        // Cuts the URL at the first '?', so access_token values stay out of the log; a URL without
        // '?' is logged whole.
        string logurl = (url != null && url.IndexOf('?') >= 0) ? url.Substring(0, url.IndexOf('?')) : url;
        DebugE.LogFormat("URL:{0}\n{1}", logurl, sb.ToString());
    }
    #endregion
    #endregion

}
