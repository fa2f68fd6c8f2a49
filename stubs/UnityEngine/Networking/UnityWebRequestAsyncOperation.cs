// Stand-in for UnityEngine.Networking.UnityWebRequestAsyncOperation: the AsyncOperation of a sent request; isDone
// turns true by itself when the request's background task finishes.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        // Called on the request's background thread once result, responseCode and the downloaded data are set.
        internal void MarkDone() => Complete();
    }
}
