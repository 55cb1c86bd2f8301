using System;
using System.IO;
using System.Media;
using System.Text;

namespace Vibe.MouseAndKeyboardSound;

/// <summary>
/// Holds the mouse and keyboard sounds and plays them at the set volume. A file is decoded once
/// when it is chosen; each play scales the samples and hands SoundPlayer a 16-bit PCM WAV, the
/// format it plays everywhere.
/// </summary>
public sealed class WavSoundEngine : IDisposable
{
    private const ushort FormatPcm = 1;
    private const ushort FormatFloat = 3;
    private const ushort FormatExtensible = 0xFFFE;

    private SoundPlayer? _mousePlayer;
    private SoundPlayer? _keyboardPlayer;
    private Sound? _mouseSound;
    private Sound? _keyboardSound;

    /// <summary>Loudness from 0 (silent) to 100 (the file as it is).</summary>
    public int Volume { get; set; } = 100;

    public string MouseSoundPath => _mouseSound?.Path ?? "";

    public string KeyboardSoundPath => _keyboardSound?.Path ?? "";

    public bool TrySetMouseSound(string path, out string error) => TryLoad(path, ref _mouseSound, out error);

    public bool TrySetKeyboardSound(string path, out string error) => TryLoad(path, ref _keyboardSound, out error);

    public void PlayMouseClick() => Play(_mouseSound, ref _mousePlayer);

    public void PlayKeyPress() => Play(_keyboardSound, ref _keyboardPlayer);

    public void Dispose()
    {
        _mousePlayer?.Stop();
        _keyboardPlayer?.Stop();
        _mousePlayer?.Dispose();
        _keyboardPlayer?.Dispose();
    }

    private static bool TryLoad(string path, ref Sound? target, out string error)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Путь к файлу не указан.");
            string fullPath = System.IO.Path.GetFullPath(path);
            if (!File.Exists(fullPath))
                throw new InvalidDataException("Файл не найден: " + fullPath);

            // Only a fully decoded file replaces the sound in use, so a bad choice keeps the old one.
            target = Decode(fullPath, File.ReadAllBytes(fullPath));
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static Sound Decode(string path, byte[] file)
    {
        if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || Encoding.ASCII.GetString(file, 8, 4) != "WAVE")
            throw new InvalidDataException("Файл не является WAV-файлом (RIFF/WAVE).");

        // ASCII reads one byte a character, so chunk ids are read exactly.
        using var reader = new BinaryReader(new MemoryStream(file, 12, file.Length - 12), Encoding.ASCII);
        ushort format = 0, channels = 0, bits = 0;
        int sampleRate = 0;
        byte[]? data = null;
        long length = reader.BaseStream.Length;
        while (length - reader.BaseStream.Position >= 8)
        {
            string id = new string(reader.ReadChars(4));
            long size = Math.Min(reader.ReadUInt32(), length - reader.BaseStream.Position);
            long next = reader.BaseStream.Position + size + (size & 1);
            if (id == "fmt " && size >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadBytes(6);
                bits = reader.ReadUInt16();
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its sub-format GUID.
                if (format == FormatExtensible && size >= 26)
                {
                    reader.ReadBytes(8);
                    format = reader.ReadUInt16();
                }
            }
            else if (id == "data")
            {
                data = reader.ReadBytes((int)size);
            }

            reader.BaseStream.Position = Math.Min(next, length);
        }

        bool pcm = format == FormatPcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
        bool ieeeFloat = format == FormatFloat && (bits == 32 || bits == 64);
        if (!pcm && !ieeeFloat || channels == 0 || sampleRate <= 0)
            throw new InvalidDataException(
                "Неподдерживаемый формат WAV: нужен PCM (8, 16, 24 или 32 бит) или IEEE float (32 или 64 бит).");

        int sampleBytes = bits / 8;
        int count = (data?.Length ?? 0) / (sampleBytes * channels) * channels;
        if (count == 0)
            throw new InvalidDataException("В WAV-файле нет звуковых данных.");

        var samples = new short[count];
        for (int i = 0; i < count; i++)
        {
            int at = i * sampleBytes;
            double value = (format, bits) switch
            {
                (FormatPcm, 8) => (data![at] - 128) / 128.0,
                (FormatPcm, 16) => BitConverter.ToInt16(data!, at) / 32768.0,
                (FormatPcm, 24) => ((data![at] | data[at + 1] << 8 | data[at + 2] << 16) << 8 >> 8) / 8388608.0,
                (FormatPcm, _) => BitConverter.ToInt32(data!, at) / 2147483648.0,
                (_, 32) => BitConverter.ToSingle(data!, at),
                _ => BitConverter.ToDouble(data!, at)
            };
            // Scaled by 32768, so 16-bit samples come back as they were.
            samples[i] = (short)Math.Max(-32768, Math.Min(32767, Math.Round(value * 32768)));
        }

        return new Sound(path, samples, channels, sampleRate);
    }

    private void Play(Sound? sound, ref SoundPlayer? player)
    {
        if (sound is null) return;

        // Mono's player starts the device only once its half-second buffer is full and writes
        // whole periods only, so 0.625 s of silence follows the sound, or a click would never
        // sound there. Elsewhere the next play cuts the silence short.
        int silentSamples = sound.SampleRate * sound.Channels * 5 / 8;
        int dataBytes = (sound.Samples.Length + silentSamples) * 2;
        var wav = new MemoryStream(44 + dataBytes);
        using (var writer = new BinaryWriter(wav, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF".ToCharArray());
            writer.Write(36 + dataBytes);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write(FormatPcm);
            writer.Write((ushort)sound.Channels);
            writer.Write(sound.SampleRate);
            writer.Write(sound.SampleRate * sound.Channels * 2);
            writer.Write((ushort)(sound.Channels * 2));
            writer.Write((ushort)16);
            writer.Write("data".ToCharArray());
            writer.Write(dataBytes);
            // Volume is read at every play, so a change holds from the next sound on.
            int volume = Volume;
            foreach (short sample in sound.Samples)
                writer.Write((short)(sample * volume / 100));
            writer.Write(new byte[silentSamples * 2]);
        }

        wav.Position = 0;
        // A player of its own for each sound, since the hook plays from its own thread while an
        // earlier sound may still be playing.
        player = new SoundPlayer(wav);
        player.Play();
    }

    private sealed class Sound
    {
        public Sound(string path, short[] samples, int channels, int sampleRate)
        {
            Path = path;
            Samples = samples;
            Channels = channels;
            SampleRate = sampleRate;
        }

        public string Path { get; }
        public short[] Samples { get; }
        public int Channels { get; }
        public int SampleRate { get; }
    }
}
