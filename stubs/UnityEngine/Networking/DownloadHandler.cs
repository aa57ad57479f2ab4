// Stand-in for the Unity engine: UnityEngine.Networking download handlers (buffer, script, texture, audio clip).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        private readonly MemoryStream received = new MemoryStream();
        private readonly object sync = new object();
        private bool complete;

        /// <summary>Buffer the request reads the body into; null means a default one.</summary>
        internal virtual byte[] ReceiveBuffer => null;

        public bool isDone { get { lock (sync) return complete; } }
        public string error { get; protected set; }

        public byte[] data => GetData();
        public string text => GetText();
        /// <summary>
        /// Unity returns a NativeArray&lt;byte&gt;.ReadOnly here; this stub returns a copied byte
        /// array.
        /// </summary>
        public byte[] nativeData => GetData();

        protected virtual byte[] GetData()
        {
            lock (sync) return received.ToArray();
        }

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            if (bytes == null) return null;
            return DecodeText(bytes);
        }

        internal static string DecodeText(byte[] bytes)
        {
            // UTF-8 unless a byte-order mark says otherwise.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            lock (sync) received.Write(data, 0, dataLength);
            return true;
        }

        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }

        protected virtual void CompleteContent() { }

        protected virtual float GetProgress() => 0f;

        internal virtual void OnResponseStarted(UnityWebRequest request, ulong length, bool hasLength)
        {
            if (hasLength) ReceiveContentLengthHeader(length);
        }

        internal bool OnReceive(byte[] buffer, int length) => ReceiveData(buffer, length);

        internal void OnComplete()
        {
            lock (sync) complete = true;
            CompleteContent();
        }

        internal byte[] ReceivedBytes()
        {
            lock (sync) return received.ToArray();
        }

        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }

        public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text;
    }

    /// <summary>Subclassed by the game: ReceiveData is called chunk by chunk as the body arrives.</summary>
    public partial class DownloadHandlerScript : DownloadHandler
    {
        private readonly byte[] preallocated;

        public DownloadHandlerScript() { }

        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            if (preallocatedBuffer == null || preallocatedBuffer.Length < 1)
                throw new ArgumentException("Cannot create preallocated download handler, buffer is empty");
            preallocated = preallocatedBuffer;
        }

        internal override byte[] ReceiveBuffer => preallocated;

        protected override bool ReceiveData(byte[] data, int dataLength) => true;

        protected override byte[] GetData() => null;

        protected override string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : DecodeText(bytes);
        }
    }

    public partial class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool readable = true;
        private Texture2D decoded;

        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }

        public Texture2D texture
        {
            get
            {
                if (decoded != null) return decoded;
                if (!isDone) return null;
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(ReceivedBytes(), !readable))
                {
                    error = "Failed to decode the downloaded image";
                    return null;
                }
                decoded = tex;
                return decoded;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is DownloadHandlerTexture handler) return handler.texture;
            throw new InvalidOperationException("The request has no DownloadHandlerTexture");
        }
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;
        private readonly string uri;
        private AudioClip decoded;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            uri = url;
            this.audioType = audioType;
        }

        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.AbsoluteUri, audioType) { }

        /// <summary>
        /// This stub never reads either flag; in Unity they decide whether the clip streams and
        /// whether it stays compressed.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        public AudioClip audioClip
        {
            get
            {
                if (decoded != null) return decoded;
                if (!isDone) return null;
                decoded = AudioDecoding.Decode(ReceivedBytes(), audioType, Path.GetFileNameWithoutExtension(uri ?? string.Empty));
                if (decoded == null) error = "Failed to decode the downloaded audio";
                return decoded;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is DownloadHandlerAudioClip handler) return handler.audioClip;
            throw new InvalidOperationException("The request has no DownloadHandlerAudioClip");
        }
    }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public byte[] data => payload;
        public string contentType { get; set; }
        public float progress { get; internal set; }

        public virtual void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data == null ? null : (byte[])data.Clone();
        }
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);

        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri?.AbsoluteUri, false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) => GetTexture(uri?.AbsoluteUri, nonReadable);
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri?.AbsoluteUri, audioType);
    }
}
