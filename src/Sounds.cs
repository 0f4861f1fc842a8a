using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Belvodex.Maxim
{
    /// <summary>
    /// The sounds of the gun, read from plain 16-bit PCM WAV files next to the dll. Each file is
    /// read once.
    /// </summary>
    public static class Sounds
    {
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        public static AudioClip Load(string name)
        {
            if (clips.TryGetValue(name, out AudioClip clip)) return clip;
            string file = "sounds/" + name + ".wav";
            byte[] data = MaximPlugin.Host.ReadAsset(file);
            int format = 0, channels = 0, frequency = 0, bits = 0;
            // After the 12 bytes of the RIFF header come chunks, each an id, a length and its body,
            // padded to an even length.
            for (int at = 12; at + 8 <= data.Length; )
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int length = BitConverter.ToInt32(data, at + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(data, at + 8);
                    channels = BitConverter.ToInt16(data, at + 10);
                    frequency = BitConverter.ToInt32(data, at + 12);
                    bits = BitConverter.ToInt16(data, at + 22);
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16) throw new InvalidDataException(file + " is not 16-bit PCM");
                    float[] samples = new float[length / 2];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, at + 8 + 2 * i) / 32768f;
                    clip = AudioClip.Create(name, samples.Length / channels, channels, frequency, false);
                    clip.SetData(samples, 0);
                    clips[name] = clip;
                    return clip;
                }
                at += 8 + length + (length & 1);
            }
            throw new InvalidDataException(file + " has no sound data");
        }
    }
}
