using Zendalin.Core.Preferences;

namespace Zendalin.Platform;

/// <summary>Maps WinMM microphones onto MMDevice capture endpoints.</summary>
public static class MicrophoneHint
{
    // WinMM cuts product names to MAXPNAMELEN - 1 characters.
    const int WinMmNameChars = 31;

    // EndpointFormFactor.RemoteNetworkDevice
    const uint RemoteNetworkDevice = 0;

    const string LastMicrophoneKey = "zendalin.windows.lastMicrophoneId";

    /// <summary>Records the microphone a recording opened. True when its name is worth
    /// showing: it differs from the one the last recording used, and which input records
    /// is not obvious (several hardware inputs, or the one used is not one of them).</summary>
    public static bool Note(string usedId, IReadOnlyList<string> hardwareInputs, IPreferenceStore preferences)
    {
        var last = preferences.Load().String(LastMicrophoneKey);
        if (last == usedId) return false;
        preferences.Update(p => p.With(LastMicrophoneKey, usedId));
        return hardwareInputs.Count > 1 || !hardwareInputs.Contains(usedId);
    }

    /// <summary>The index of the one endpoint whose name the WinMM product
    /// name is (or is the cut-off start of); null when none or several match.</summary>
    public static int? MatchEndpoint(IReadOnlyList<string> endpointNames, string? productName)
    {
        if (string.IsNullOrWhiteSpace(productName)) return null;
        var product = productName.Trim();
        var truncated = productName.Length == WinMmNameChars;
        int? match = null;
        for (int index = 0; index < endpointNames.Count; index++)
        {
            var name = endpointNames[index];
            if (!string.Equals(name, product, StringComparison.OrdinalIgnoreCase)
                && !(truncated && name.StartsWith(product, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (match is not null) return null;
            match = index;
        }
        return match;
    }

    /// <summary>A physical input: not a remote endpoint, and its controller is
    /// a bus device, not a software-enumerated one (ROOT\ or SWD\), which is
    /// how virtual audio drivers register.</summary>
    public static bool CountsAsHardware(uint? formFactor, string? controllerDeviceId) =>
        formFactor != RemoteNetworkDevice
        && !string.IsNullOrEmpty(controllerDeviceId)
        && !controllerDeviceId.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
        && !controllerDeviceId.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase);
}
