// Stand-in for UnityEngine.WWW (Unity engine): a GET through UnityWebRequest that a coroutine
// waits for; bytes is the body (empty when the request failed).
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction
    {
        readonly UnityWebRequest request;
        readonly UnityWebRequestAsyncOperation op;

        public WWW(string url)
        {
            request = UnityWebRequest.Get(url);
            op = request.SendWebRequest();
        }

        public override bool keepWaiting { get { return !op.isDone; } }
        public byte[] bytes { get { return op.isDone ? request.downloadHandler.data ?? new byte[0] : new byte[0]; } }
    }
}
