// Stand-in for UnityWebRequest, reading file:/// paths only: an audio request succeeds for a file
// that exists and starts with an Ogg page ("OggS"), and fails with an error text otherwise.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking;

public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

public sealed class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

    readonly string _uri;
    internal AudioClip Clip;
    internal UnityWebRequest(string uri) { _uri = uri; }

    public Result result { get; private set; }
    public string error { get; private set; }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        const string scheme = "file:///";
        string path = _uri.StartsWith(scheme) ? _uri.Substring(scheme.Length) : null;
        if (path == null || !File.Exists(path)) (result, error) = (Result.ConnectionError, "Cannot read " + _uri);
        else if (!File.ReadAllBytes(path).AsSpan().StartsWith(Encoding.ASCII.GetBytes("OggS"))) (result, error) = (Result.DataProcessingError, "Not an Ogg stream: " + _uri);
        else { result = Result.Success; Clip = new AudioClip(); }
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    public void Dispose() { }
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
}

public static class DownloadHandlerAudioClip
{
    public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
}
