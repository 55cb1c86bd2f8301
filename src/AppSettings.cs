namespace Vibe.MouseAndKeyboardSound;

/// <summary>
/// What is kept between runs. SettingsStore writes it as JSON; the defaults are those of a first
/// start.
/// </summary>
public sealed class AppSettings
{
    public bool MouseEnabled { get; set; } = true;
    public bool KeyboardEnabled { get; set; } = true;
    public string MouseSoundPath { get; set; } = "";
    public string KeyboardSoundPath { get; set; } = "";
    public bool UseDefaultMouseSound { get; set; } = true;
    public bool UseDefaultKeyboardSound { get; set; } = true;
    public int Volume { get; set; } = 80;
}
