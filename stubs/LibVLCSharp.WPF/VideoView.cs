// Replaces the LibVLCSharp.WPF package (not served by the registry): VideoView, a WPF element
// that hosts a native child window and hands its handle to a LibVLC player, so that the player
// draws the video into it. Only what ToyPlayer's VideoPlayerWindow uses.
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : HwndHost
{
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;

    private IntPtr _videoWindow;
    private MediaPlayer? _mediaPlayer;

    /// <summary>
    /// The player that draws into this view: setting it sets the player's Hwnd, and null
    /// detaches the player that was set.
    /// </summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Hwnd = IntPtr.Zero;
            }
            _mediaPlayer = value;
            Attach();
        }
    }

    private void Attach()
    {
        // The native window exists only once the view is in a shown window; BuildWindowCore
        // attaches a player that was set before that.
        if (_mediaPlayer != null && _videoWindow != IntPtr.Zero)
        {
            _mediaPlayer.Hwnd = _videoWindow;
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _videoWindow = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
            0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        Attach();
        return new HandleRef(this, _videoWindow);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        if (_mediaPlayer != null)
        {
            _mediaPlayer.Hwnd = IntPtr.Zero;
        }
        DestroyWindow(hwnd.Handle);
        _videoWindow = IntPtr.Zero;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
