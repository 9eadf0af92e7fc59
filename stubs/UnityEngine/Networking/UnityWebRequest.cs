// Stand-in for UnityEngine.Networking (not Unity): UnityWebRequest.Get of a local file or a loopback http URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient();
        private static readonly List<UnityWebRequest> running = new List<UnityWebRequest>();
        private Task<byte[]> task;
        private UnityWebRequestAsyncOperation operation;

        public string url { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        /// <summary>
        /// Progress jumps straight from 0 to 1 when the request finishes, unlike Unity, which
        /// reports partial progress while the download runs.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;

        static UnityWebRequest()
        {
            Host.frameHooks.Add(() =>
            {
                foreach (UnityWebRequest r in running.ToArray())
                    if (r.task.IsCompleted) r.Finish();
            });
        }

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            var uri = new Uri(url, UriKind.Absolute);
            // Only file URLs and loopback http or https URLs are fetched; any other host fails as
            // a connection error, unlike Unity, which contacts remote hosts.
            if (uri.IsFile) task = File.ReadAllBytesAsync(uri.LocalPath);
            else if (uri.IsLoopback && (uri.Scheme == "http" || uri.Scheme == "https")) task = Get(uri);
            else task = Task.FromException<byte[]>(new HttpRequestException("Cannot resolve destination host"));
            running.Add(this);
            return operation;
        }

        private static async Task<byte[]> Get(Uri uri)
        {
            using HttpResponseMessage response = await client.GetAsync(uri);
            // A failing status leaves downloadHandler.data null, unlike Unity, which keeps the
            // response body on a protocol error.
            if (!response.IsSuccessStatusCode) throw new InvalidDataException("HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private void Finish()
        {
            running.Remove(this);
            if (task.IsCompletedSuccessfully)
            {
                downloadHandler.data = task.Result;
                result = Result.Success;
            }
            else
            {
                Exception e = task.Exception?.GetBaseException();
                result = e is InvalidDataException ? Result.ProtocolError : Result.ConnectionError;
                error = e?.Message;
            }
            operation.Complete();
        }

        public void Dispose()
        {
            running.Remove(this);
        }
    }
}
