/*
 * The single-instance lock: a named mutex that the first copy of the agent takes and holds until it
 * leaves. A copy that finds it already taken is not the first and leaves at once. The name is
 * "Local\..." so the lock is per Windows session: each signed-in user has their own agent.
 */
namespace NasSync.Agent;

/// <summary>Holds the program's named lock while this copy is the one that runs.</summary>
internal sealed class OneInstance : IDisposable
{
    private readonly Mutex _mutex;

    /// <summary>Takes the lock named <paramref name="name"/> when no other copy holds it.</summary>
    public OneInstance(string name)
    {
        // Created and owned in one step, so two copies starting together can't both be first.
        _mutex = new Mutex(true, name, out bool created);
        IsFirst = created;
    }

    /// <summary>True when this copy took the lock; false when another copy already holds it.</summary>
    public bool IsFirst { get; }

    /// <summary>Lets the lock go, when this copy held it, so a later start can take it.</summary>
    public void Dispose()
    {
        if (IsFirst) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
