/*
 * Drives MainForm end to end on the test desktop. Each test runs on the UI thread through
 * Desktop.Run, starts the window with Start, then acts on it with xdotool or by calling its
 * private handlers and fields by reflection. It then checks what the window shows, what was
 * written to the settings file and the samples that land in the sound directory. Saved reads the
 * file back after each step, and Expected gives the samples a bundled 16-bit WAV should play at a
 * given volume. Each test relies on Run having deleted the settings file first, so Start sees
 * first-start defaults unless the test saved its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;
using static Vibe.MouseAndKeyboardSound.Tests.Desktop;

namespace Vibe.MouseAndKeyboardSound.Tests;

/// <summary>The jobs of the program, each through MainForm as Program.Main starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the file afresh at each call, so every assertion sees what was last written; it throws
    /// if nothing has been saved yet.
    /// </summary>
    private static AppSettings Saved() => JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!;

    [Fact]
    public void StartShowsTheStoredSettingsAndLoadsTheBundledSounds() => Run(() =>
    {
        // Saved before Start so the window loads these values instead of the defaults; the
        // keyboard fields keep their defaults, which the checked keyboard box below confirms.
        SettingsStore.Save(new AppSettings { MouseEnabled = false, Volume = 30, MouseSoundPath = "/nowhere/gone.wav", UseDefaultMouseSound = false });
        var form = Start();

        Assert.Equal("Vibe mouse and keyboard sound v1.0", form.Text);
        Assert.False(Field<CheckBox>(form, "_mouseCheckBox").Checked);
        Assert.True(Field<CheckBox>(form, "_keyboardCheckBox").Checked);
        Assert.Equal(30, Field<TrackBar>(form, "_volumeTrackBar").Value);
        // The label shows the slider's value with a percent sign.
        Assert.Equal("30%", Field<Label>(form, "_volumeValueLabel").Text);
        // The chosen file no longer loads, so the bundled one is taken, and that is saved.
        Assert.Equal(MouseWav, Field<TextBox>(form, "_mouseSoundTextBox").Text);
        Assert.Equal(KeyboardWav, Field<TextBox>(form, "_keyboardSoundTextBox").Text);
        // Read from the file, not from the form, so the fallback is shown to be written back, both
        // the flag and the path.
        Assert.True(Saved().UseDefaultMouseSound);
        Assert.Equal(MouseWav, Saved().MouseSoundPath);
    });

    [Fact]
    public void StartWithNoLoadableMouseSoundShowsTheErrorAndCloses() => Run(() =>
    {
        // With settings deleted by Run, the start takes the bundled path, so moving that file away
        // leaves no mouse sound to load.
        File.Move(MouseWav, MouseWav + ".away");
        try
        {
            // Armed before Start so its timer is already ticking when the box shows during
            // startup.
            var boxClosed = CloseBox("Ошибка запуска");
            var form = Start();
            // Waits up to five seconds for the form to close itself once the box is dismissed.
            Pump(() => form.IsDisposed);

            Assert.True(boxClosed());
            Assert.True(form.IsDisposed);
        }
        finally
        {
            // Put back in finally, since the other tests need the bundled file even if this one
            // fails.
            File.Move(MouseWav + ".away", MouseWav);
        }
    });

    [Fact]
    public void ClicksPlayTheMouseSoundWhileItsBoxIsChecked() => Run(() =>
    {
        var form = Start();
        // The corner is outside the centred window, as a click on the desktop.
        short[][] played = SoundsPlayedBy(() => Xdotool("mousemove 0 0 click 1"));
        Assert.Single(played);
        // Peaks are compared because the played file also holds the trailing silence, so the
        // lengths differ; at the default volume of 80 a sample of 10000 plays as 8000.
        Assert.Equal(Peak(Expected(MouseWav, 80)), Peak(played[0]));

        Field<CheckBox>(form, "_mouseCheckBox").Checked = false;
        // With expected 0 the whole one-second wait is taken, so a late sound would still be seen.
        Assert.Empty(SoundsPlayedBy(() => Xdotool("click 1"), expected: 0));
    });

    [Fact]
    public void KeyPressesPlayTheKeyboardSoundWhileItsBoxIsChecked() => Run(() =>
    {
        var form = Start();
        // Shift, since the key goes to the focused window, which may be this one.
        short[][] played = SoundsPlayedBy(() => Xdotool("key shift"));
        Assert.Single(played);
        Assert.Equal(Peak(Expected(KeyboardWav, 80)), Peak(played[0]));

        Field<CheckBox>(form, "_keyboardCheckBox").Checked = false;
        Assert.Empty(SoundsPlayedBy(() => Xdotool("key shift"), expected: 0));
    });

    [Fact]
    public void ATypedMouseSoundIsTakenAndSavedAndABadOneKeepsTheOld() => Run(() =>
    {
        var form = Start();
        var box = Field<TextBox>(form, "_mouseSoundTextBox");
        // A 32-bit float file whose samples are all 0.5, which decodes to 0.5 * 32768 = 16384.
        string floatWav = WriteWav("float.wav", 3, 32);

        // The spaces and quotes around the path must be stripped, since the box afterwards shows
        // the bare path.
        box.Text = "  \"" + floatWav + "\" ";
        // Enter is simulated by calling the private handler by reflection, with the box as sender.
        Call(form, typeof(MainForm), "PathTextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
        Assert.Equal(floatWav, box.Text);
        Assert.Equal(floatWav, Saved().MouseSoundPath);
        // A file other than the bundled one clears the default flag.
        Assert.False(Saved().UseDefaultMouseSound);
        // 16384 at volume 80 plays as 16384 * 80 / 100 = 13107 in integer division.
        Assert.Equal(16384 * 80 / 100, Peak(SoundsPlayedBy(() => Xdotool("mousemove 0 0 click 1"))[0]));

        // An empty path, a missing file and a file that is JSON rather than RIFF/WAVE are each
        // refused, each with its own error box.
        foreach (string bad in new[] { "", Path.Combine(Home, "missing.wav"), SettingsFile })
        {
            var boxClosed = CloseBox("Неверный звуковой файл");
            box.Text = bad;
            Call(form, typeof(MainForm), "PathTextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
            Assert.True(boxClosed());
            // Each refusal puts the last good path back in the box and leaves the saved one as it
            // was.
            Assert.Equal(floatWav, box.Text);
            Assert.Equal(floatWav, Saved().MouseSoundPath);
        }

        // Choosing the bundled file again marks it as the default.
        box.Text = MouseWav;
        Call(form, typeof(MainForm), "PathTextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
        Assert.True(Saved().UseDefaultMouseSound);
    });

    [Fact]
    public void AKeyboardSoundIsTakenWhenItsBoxIsLeft() => Run(() =>
    {
        var form = Start();
        var box = Field<TextBox>(form, "_keyboardSoundTextBox");
        // An 8-bit PCM file of bytes 192, which decode to (192 - 128) / 128 = 0.5, so 16384 before
        // volume.
        string pcmWav = WriteWav("pcm8.wav", 1, 8);

        box.Text = pcmWav;
        // Calling the protected OnLeave raises Leave as losing focus would, with no Enter pressed.
        Call(box, typeof(Control), "OnLeave", EventArgs.Empty);
        Assert.Equal(pcmWav, Saved().KeyboardSoundPath);
        Assert.False(Saved().UseDefaultKeyboardSound);
        // 13107 again, from 16384 at volume 80.
        Assert.Equal(16384 * 80 / 100, Peak(SoundsPlayedBy(() => Xdotool("key shift"))[0]));
    });

    [Fact]
    public void TheVolumeScalesThePlayedSoundAndIsSavedOnMouseUp() => Run(() =>
    {
        var form = Start();
        var slider = Field<TrackBar>(form, "_volumeTrackBar");

        // Each slider change takes effect at the next play; the first click also moves the pointer
        // out of the window.
        slider.Value = 100;
        int full = Peak(SoundsPlayedBy(() => Xdotool("mousemove 0 0 click 1"))[0]);
        slider.Value = 50;
        int half = Peak(SoundsPlayedBy(() => Xdotool("click 1"))[0]);
        slider.Value = 0;
        int silent = Peak(SoundsPlayedBy(() => Xdotool("click 1"))[0]);

        Assert.Equal(Peak(Expected(MouseWav, 100)), full);
        // Each sample plays as s * 50 / 100, which truncates toward zero, so the half peak equals
        // full / 2 for positive and negative peaks alike.
        Assert.Equal(full / 2, half);
        Assert.Equal(0, silent);
        // The label follows the slider with no mouse-up.
        Assert.Equal("0%", Field<Label>(form, "_volumeValueLabel").Text);

        // The mouse-up that ends a drag saves the value.
        Call(slider, typeof(Control), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Assert.Equal(0, Saved().Volume);
    });

    [Fact]
    public void TheSettingsComeBackAtTheNextStart() => Run(() =>
    {
        using (var form = Start())
        {
            Field<CheckBox>(form, "_keyboardCheckBox").Checked = false;
            Field<TrackBar>(form, "_volumeTrackBar").Value = 40;
            form.Close();
        }

        // The file must hold both changes once the first window is gone.
        Assert.False(Saved().KeyboardEnabled);
        Assert.Equal(40, Saved().Volume);
        // Run deleted the file only before the test, so the second Start reads what the first
        // window left.
        var next = Start();
        Assert.False(Field<CheckBox>(next, "_keyboardCheckBox").Checked);
        Assert.Equal(40, Field<TrackBar>(next, "_volumeTrackBar").Value);
    });

    [Fact]
    public void MinimizingHidesToTheTrayWhoseMenuOpensAndExits() => Run(() =>
    {
        var form = Start();
        var tray = Field<NotifyIcon>(form, "_trayIcon");
        ToolStripItem Item(string text) =>
            Field<ContextMenuStrip>(form, "_trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        // Minimized through the window manager, as by the title bar's button.
        Xdotool("search --name \"^Vibe mouse and keyboard sound v1.0$\" windowminimize");
        // Waits for the window to leave the screen and for the tray icon to show.
        Pump(() => tray.Visible && !WindowOnScreen());
        Assert.False(WindowOnScreen());
        Assert.True(tray.Visible);

        // The menu item is clicked in code rather than through the tray.
        Item("Открыть").PerformClick();
        Pump(() => WindowOnScreen() && !tray.Visible);
        // It must stay up once the window manager has had its say.
        Pump(() => false, 500);
        Assert.True(WindowOnScreen());
        Assert.False(tray.Visible);

        // A value set without a mouse-up must still be in the file after Exit.
        Field<TrackBar>(form, "_volumeTrackBar").Value = 65;
        Item("Выход").PerformClick();
        Pump(() => form.IsDisposed);
        Assert.True(form.IsDisposed);
        Assert.Equal(65, Saved().Volume);
        // The hook is removed: a click plays nothing.
        Assert.Empty(SoundsPlayedBy(() => Xdotool("mousemove 0 0 click 1"), expected: 0));
    });

    [Fact]
    public void TheStatusBarShowsTheAboutDialogAndOpensTheLinks() => Run(() =>
    {
        var form = Start();
        ToolStripItem Link(string text) =>
            form.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        string[] aboutTexts = Array.Empty<string>();
        // Armed before the click so it finds the dialog once it shows, copies its controls' texts
        // and presses OK.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form? about = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "О программе");
            if (about is null) return;
            timer.Dispose();
            // The texts are copied before OK is pressed, since pressing it closes the dialog.
            aboutTexts = about.Controls.Cast<Control>().Select(c => c.Text).ToArray();
            about.Controls.OfType<Button>().Single(b => b.Text == "ОК").PerformClick();
        };
        timer.Start();
        Link("О программе").PerformClick();
        Assert.Contains("Vibe mouse and keyboard sound", aboutTexts);
        Assert.Contains("Версия 1.0", aboutTexts);
        Assert.Contains("https://author-site.example/vibe-mouse-and-keyboard-sound/index.html", aboutTexts);

        // This desktop has no URL handler that Mono reaches, so each link gives the warning.
        foreach (string text in new[] { "Сайт программы", "Поддержать автора" })
        {
            // A fresh watcher for each link, since each one disposes its timer after closing one
            // box.
            var boxClosed = CloseBox("Ошибка открытия ссылки");
            Link(text).PerformClick();
            Assert.True(boxClosed());
        }
    });

    /// <summary>The samples a WAV file of 16-bit PCM plays at that volume.</summary>
    private static short[] Expected(string wav, int volume)
    {
        // Skips the 44-byte header and reads the rest as 16-bit samples, scaled with the same
        // integer arithmetic as the engine; this holds only for a file whose data starts at byte
        // 44.
        byte[] file = File.ReadAllBytes(wav);
        return Enumerable.Range(0, (file.Length - 44) / 2)
            .Select(i => (short)(BitConverter.ToInt16(file, 44 + i * 2) * volume / 100)).ToArray();
    }
}
