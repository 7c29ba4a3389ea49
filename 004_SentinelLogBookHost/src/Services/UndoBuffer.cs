namespace SentinelLogBook.Host.Services;

/// <summary>
/// One-deep undo buffer. Remembers the very last create's id and ADIF payload so
/// the Undo button can roll it back. Not a history stack on purpose.
/// </summary>
public sealed class UndoBuffer
{
    private readonly object _gate = new();
    private string? _adif;
    private Guid? _id;

    public void Remember(Guid id, string adif)
    {
        lock (_gate) { _id = id; _adif = adif; }
    }

    public (Guid Id, string Adif)? Take()
    {
        lock (_gate)
        {
            // Both fields must be set; after a successful take the buffer is empty, so a second
            // undo returns null.
            if (_adif is null || _id is null) return null;
            var pair = (_id.Value, _adif);
            _id = null; _adif = null;
            return pair;
        }
    }

    /// <summary>
    /// Checks only the payload, which is always set and cleared together with the id.
    /// </summary>
    public bool CanUndo { get { lock (_gate) return _adif is not null; } }
}
