// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio) and its web request for loading
// audio clips (UnityEngine.Networking). There is no sound device: every play is recorded on the
// source, where a host can see it. A clip is loaded by reading the file behind a file URI and
// parsing it as a PCM WAV.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        WAV
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        /// <summary>
        /// In seconds.
        /// </summary>
        public float length { get; }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float playStartTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// Each clip that Play or PlayOneShot started, with its volume scale, in order.
        /// </summary>
        public List<(AudioClip Clip, float VolumeScale)> played { get; } = new List<(AudioClip Clip, float VolumeScale)>();

        /// <summary>
        /// From Play until Stop, or until the clip has run out when it does not loop.
        /// </summary>
        public bool isPlaying => playing && clip != null && (loop || Time.time - playStartTime < clip.length);

        public void Play()
        {
            playing = true;
            playStartTime = Time.time;
            played.Add((clip, 1f));
        }

        public void Stop()
        {
            playing = false;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            played.Add((clip, volumeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }

        public DownloadHandler downloadHandler { get; }

        public Result result { get; private set; }

        /// <summary>
        /// Reads the file behind the file URI at once, so the operation is done when it returns. A
        /// missing file is a connection error, data the handler cannot read a processing error.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
            }
            else
            {
                result = downloadHandler.ReceiveData(File.ReadAllBytes(path)) ? Result.Success : Result.DataProcessingError;
            }

            return new AsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public abstract class DownloadHandler
    {
        internal abstract bool ReceiveData(byte[] data);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string clipName;
        private AudioClip audioClip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            clipName = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath);
        }

        public bool streamAudio { get; set; }

        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest request)
        {
            return (request.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }

        /// <summary>
        /// Takes a RIFF WAVE file whose "fmt " chunk is PCM; the clip lasts as many seconds as the
        /// "data" chunk holds sample frames at the sample rate.
        /// </summary>
        internal override bool ReceiveData(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            {
                return false;
            }

            int channels = 0;
            int sampleRate = 0;
            int bitsPerSample = 0;
            int offset = 12;
            while (offset + 8 <= data.Length)
            {
                string chunkId = Encoding.ASCII.GetString(data, offset, 4);
                int chunkSize = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                if (chunkSize < 0 || body + chunkSize > data.Length)
                {
                    return false;
                }

                if (chunkId == "fmt " && chunkSize >= 16)
                {
                    if (BitConverter.ToInt16(data, body) != 1)
                    {
                        return false;
                    }

                    channels = BitConverter.ToInt16(data, body + 2);
                    sampleRate = BitConverter.ToInt32(data, body + 4);
                    bitsPerSample = BitConverter.ToInt16(data, body + 14);
                }
                else if (chunkId == "data")
                {
                    int frameSize = channels * bitsPerSample / 8;
                    if (frameSize <= 0 || sampleRate <= 0)
                    {
                        return false;
                    }

                    audioClip = new AudioClip(clipName, (float)(chunkSize / frameSize) / sampleRate);
                    return true;
                }

                offset = body + chunkSize + (chunkSize & 1);
            }

            return false;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
