using System.Collections.Generic;
using System.Linq;

namespace LanleVex.Desktop.Services;

/// <summary>Tracks mouse buttons that a remote session has pressed and still owes a release event.</summary>
public sealed class PressedMouseButtons
{
    /// <summary>
    /// A set, so a button is recorded once and a duplicate press does not add a second entry.
    /// </summary>
    private readonly HashSet<string> _buttons = [];

    /// <summary>Records a valid press. Returns false for an invalid button or a duplicate press.</summary>
    public bool Press(string button) =>
        button is "left" or "right" or "middle" && _buttons.Add(button);

    /// <summary>Records a valid release. Returns false for a spurious release or invalid button.</summary>
    public bool Release(string button) => _buttons.Remove(button);

    /// <summary>Takes every button still owed a release event.</summary>
    public string[] ReleaseAll()
    {
        // Copied before clearing. After this call, any later Release returns false.
        var buttons = _buttons.ToArray();
        _buttons.Clear();
        return buttons;
    }
}
