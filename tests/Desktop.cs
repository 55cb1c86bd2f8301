using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vibe.MouseAndKeyboardSound.Tests;

/// <summary>
/// The desktop the tests run on: one UI thread for every form, settings and played sounds in a
/// folder of the run's own, and the X server (Xvfb) driven with xdotool as a user would.
/// </summary>
internal static class Desktop
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "vibe-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string SoundDir = Path.Combine(Home, "sound");
    public static readonly string SettingsFile = Path.Combine(Home, "config", "Vibe mouse and keyboard sound", "settings.json");
    public static readonly string MouseWav = Path.Combine(AppContext.BaseDirectory, "mouse.wav");
    public static readonly string KeyboardWav = Path.Combine(AppContext.BaseDirectory, "keyboard.wav");
    private static readonly BlockingCollection<Action> Work = new();

    static Desktop()
    {
        Directory.CreateDirectory(SoundDir);
        // Never the user's settings, and the sound card's stand-in from stubs/.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("VIBE_SOUND_FILE", Path.Combine(SoundDir, "sound.raw"));
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "asound.conf")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(dir, "stubs", "asound.conf"));

        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            foreach (Action action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs a test on the UI thread, with no settings file left from another test.</summary>
    public static void Run(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                File.Delete(SettingsFile);
                test();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                // Closed, not only disposed, so that each window removes its hook as on exit.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Starts the window as Program.Main does and waits until its startup has run.</summary>
    public static MainForm Start()
    {
        var form = new MainForm();
        form.Show();
        Pump(() => Field<bool>(form, "_initialized") || form.IsDisposed);
        return form;
    }

    public static void Pump(Func<bool> done, int milliseconds = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Presses OK on the first box with that title once it shows; true once it did.</summary>
    public static Func<bool> CloseBox(string title)
    {
        bool closed = false;
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (box is null) return;
            timer.Dispose();
            closed = true;
            box.Close();
        };
        timer.Start();
        return () => closed;
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static void Call(object target, Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    public static string Xdotool(string arguments)
    {
        var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>Whether the X server shows the program's window, which is what a user sees.</summary>
    public static bool WindowOnScreen() => Xdotool("search --onlyvisible --name \"^Vibe mouse and keyboard sound v1.0$\"") != "";

    /// <summary>The sounds that reach the sound card's stand-in while the action runs, each its samples.</summary>
    public static short[][] SoundsPlayedBy(Action action, int expected = 1)
    {
        string[] before = Directory.GetFiles(SoundDir);
        action();
        // A sound's samples land at once; for none to land, the whole wait is taken.
        Pump(() => expected > 0 && Directory.GetFiles(SoundDir).Except(before).Count(f => new FileInfo(f).Length > 0) >= expected,
            expected > 0 ? 5000 : 1000);
        Thread.Sleep(100);
        return Directory.GetFiles(SoundDir).Except(before).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => File.ReadAllBytes(f)).Select(b => Enumerable.Range(0, b.Length / 2).Select(i => BitConverter.ToInt16(b, i * 2)).ToArray())
            .ToArray();
    }

    public static int Peak(short[] samples) => samples.Max(s => Math.Abs((int)s));

    /// <summary>Writes a WAV file of 100 frames, every sample at half of full scale.</summary>
    public static string WriteWav(string name, ushort format, ushort bits, ushort channels = 1, bool extensible = false)
    {
        int frameBytes = bits / 8 * channels;
        byte[] sample = (format, bits) switch
        {
            (3, 32) => BitConverter.GetBytes(0.5f),
            (3, 64) => BitConverter.GetBytes(0.5),
            (1, 8) => new byte[] { 192 },
            _ => BitConverter.GetBytes(1 << (bits - 2)).Take(bits / 8).ToArray()
        };
        string path = Path.Combine(Home, name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF".ToCharArray());
        writer.Write(0);
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(extensible ? 40 : 16);
        writer.Write(extensible ? (ushort)0xFFFE : format);
        writer.Write(channels);
        writer.Write(8000);
        writer.Write(8000 * frameBytes);
        writer.Write((ushort)frameBytes);
        writer.Write(bits);
        if (extensible)
        {
            writer.Write((ushort)22);
            writer.Write(bits);
            writer.Write(0);
            writer.Write(format);
            writer.Write(new byte[14]);
        }

        writer.Write("data".ToCharArray());
        writer.Write(100 * frameBytes);
        for (int i = 0; i < 100 * channels; i++) writer.Write(sample);
        return path;
    }
}
