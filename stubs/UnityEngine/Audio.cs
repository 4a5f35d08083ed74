// Stand-in for Unity's audio and web-request types. AudioSource plays nothing: it keeps time on the
// engine clock. Files are read from file:// URIs and decoded with the NLayer and NVorbis packages.
using System;
using System.IO;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        /// <summary>Seconds.</summary>
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Only the length is kept, as samples over frequency (44100 * 180 at 44100 gives 180
            // seconds). The clip holds no sample data, and channels and stream are ignored.
            return new AudioClip { name = name, length = lengthSamples / (float)frequency };
        }
    }

    public sealed class AudioSource : Component
    {
        private float _volume = 1f, _startedAt, _pausedAt;
        private bool _playing, _paused;

        public AudioClip clip { get; set; }
        public bool playOnAwake, loop, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public float spatialBlend, dopplerLevel;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }

        /// <summary>True while playing, until the clip's length has run out on the engine clock unless loop is set.</summary>
        public bool isPlaying
        {
            get { return _playing && !_paused && clip != null && (loop || Engine.Clock - _startedAt < clip.length); }
        }

        /// <summary>Starts the clip from its beginning.</summary>
        public void Play() { _playing = clip != null; _paused = false; _startedAt = Engine.Clock; }

        public void Pause()
        {
            if (_paused || !_playing) { return; }
            _paused = true;
            _pausedAt = Engine.Clock;
        }

        public void UnPause()
        {
            if (!_paused) { return; }
            _paused = false;
            _startedAt += Engine.Clock - _pausedAt;
        }

        public void Stop() { _playing = false; _paused = false; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _uri;

        internal UnityWebRequest(string uri, DownloadHandler handler) { _uri = uri; downloadHandler = handler; }

        public DownloadHandler downloadHandler { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>Reads the file behind a file:// URI; anything else, or a file that can't be read, ends in an error.</summary>
        public void SendWebRequest()
        {
            // The request runs to completion inside this call and returns nothing to wait on,
            // whereas Unity's returns an operation that completes over later frames.
            try
            {
                var uri = new Uri(_uri);
                if (!uri.IsFile) { throw new NotSupportedException("Only file:// URIs can be read here: " + _uri); }
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            isDone = true;
        }

        public void Abort()
        {
            if (isDone) { return; }
            result = Result.ConnectionError;
            error = "Request aborted";
            isDone = true;
        }

        /// <summary>
        /// This only drops the downloaded bytes, so GetContent returns null afterwards.
        /// </summary>
        public void Dispose() { downloadHandler.data = null; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;

        internal DownloadHandlerAudioClip(AudioType type) { _type = type; }

        /// <summary>Decodes the downloaded bytes; null where they don't decode as the request's audio type.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            if (handler.data == null) { return null; }
            try
            {
                using (var stream = new MemoryStream(handler.data))
                {
                    if (handler._type == AudioType.MPEG)
                    {
                        using (var mpeg = new MpegFile(stream)) { return Decoded(mpeg.ReadSamples, mpeg.Channels, mpeg.SampleRate); }
                    }
                    if (handler._type == AudioType.OGGVORBIS)
                    {
                        using (var vorbis = new VorbisReader(stream, false)) { return Decoded(vorbis.ReadSamples, vorbis.Channels, vorbis.SampleRate); }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static AudioClip Decoded(Func<float[], int, int, int> read, int channels, int frequency)
        {
            var buffer = new float[4096];
            long samples = 0;
            for (int count; (count = read(buffer, 0, buffer.Length)) > 0;) { samples += count; }
            return samples == 0 || channels <= 0 ? null : AudioClip.Create(string.Empty, (int)(samples / channels), channels, frequency, false);
        }
    }
}
