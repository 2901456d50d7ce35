/*
 * Plays the ringtone file from the app's Assets folder in a loop until stopped, rewinding at each
 * end of playback while the looping flag is set. If the file is missing it plays one system sound
 * instead.
 */
using System.Windows.Media;

namespace Valnetix.Desktop.Services;

/// <summary>Loops a short ringtone asset during Incoming call.</summary>
public sealed class RingtonePlayer : IDisposable
{
    private readonly MediaPlayer _player = new();
    private bool _looping;

    public RingtonePlayer()
    {
        _player.MediaEnded += (_, _) =>
        {
            if (!_looping) return;
            _player.Position = TimeSpan.Zero;
            _player.Play();
        };
    }

    public void Start()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ringtone.wav");
        if (!File.Exists(path))
        {
            System.Media.SystemSounds.Asterisk.Play();
            return;
        }

        // Stopping first closes any media already open before the file is reopened.
        Stop();
        _looping = true;
        _player.Open(new Uri(path, UriKind.Absolute));
        _player.Volume = 0.85;
        _player.Play();
    }

    public void Stop()
    {
        // Clearing the flag before stopping keeps MediaEnded from starting playback again.
        _looping = false;
        try
        {
            _player.Stop();
            _player.Close();
        }
        catch
        {
            // ignore
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
