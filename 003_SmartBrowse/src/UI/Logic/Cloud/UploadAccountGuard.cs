using System;
using System.Threading;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Stops an upload once the signed-in account is no longer the one that started it. Once tripped, it stays tripped.
/// </summary>
public sealed class UploadAccountGuard
{
    private readonly CancellationTokenSource _cts;
    private string? _owner;
    private bool _tripped;
    private readonly object _gate = new();

    public UploadAccountGuard(CancellationTokenSource cts)
    {
        _cts = cts ?? throw new ArgumentNullException(nameof(cts));
    }

    public string? OwnerUserId
    {
        get
        {
            lock (_gate)
            {
                return _owner;
            }
        }
    }

    public bool IsArmed
    {
        get
        {
            lock (_gate)
            {
                return !string.IsNullOrEmpty(_owner);
            }
        }
    }

    public bool Tripped
    {
        get
        {
            lock (_gate)
            {
                return _tripped;
            }
        }
    }

    public void Arm(string? ownerUserId)
    {
        lock (_gate)
        {
            // Once tripped, re-arming is ignored, so a stopped upload cannot be restarted with a
            // new owner.
            if (!_tripped)
            {
                _owner = ownerUserId ?? string.Empty;
            }
        }
    }

    /// <summary>Whether the upload has to stop for the account now signed in; cancels it the first time that is so.</summary>
    public bool Observe(string? currentUserId)
    {
        lock (_gate)
        {
            if (_tripped)
            {
                return true;
            }

            // Until Arm is called with a non-empty id, every account is accepted.
            if (string.IsNullOrEmpty(_owner))
            {
                return false;
            }

            // A null current id is compared as empty, so a sign-out trips an armed guard.
            if (string.Equals(_owner, currentUserId ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }

            // The flag is set inside the lock, but Cancel runs outside it. That way cancellation
            // callbacks never run while the lock is held.
            _tripped = true;
        }

        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The upload has already ended.
        }

        return true;
    }
}
