/*
 * A tray-capable Windows Forms window that plays one WAV sound for mouse clicks and another for
 * key presses, with a volume slider and per-device on/off switches. The constructor loads saved
 * settings, builds the controls and wires _inputHook's MouseClicked and KeyPressed events to
 * _soundEngine. Sounds are loaded and the hook is started only when the form is first shown. Path
 * edits, browse results, checkbox toggles and slider releases go through _soundEngine first and
 * are then persisted with SettingsStore. Minimizing hides the window behind a tray icon, and
 * closing saves the current state and disposes the hook and sound engine.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace Vibe.MouseAndKeyboardSound;

public sealed class MainForm : Form
{
    /// <summary>
    /// When true, hides the donate link and the separator before it in the status bar; the site
    /// link and about link stay visible either way.
    /// </summary>
    private const bool NoLink = false;
    private const string ProductTitle = "Vibe mouse and keyboard sound";
    private const string ProductVersion = "1.0";
    private const string SiteUrl = "https://author-site.example/vibe-mouse-and-keyboard-sound/index.html";
    private const string DonateUrl = "https://author-site.example/donate/index.html";

    private readonly CheckBox _mouseCheckBox;
    private readonly TextBox _mouseSoundTextBox;
    private readonly Button _mouseBrowseButton;
    private readonly CheckBox _keyboardCheckBox;
    private readonly TextBox _keyboardSoundTextBox;
    private readonly Button _keyboardBrowseButton;
    private readonly TrackBar _volumeTrackBar;
    private readonly Label _volumeValueLabel;
    private readonly Label _hintLabel;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly GlobalInputHook _inputHook;
    private readonly WavSoundEngine _soundEngine;
    private readonly AppSettings _settings;
    private readonly string _defaultMousePath;
    private readonly string _defaultKeyboardPath;

    /// <summary>
    /// Set before every programmatic Close so the closing handler can tell an intended exit from
    /// the user closing the window.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Limits the tray balloon to the first minimize of each run.
    /// </summary>
    private bool _balloonShown;
    /// <summary>
    /// Stays false until MainForm_Shown has loaded both sounds and started the hook; the checkbox
    /// handlers skip saving until then.
    /// </summary>
    private bool _initialized;

    public MainForm()
    {
        LoadApplicationIcon();

        Text = ProductTitle + " v" + ProductVersion;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(700, 370);
        Font = new Font("Segoe UI", 10F);

        // Default sounds are expected beside the executable; InitializeSounds falls back to these
        // paths when the configured files fail to load.
        _defaultMousePath = Path.Combine(AppContext.BaseDirectory, "mouse.wav");
        _defaultKeyboardPath = Path.Combine(AppContext.BaseDirectory, "keyboard.wav");
        // The default paths are passed in, so the loaded settings can start from the bundled files
        // when nothing has been saved yet.
        _settings = SettingsStore.Load(_defaultMousePath, _defaultKeyboardPath);
        _soundEngine = new WavSoundEngine();

        _mouseCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "Озвучивать мышь",
            Checked = _settings.MouseEnabled,
            Location = new Point(24, 20)
        };

        var mouseSoundLabel = new Label
        {
            AutoSize = true,
            Text = "Звук мыши:",
            Location = new Point(24, 55)
        };

        _mouseSoundTextBox = new TextBox
        {
            Location = new Point(24, 78),
            Size = new Size(565, 28),
            Text = _settings.MouseSoundPath
        };

        _mouseBrowseButton = new Button
        {
            Text = "Обзор...",
            Location = new Point(598, 76),
            Size = new Size(78, 31)
        };

        _keyboardCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "Озвучивать клавиатуру",
            Checked = _settings.KeyboardEnabled,
            Location = new Point(24, 125)
        };

        var keyboardSoundLabel = new Label
        {
            AutoSize = true,
            Text = "Звук клавиатуры:",
            Location = new Point(24, 160)
        };

        _keyboardSoundTextBox = new TextBox
        {
            Location = new Point(24, 183),
            Size = new Size(565, 28),
            Text = _settings.KeyboardSoundPath
        };

        _keyboardBrowseButton = new Button
        {
            Text = "Обзор...",
            Location = new Point(598, 181),
            Size = new Size(78, 31)
        };

        var volumeLabel = new Label
        {
            AutoSize = true,
            Text = "Громкость озвучивания:",
            Location = new Point(24, 230)
        };

        _volumeValueLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(598, 226),
            Size = new Size(78, 26),
            Text = _settings.Volume + "%"
        };

        _volumeTrackBar = new TrackBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = _settings.Volume,
            TickFrequency = 10,
            SmallChange = 5,
            LargeChange = 10,
            Location = new Point(18, 253),
            Size = new Size(665, 45)
        };

        _hintLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 299),
            Size = new Size(650, 35),
            ForeColor = SystemColors.GrayText,
            Text = "Поддерживаются WAV-файлы. Сверните окно — программа продолжит работать в трее."
        };

        Controls.Add(_mouseCheckBox);
        Controls.Add(mouseSoundLabel);
        Controls.Add(_mouseSoundTextBox);
        Controls.Add(_mouseBrowseButton);
        Controls.Add(_keyboardCheckBox);
        Controls.Add(keyboardSoundLabel);
        Controls.Add(_keyboardSoundTextBox);
        Controls.Add(_keyboardBrowseButton);
        Controls.Add(volumeLabel);
        Controls.Add(_volumeValueLabel);
        Controls.Add(_volumeTrackBar);
        Controls.Add(_hintLabel);
        BuildStatusBar();

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Открыть", null, (_, _) => RestoreFromTray());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Выход", null, (_, _) => ExitApplication());
        _trayIcon = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = ProductTitle,
            ContextMenuStrip = _trayMenu,
            Visible = false
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        _inputHook = new GlobalInputHook();
        // The checkbox is read when each event arrives, so unticking it silences that device at
        // once without stopping the hook.
        _inputHook.MouseClicked += (_, _) =>
        {
            if (_mouseCheckBox.Checked) _soundEngine.PlayMouseClick();
        };
        _inputHook.KeyPressed += (_, _) =>
        {
            if (_keyboardCheckBox.Checked) _soundEngine.PlayKeyPress();
        };

        _mouseBrowseButton.Click += (_, _) => BrowseForSound(isMouse: true);
        _keyboardBrowseButton.Click += (_, _) => BrowseForSound(isMouse: false);
        // Leaving a path box applies its text, so a typed path takes effect without pressing
        // Enter.
        _mouseSoundTextBox.Leave += (_, _) => ApplyMouseSoundFromTextBox(showError: true);
        _keyboardSoundTextBox.Leave += (_, _) => ApplyKeyboardSoundFromTextBox(showError: true);
        _mouseSoundTextBox.KeyDown += PathTextBox_KeyDown;
        _keyboardSoundTextBox.KeyDown += PathTextBox_KeyDown;

        _mouseCheckBox.CheckedChanged += (_, _) =>
        {
            // Checked was set from settings before this handler was attached; the guard also skips
            // saving until startup has finished.
            if (!_initialized) return;
            _settings.MouseEnabled = _mouseCheckBox.Checked;
            SettingsStore.Save(_settings);
        };

        _keyboardCheckBox.CheckedChanged += (_, _) =>
        {
            if (!_initialized) return;
            _settings.KeyboardEnabled = _keyboardCheckBox.Checked;
            SettingsStore.Save(_settings);
        };

        // Label, engine and settings follow every step of the slider, but nothing is written to
        // disk here.
        _volumeTrackBar.ValueChanged += (_, _) =>
        {
            _volumeValueLabel.Text = _volumeTrackBar.Value + "%";
            _soundEngine.Volume = _volumeTrackBar.Value;
            _settings.Volume = _volumeTrackBar.Value;
        };
        // Saving only on mouse or key release writes the settings once per drag instead of once
        // per step.
        _volumeTrackBar.MouseUp += (_, _) => SettingsStore.Save(_settings);
        _volumeTrackBar.KeyUp += (_, _) => SettingsStore.Save(_settings);

        // Sound loading and hook start happen in Shown rather than the constructor, so a startup
        // error can be shown over a visible window and then close it.
        Shown += MainForm_Shown;
        Resize += MainForm_Resize;
        FormClosing += MainForm_FormClosing;
    }

    private void BuildStatusBar()
    {
        var statusStrip = new StatusStrip
        {
            Dock = DockStyle.Bottom,
            SizingGrip = false,
            AutoSize = false,
            Height = 30,
            ShowItemToolTips = true
        };

        // Spring makes this empty label take the free width, pushing the link labels to the right
        // edge.
        var statusMessageLabel = new ToolStripStatusLabel
        {
            Spring = true
        };

        var aboutLabel = CreateStatusLink("О программе", "Информация о программе");
        var siteLabel = CreateStatusLink("Сайт программы", "Открыть сайт программы");
        var donateLabel = CreateStatusLink("Поддержать автора", "Открыть страницу поддержки автора");
        var separator = new ToolStripStatusLabel("|");

        separator.Visible = !NoLink;
        aboutLabel.LinkColor = Color.DarkOrange;
        donateLabel.LinkColor = Color.Green;
        donateLabel.Visible = !NoLink;

        aboutLabel.Click += (_, _) => ShowAboutDialog();
        siteLabel.Click += (_, _) => OpenUrl(SiteUrl);
        donateLabel.Click += (_, _) => OpenUrl(DonateUrl);

        statusStrip.Items.Add(statusMessageLabel);
        statusStrip.Items.Add(aboutLabel);
        // This separator is always visible; the stored separator variable is the one NoLink hides.
        statusStrip.Items.Add(new ToolStripStatusLabel("|"));
        statusStrip.Items.Add(siteLabel);
        statusStrip.Items.Add(separator);
        statusStrip.Items.Add(donateLabel);

        Controls.Add(statusStrip);
        // Bringing the strip to the front keeps docking from laying it over other controls.
        statusStrip.BringToFront();
    }

    private static ToolStripStatusLabel CreateStatusLink(string text, string toolTip)
    {
        return new ToolStripStatusLabel
        {
            Text = text,
            ToolTipText = toolTip,
            IsLink = true,
            LinkColor = Color.Blue,
            Spring = false
        };
    }

    private void ShowAboutDialog()
    {
        // Both the bitmap and the dialog are disposed when ShowDialog returns, so the picture box
        // never outlives its image.
        using var iconImage = LoadHighResolutionApplicationIconBitmap();
        using var dialog = CreateInformationDialog("О программе", new Size(550, 315));

        var iconPictureBox = new PictureBox
        {
            Location = new Point(24, 22),
            Size = new Size(48, 48),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = iconImage
        };

        var titleLabel = new Label
        {
            Text = ProductTitle,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 40),
            Location = new Point(84, 22),
            Size = new Size(440, 34)
        };

        var versionLabel = new Label
        {
            Text = "Версия " + ProductVersion,
            Font = new Font("Segoe UI", 10F, FontStyle.Regular),
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(86, 56),
            Size = new Size(438, 24)
        };

        var descriptionLabel = new Label
        {
            Text = "Программа для озвучивания нажатия кнопок мыши и клавиатуры",
            Font = new Font("Segoe UI", 10F, FontStyle.Regular),
            ForeColor = Color.FromArgb(60, 60, 60),
            Location = new Point(28, 98),
            Size = new Size(500, 65)
        };

        var authorLabel = new Label
        {
            Text = "© 2026 Sample Author. Все права защищены.",
            Font = new Font("Segoe UI", 10F, FontStyle.Regular),
            ForeColor = Color.FromArgb(60, 60, 60),
            Location = new Point(28, 185),
            AutoSize = true,
            Visible = true
        };

        var siteLink = new LinkLabel
        {
            Text = SiteUrl,
            Font = new Font("Segoe UI", 10F, FontStyle.Regular),
            LinkColor = Color.Blue,
            ActiveLinkColor = Color.DarkBlue,
            VisitedLinkColor = Color.Blue,
            Location = new Point(28, 210),
            AutoSize = true
        };

        siteLink.LinkClicked += (_, _) => OpenUrl(SiteUrl);

        var okButton = CreateDialogButton(dialog);

        dialog.Controls.Add(iconPictureBox);
        dialog.Controls.Add(titleLabel);
        dialog.Controls.Add(versionLabel);
        dialog.Controls.Add(descriptionLabel);
        dialog.Controls.Add(authorLabel);
        dialog.Controls.Add(siteLink);
        dialog.Controls.Add(okButton);

        dialog.AcceptButton = okButton;
        dialog.CancelButton = okButton;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The dialog reuses this form's icon and only shows it when one is set; DPI scaling from 96
    /// keeps the fixed coordinates in proportion on scaled displays.
    /// </summary>
    private Form CreateInformationDialog(string title, Size clientSize)
    {
        return new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = Icon is not null,
            ShowInTaskbar = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            AutoScaleDimensions = new SizeF(96F, 96F),
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = clientSize,
            Icon = Icon
        };
    }

    /// <summary>
    /// The button sits 24 px from the right and 20 px from the bottom; for a 550x315 client area it
    /// lands at (426, 263). DialogResult.OK closes the modal dialog without a click handler.
    /// </summary>
    private static Button CreateDialogButton(Form dialog)
    {
        var button = new Button
        {
            Text = "ОК",
            Size = new Size(100, 32),
            Location = new Point(dialog.ClientSize.Width - 124, dialog.ClientSize.Height - 52),
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
            DialogResult = DialogResult.OK,
            UseVisualStyleBackColor = true
        };
        return button;
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler; without it
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are shown to the user with the URL and exception text instead of being
            // thrown into the click handler.
            MessageBox.Show(
                this,
                "Не удалось открыть ссылку:\r\n" + url + "\r\n\r\nТехническая причина: " + ex.Message,
                "Ошибка открытия ссылки",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Tries the embedded icon resource first, then the icon associated with the executable, then
    /// the stock application icon, so Icon is never left unset even if loading throws.
    /// </summary>
    private void LoadApplicationIcon()
    {
        try
        {
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("Vibe.MouseAndKeyboardSound.icon.ico");
            if (iconStream is not null)
            {
                using var icon = new Icon(iconStream);
                // The stream-backed icon is disposed at the end of this block, so a clone is
                // stored on the form.
                Icon = (Icon)icon.Clone();
                return;
            }

            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            Icon = SystemIcons.Application;
        }
    }

    private Bitmap? LoadHighResolutionApplicationIconBitmap()
    {
        try
        {
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("Vibe.MouseAndKeyboardSound.icon.ico");
            if (iconStream is not null)
            {
                // Requesting 256x256 picks the largest frame in the .ico so the 48 px picture box
                // scales down instead of up; any failure falls back to the form's current icon,
                // which may give null.
                using var icon = new Icon(iconStream, new Size(256, 256));
                return icon.ToBitmap();
            }
        }
        catch
        {
        }

        return Icon?.ToBitmap();
    }

    /// <summary>
    /// Order matters: both sounds must load before the hook starts raising events, _initialized is
    /// set only after that, and the final save persists any fallback InitializeSounds chose.
    /// </summary>
    private void MainForm_Shown(object? sender, EventArgs e)
    {
        try
        {
            InitializeSounds();
            _soundEngine.Volume = _settings.Volume;
            _inputHook.Start();
            _initialized = true;
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            // Any startup failure, including a missing default WAV, ends the program after the
            // message because Close on the main form ends Application.Run.
            MessageBox.Show(this, ex.Message, "Ошибка запуска", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _allowExit = true;
            Close();
        }
    }

    /// <summary>
    /// For each device, tries the saved choice (the default file when its Use-default flag is set),
    /// then the default file; if both fail it throws, which MainForm_Shown turns into a startup
    /// error. Example: saved mouse path D:\old.wav was deleted and mouse.wav exists beside the
    /// program, so the second attempt succeeds, UseDefaultMouseSound becomes true, and the text box
    /// shows the default path.
    /// </summary>
    private void InitializeSounds()
    {
        var mouseCandidate = _settings.UseDefaultMouseSound ? _defaultMousePath : _settings.MouseSoundPath;
        if (!_soundEngine.TrySetMouseSound(mouseCandidate, out string mouseError))
        {
            string defaultMouseError = "Файл mouse.wav рядом с программой не найден или имеет неподдерживаемый формат.";
            // If the default file is missing the preset message is kept; otherwise the engine's
            // own error replaces it for the exception text.
            if (!File.Exists(_defaultMousePath) || !_soundEngine.TrySetMouseSound(_defaultMousePath, out defaultMouseError))
            {
                throw new InvalidOperationException(
                    "Не удалось загрузить звук мыши. Рядом с программой должен находиться файл mouse.wav либо выберите корректный PCM/Float WAV-файл.\r\n\r\n" + defaultMouseError);
            }

            _settings.UseDefaultMouseSound = true;
        }

        // The path is read back from the engine, not the candidate, so settings and text box hold
        // exactly what the engine loaded.
        _settings.MouseSoundPath = _soundEngine.MouseSoundPath;
        _mouseSoundTextBox.Text = _settings.MouseSoundPath;

        var keyboardCandidate = _settings.UseDefaultKeyboardSound ? _defaultKeyboardPath : _settings.KeyboardSoundPath;
        if (!_soundEngine.TrySetKeyboardSound(keyboardCandidate, out string keyboardError))
        {
            string defaultKeyboardError = "Файл keyboard.wav рядом с программой не найден или имеет неподдерживаемый формат.";
            if (!File.Exists(_defaultKeyboardPath) || !_soundEngine.TrySetKeyboardSound(_defaultKeyboardPath, out defaultKeyboardError))
            {
                throw new InvalidOperationException(
                    "Не удалось загрузить звук клавиатуры. Рядом с программой должен находиться файл keyboard.wav либо выберите корректный PCM/Float WAV-файл.\r\n\r\n" + defaultKeyboardError);
            }

            _settings.UseDefaultKeyboardSound = true;
        }

        _settings.KeyboardSoundPath = _soundEngine.KeyboardSoundPath;
        _keyboardSoundTextBox.Text = _settings.KeyboardSoundPath;
    }

    private void BrowseForSound(bool isMouse)
    {
        TextBox target = isMouse ? _mouseSoundTextBox : _keyboardSoundTextBox;
        using var dialog = new OpenFileDialog
        {
            Title = isMouse ? "Выберите звук мыши" : "Выберите звук клавиатуры",
            Filter = "WAV-файлы (*.wav)|*.wav|Все файлы (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // Opening the dialog on the current file only when it exists keeps an invalid typed path
        // from being passed to the dialog.
        string currentPath = target.Text.Trim();
        if (File.Exists(currentPath))
        {
            dialog.FileName = currentPath;
            string? directory = Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrWhiteSpace(directory))
                dialog.InitialDirectory = directory;
        }

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // Writing the chosen file into the box and then applying it reuses the same validation and
        // save path as typing.
        target.Text = dialog.FileName;
        if (isMouse)
            ApplyMouseSoundFromTextBox(showError: true);
        else
            ApplyKeyboardSoundFromTextBox(showError: true);
    }

    /// <summary>
    /// Shared by both path boxes; the sender decides which device to apply. Suppressing the key
    /// press stops Enter from reaching the box.
    /// </summary>
    private void PathTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.SuppressKeyPress = true;

        if (sender == _mouseSoundTextBox)
            ApplyMouseSoundFromTextBox(showError: true);
        else if (sender == _keyboardSoundTextBox)
            ApplyKeyboardSoundFromTextBox(showError: true);
    }

    /// <summary>
    /// Surrounding spaces and quotes are removed, so a pasted "C:\Sounds\click.wav" becomes
    /// C:\Sounds\click.wav. On success the settings are saved and the Use-default flag records
    /// whether the file is the bundled one; on failure the box reverts to the sound still loaded in
    /// the engine.
    /// </summary>
    private bool ApplyMouseSoundFromTextBox(bool showError)
    {
        string path = _mouseSoundTextBox.Text.Trim().Trim('"');
        if (_soundEngine.TrySetMouseSound(path, out string error))
        {
            _settings.UseDefaultMouseSound = PathsEqual(_soundEngine.MouseSoundPath, _defaultMousePath);
            _settings.MouseSoundPath = _soundEngine.MouseSoundPath;
            _mouseSoundTextBox.Text = _settings.MouseSoundPath;
            SettingsStore.Save(_settings);
            return true;
        }

        if (showError)
        {
            MessageBox.Show(this, "Не удалось установить звук мыши.\r\n\r\n" + error, "Неверный звуковой файл",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        _mouseSoundTextBox.Text = _soundEngine.MouseSoundPath;
        return false;
    }

    /// <summary>
    /// Keyboard counterpart of ApplyMouseSoundFromTextBox with the same trimming, save and revert
    /// behaviour.
    /// </summary>
    private bool ApplyKeyboardSoundFromTextBox(bool showError)
    {
        string path = _keyboardSoundTextBox.Text.Trim().Trim('"');
        if (_soundEngine.TrySetKeyboardSound(path, out string error))
        {
            _settings.UseDefaultKeyboardSound = PathsEqual(_soundEngine.KeyboardSoundPath, _defaultKeyboardPath);
            _settings.KeyboardSoundPath = _soundEngine.KeyboardSoundPath;
            _keyboardSoundTextBox.Text = _settings.KeyboardSoundPath;
            SettingsStore.Save(_settings);
            return true;
        }

        if (showError)
        {
            MessageBox.Show(this, "Не удалось установить звук клавиатуры.\r\n\r\n" + error, "Неверный звуковой файл",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        _keyboardSoundTextBox.Text = _soundEngine.KeyboardSoundPath;
        return false;
    }

    /// <summary>
    /// Compares full paths with trailing separators removed and case ignored, so C:\App\mouse.wav
    /// and c:\app\MOUSE.WAV are equal. Any exception from GetFullPath, such as an empty or
    /// malformed path, counts as not equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void MainForm_Resize(object? sender, EventArgs e)
    {
        // Minimizing hides the window from the taskbar and shows the tray icon; the hook and
        // sounds keep running.
        if (WindowState != FormWindowState.Minimized) return;

        Hide();
        _trayIcon.Visible = true;
        if (!_balloonShown)
        {
            _balloonShown = true;
            _trayIcon.BalloonTipTitle = ProductTitle;
            _trayIcon.BalloonTipText = "Программа продолжает работать. Двойной щелчок по значку вернёт окно.";
            // The tip is requested for 2500 ms.
            _trayIcon.ShowBalloonTip(2500);
        }
    }

    /// <summary>
    /// Shown before resetting WindowState so the restored window appears normally; the tray icon is
    /// hidden again while the window is visible.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _trayIcon.Visible = false;
    }

    private void ExitApplication()
    {
        _allowExit = true;
        Close();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            _allowExit = true;
        }

        // Control values are copied into settings again here because checkbox toggles before
        // initialization and slider changes without a release were not saved.
        _settings.MouseEnabled = _mouseCheckBox.Checked;
        _settings.KeyboardEnabled = _keyboardCheckBox.Checked;
        _settings.Volume = _volumeTrackBar.Value;
        SettingsStore.Save(_settings);

        // The tray icon is hidden before disposal so it does not stay in the notification area
        // after exit.
        _trayIcon.Visible = false;
        _inputHook.Dispose();
        _soundEngine.Dispose();
        _trayMenu.Dispose();
        _trayIcon.Dispose();
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms and its common dialogs such as OpenFileDialog require a single-threaded
    /// apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Applies the project's generated startup configuration, such as visual styles and default
        // font, before the first form is created.
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
