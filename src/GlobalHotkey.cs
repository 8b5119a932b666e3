namespace Rewindow;

/// A system-wide keyboard shortcut, registered for a hidden window that receives WM_HOTKEY.
/// (A Control rather than a NativeWindow: Mono cannot destroy a bare NativeWindow's handle.)
internal sealed class GlobalHotkey : Control
{
    private const int WM_HOTKEY = 0x0312;
    private const int Id = 1;
    private readonly Action _pressed;
    private bool _registered;

    public GlobalHotkey(Action pressed)
    {
        _pressed = pressed;
        CreateHandle();
    }

    /// "[Ctrl+][Alt+][Shift+][Win+]X"; empty turns the shortcut off. False when it is malformed or taken.
    public bool Set(string hotkey)
    {
        if (_registered) Native.UnregisterHotKey(Handle, Id);
        _registered = false;
        if (string.IsNullOrWhiteSpace(hotkey)) return true;

        uint modifiers = 0x4000;   // MOD_NOREPEAT
        var parts = hotkey.Split('+').Select(p => p.Trim()).ToList();
        foreach (var part in parts.Take(parts.Count - 1))
        {
            var modifier = part.ToLowerInvariant() switch
            {
                "alt" => 1u, "ctrl" or "control" => 2u, "shift" => 4u, "win" => 8u,
                _ => 0u,
            };
            if (modifier == 0) return false;
            modifiers |= modifier;
        }
        var last = parts[^1].Length == 1 && char.IsDigit(parts[^1][0]) ? "D" + parts[^1] : parts[^1];   // "1" is Keys.D1, not the value 1
        if (!Enum.TryParse(last, true, out Keys key) || (modifiers & 0xF) == 0)
            return false;
        return _registered = Native.RegisterHotKey(Handle, Id, modifiers, (uint)key);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) _pressed();
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Set("");
        base.Dispose(disposing);
    }
}
