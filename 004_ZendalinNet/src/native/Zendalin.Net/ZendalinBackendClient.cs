using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Chat;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Dictate;
using Zendalin.Core.Profile;
using Zendalin.Core.Profile.Models;
using Zendalin.Core.Quotes;
using Zendalin.Core.TextExpander;
using Zendalin.Core.Rewrite;
using Zendalin.Core.Settings;
using Zendalin.Core.Settings.CloudPhrases;
using Zendalin.Core.Translate;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    public async Task<StoredToken> VerifySmsAsync(string phone, string code, CancellationToken cancellationToken = default)
    {
        var (body, status) = await SendRawRequestAsync("/auth/sms/verify", new { phone, code }, cancellationToken);
        return ParseStoredToken(body, status, LoginMethod.Sms);
    }
}
