/*
 * Checks the rules the jobs rest on, one at a time. These are which WAV encodings WavSoundEngine
 * decodes and how loud they play, which input messages GlobalInputHook lets through, and what
 * SettingsStore returns when its file is missing or broken. Tests that touch sound, the X server
 * or the settings file go through Desktop.Run; the refusal test plays nothing and runs on the test
 * thread.
 */
using System.IO;
using System.Threading;
using Xunit;
using static Vibe.MouseAndKeyboardSound.Tests.Desktop;

namespace Vibe.MouseAndKeyboardSound.Tests;

/// <summary>The rules the jobs rest on: the WAV formats taken, the hook's filter, the settings file.</summary>
public class RuleTests
{
    [Theory]
    [InlineData(1, 8, 1, false)]
    [InlineData(1, 16, 2, false)]
    [InlineData(1, 24, 1, false)]
    [InlineData(1, 32, 1, false)]
    [InlineData(3, 64, 1, false)]
    [InlineData(3, 32, 1, true)]
    public void PcmAndFloatWavsAreTakenAndPlayAsTheyAre(ushort format, ushort bits, ushort channels, bool extensible) => Run(() =>
    {
        string wav = WriteWav($"taken-{format}-{bits}-{channels}-{extensible}.wav", format, bits, channels, extensible);
        using var engine = new WavSoundEngine();

        Assert.True(engine.TrySetMouseSound(wav, out string error), error);
        Assert.Equal(wav, engine.MouseSoundPath);
        short[][] played = SoundsPlayedBy(engine.PlayMouseClick);
        // Every written sample is half of full scale, so each encoding decodes to 16384 and plays
        // at that peak at the engine's default volume of 100.
        Assert.Equal(16384, Peak(played[0]));
    });

    [Theory]
    [InlineData("ADPCM", 2, 4)]
    [InlineData("12-bit PCM", 1, 12)]
    public void OtherEncodingsAreRefusedAndTheOldSoundStays(string kind, ushort format, ushort bits)
    {
        using var engine = new WavSoundEngine();
        // A good sound is set first so the refusal can be shown to leave it in place.
        Assert.True(engine.TrySetKeyboardSound(KeyboardWav, out _));

        // Format 2 is refused by its format code and 12-bit PCM by its sample width, though both
        // files are otherwise well formed.
        Assert.False(engine.TrySetKeyboardSound(WriteWav(kind + ".wav", format, bits), out string error), kind);
        Assert.NotEqual("", error);
        Assert.Equal(KeyboardWav, engine.KeyboardSoundPath);
    }

    [Fact]
    public void OnlyButtonAndKeyPressesRaiseTheHooksEvents() => Run(() =>
    {
        int clicks = 0, keys = 0;
        using var hook = new GlobalInputHook();
        hook.MouseClicked += (_, _) => Interlocked.Increment(ref clicks);
        hook.KeyPressed += (_, _) => Interlocked.Increment(ref keys);
        hook.Start();

        void Expect(string input, int expectedClicks, int expectedKeys)
        {
            Xdotool(input);
            // The counts are totals since Start, so a step that should add nothing expects the
            // same numbers as the step before.
            Pump(() => clicks == expectedClicks && keys == expectedKeys && expectedClicks + expectedKeys > 0, 2000);
            // The input is paired with the counts so that a failure names its step.
            Assert.Equal((input, expectedClicks, expectedKeys), (input, clicks, keys));
        }

        Expect("mousemove 0 0 mousedown 3", 1, 0);
        Expect("mouseup 3", 1, 0);
        // Buttons 4 and 5 are the wheel, so they add nothing, while button 9 arrives as a press
        // and counts.
        Expect("click 4 click 5", 1, 0);
        Expect("click 9", 2, 0);
        // A key-down counts and a key-up does not; alt+shift then gives two more key-downs, taking
        // the total from 1 to 3.
        Expect("keydown shift", 2, 1);
        Expect("keyup shift", 2, 1);
        Expect("key alt+shift", 2, 3);
    });

    [Fact]
    public void AMissingOrBrokenSettingsFileGivesTheDefaults() => Run(() =>
    {
        AppSettings missing = SettingsStore.Load("m.wav", "k.wav");
        // A missing file gives the passed paths and every flag true.
        Assert.Equal(("m.wav", "k.wav", true, true, true, true), (missing.MouseSoundPath, missing.KeyboardSoundPath,
            missing.MouseEnabled, missing.KeyboardEnabled, missing.UseDefaultMouseSound, missing.UseDefaultKeyboardSound));

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Text that is not JSON makes the deserializer throw, which Load treats as a first start.
        File.WriteAllText(SettingsFile, "{ not json");
        Assert.Equal("m.wav", SettingsStore.Load("m.wav", "k.wav").MouseSoundPath);
    });
}
