/*
 * Sorts processes by session and id. Split divides (Id, Session) pairs into ids from the current
 * session and ids from all others, keeping input order. Keep returns the items whose id is in the
 * wanted set and calls release on each item it drops.
 */
namespace Dalnerix.OptimaSaaS.Installer;

public static class AppInstances
{
    public static (IReadOnlyList<int> Own, IReadOnlyList<int> Other) Split(IEnumerable<(int Id, int Session)> processes, int currentSession)
    {
        var all = processes.ToList();
        return (
            all.Where(p => p.Session == currentSession).Select(p => p.Id).ToList(),
            all.Where(p => p.Session != currentSession).Select(p => p.Id).ToList()
        );
    }

    /// <summary>
    /// Release runs once for each dropped item, in input order, while the list is being filtered.
    /// </summary>
    public static List<T> Keep<T>(IEnumerable<T> processes, Func<T, int> id, IReadOnlySet<int> wanted, Action<T> release)
    {
        var kept = new List<T>();
        foreach (var process in processes)
        {
            if (wanted.Contains(id(process))) { kept.Add(process); continue; }
            release(process);
        }
        return kept;
    }
}
