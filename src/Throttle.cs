/*
 * Slows down guessing of codes and passwords: failed sign-ins are counted per device (address and
 * browser) and per network (address) over the last ten minutes. A device is blocked after 12; a
 * network after 60 when every code is strong and only codes sign in, otherwise after 12.
 */
using System.Collections.Concurrent;

namespace NorreRo.Plugin.Moments;

/// <summary>Counts failed sign-ins and says when to refuse more.</summary>
public static class Throttle
{
    static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    const int DeviceLimit = 12, NetworkLimit = 12, StrongNetworkLimit = 60;
    static readonly ConcurrentDictionary<string, ConcurrentQueue<DateTime>> Misses = new();

    static string Device(RequestData r) => "d:" + r.RemoteAddress + "|" + r.Header("User-Agent");
    static string Network(RequestData r) => "n:" + r.RemoteAddress;

    static int Recent(string key)
    {
        if (!Misses.TryGetValue(key, out var q)) return 0;
        while (q.TryPeek(out var at) && DateTime.UtcNow - at > Window) q.TryDequeue(out _);
        return q.Count;
    }

    /// <summary>Whether this request's device or network has failed too often lately.</summary>
    public static bool Blocked(RequestData request, bool strongCodes)
        => Recent(Device(request)) >= DeviceLimit || Recent(Network(request)) >= (strongCodes ? StrongNetworkLimit : NetworkLimit);

    /// <summary>Counts one failed sign-in for the device and its network.</summary>
    public static void Miss(RequestData request)
    {
        foreach (var key in new[] { Device(request), Network(request) })
            Misses.GetOrAdd(key, _ => new()).Enqueue(DateTime.UtcNow);
    }
}
