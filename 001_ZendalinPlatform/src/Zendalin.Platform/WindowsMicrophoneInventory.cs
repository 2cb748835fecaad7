/*
 * Builds a snapshot of the active capture endpoints without opening any audio: each endpoint's ID,
 * friendly name and hardware flag, plus the endpoint judged to be the one in use. Device number -1
 * selects the console default capture endpoint. Any other number is resolved by matching the WinMM
 * product name against the endpoint names through MicrophoneHint, falling back to a synthetic
 * "winmm:" id. A failure anywhere yields null rather than an exception, while a single unreadable
 * endpoint is skipped and the others are kept.
 */
using NAudio.CoreAudioApi;
using Zendalin.Core.Audio;

namespace Zendalin.Platform;

/// <summary>Active capture endpoint topology. This performs no audio I/O
/// and opens no microphone.</summary>
public static class WindowsMicrophoneInventory
{
    /// <param name="HardwareInputs">Endpoint IDs of the active capture
    /// endpoints that count as hardware inputs.</param>
    public sealed record Snapshot(string UsedId, string UsedName,
        IReadOnlyList<string> HardwareInputs);

    /// <summary>
    /// Returns null when no used endpoint can be resolved (no default endpoint, or a blank product
    /// name) or when enumeration throws. The hardware list may be empty.
    /// </summary>
    public static Snapshot? Read(int deviceNumber, string productName)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var endpoints = new List<(string Id, string Name, bool Hardware)>();
            var collection = enumerator.EnumerateAudioEndPoints(
                DataFlow.Capture, DeviceState.Active);
            for (int index = 0; index < collection.Count; index++)
            {
                try
                {
                    // Disposed right after its ID, name and properties are read, so only plain
                    // values outlive the loop.
                    using var endpoint = collection[index];
                    endpoints.Add((endpoint.ID, endpoint.FriendlyName,
                        IsHardware(endpoint)));
                }
                catch (Exception) { continue; /* skip a malformed endpoint; keep others */ }
            }
            // Lists every hardware endpoint, whichever one turns out to be in use.
            var hardwareInputs = endpoints.Where(e => e.Hardware).Select(e => e.Id).ToList();
            var used = ResolveUsedEndpoint(enumerator, endpoints, deviceNumber,
                productName);
            return used is { } selected
                ? new Snapshot(selected.Id, selected.Name, hardwareInputs)
                : null;
        }
        catch (Exception) { return null; }
    }

    static (string Id, string Name)? ResolveUsedEndpoint(
        MMDeviceEnumerator enumerator,
        List<(string Id, string Name, bool Hardware)> endpoints,
        int deviceNumber, string productName)
    {
        if (deviceNumber == -1)
        {
            try
            {
                using var endpoint = enumerator.GetDefaultAudioEndpoint(
                    DataFlow.Capture, Role.Console);
                return (endpoint.ID, endpoint.FriendlyName);
            }
            catch (Exception) { return null; /* default endpoint unavailable */ }
        }
        // A null name is treated as empty, and a whitespace-only name also ends with null.
        var product = (productName ?? "").Trim();
        if (product.Length == 0) return null;
        // Map the WinMM product name onto an MMDevice endpoint name.
        int? match = MicrophoneHint.MatchEndpoint(
            endpoints.Select(e => e.Name).ToList(), productName);
        // For example, product "USB Mic" with no matching endpoint gives ("winmm:USB Mic", "USB
        // Mic").
        return match is { } i
            ? (endpoints[i].Id, endpoints[i].Name)
            // No matching endpoint: report the WinMM name under a synthetic id.
            : ("winmm:" + product, product);
    }

    static bool IsHardware(MMDevice endpoint)
    {
        var store = endpoint.Properties;
        return MicrophoneHint.CountsAsHardware(
            EndpointFormFactor(store),
            ReadString(store, PropertyKeys.PKEY_Device_ControllerDeviceId));
    }

    /// <summary>
    /// The form factor may arrive as either uint or int. A negative int, any other type or a read
    /// error gives null.
    /// </summary>
    static uint? EndpointFormFactor(PropertyStore store)
    {
        try
        {
            var value = store[PropertyKeys.PKEY_AudioEndpoint_FormFactor]?.Value;
            if (value is uint unsigned) return unsigned;
            if (value is int signed && signed >= 0) return (uint)signed;
            return null;
        }
        catch (Exception) { return null; }
    }

    static string? ReadString(PropertyStore store, PropertyKey key)
    {
        // A missing property, a non-string value or a read error all give null.
        try { return store[key]?.Value as string; }
        catch (Exception) { return null; }
    }
}
