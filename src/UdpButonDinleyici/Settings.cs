/*
 * Keeps user settings as indented JSON under the roaming application-data folder. Load returns
 * defaults when the file is missing, unreadable or deserializes to null. Save swallows every
 * failure, so neither call throws to its caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace UdpButonDinleyici;

/// <summary>
/// Ayarları %AppData%\UdpButonDinleyici\ayarlar.json dosyasına okur/yazar.
/// </summary>
internal sealed class Settings
{
    public int Port { get; set; } = 3000;
    public string OnValue { get; set; } = "2";
    public string OffValue { get; set; } = "g";
    public bool Normal { get; set; } = true;
    public bool Capture { get; set; } = false;
    /// <summary>
    /// There are sixteen slots and only the first is preset, but an array read from the file
    /// replaces this one at whatever length it has.
    /// </summary>
    public string[] DeviceIps { get; set; } = new string[16] { "10.220.125.145", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
    public bool AutoListen { get; set; } = true;
    public bool Beep { get; set; } = true;
    public bool BringToFront { get; set; } = true;

    /// <summary>
    /// The path is rebuilt on every access.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "UdpButonDinleyici", "ayarlar.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
