// Stand-in for the Unity engine: UnityWebRequestAsyncOperation, the operation SendWebRequest returns.
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private int finished;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; internal set; }

        /// <summary>
        /// The request has ended: the operation completes (isDone, completed) on the next engine frame,
        /// or, when no frame comes (nothing runs the engine loop), shortly after on its own.
        /// </summary>
        internal void Finish()
        {
            int frame = Time.frameCount;
            EngineLoop.Post(CompleteOnce);
            _ = Task.Run(async () =>
            {
                await Task.Delay(50).ConfigureAwait(false);
                if (Time.frameCount == frame) CompleteOnce();
            });
        }

        private void CompleteOnce()
        {
            if (Interlocked.Exchange(ref finished, 1) == 0) MarkDoneNow();
        }
    }
}
