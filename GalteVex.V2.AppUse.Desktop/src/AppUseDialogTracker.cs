namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// Process-wide tracker for the AppUse-visible modal dialog stack.
/// A dialog controller may mark itself active for the duration of its
/// show; read_screen reports the topmost id as the current dialog.
/// </summary>
public sealed class AppUseDialogTracker : IAppUseDialogTracker
{
    public static AppUseDialogTracker Shared { get; } = new();

    private readonly object _gate = new();
    private readonly Stack<string> _stack = new();

    public string? CurrentDialogId
    {
        // Returns the most recently begun dialog still open, or null when none is open.
        get { lock (_gate) return _stack.Count == 0 ? null : _stack.Peek(); }
    }

    public IDisposable Begin(string dialogId)
    {
        // Blank ids are rejected because the id is used as a key prefix when reading the screen.
        if (string.IsNullOrWhiteSpace(dialogId)) throw new ArgumentException("dialogId required", nameof(dialogId));
        lock (_gate) _stack.Push(dialogId);
        return new Scope(this, dialogId);
    }

    private void Pop(string dialogId)
    {
        lock (_gate)
        {
            // Pops only when this id is on top; a scope disposed out of order leaves the stack
            // unchanged.
            if (_stack.Count > 0 && string.Equals(_stack.Peek(), dialogId, StringComparison.Ordinal))
                _stack.Pop();
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly AppUseDialogTracker _owner;
        private readonly string _id;
        private bool _disposed;

        public Scope(AppUseDialogTracker owner, string id) { _owner = owner; _id = id; }

        public void Dispose()
        {
            // Repeated disposal must not pop a dialog that a later Begin pushed.
            if (_disposed) return;
            _disposed = true;
            _owner.Pop(_id);
        }
    }
}
