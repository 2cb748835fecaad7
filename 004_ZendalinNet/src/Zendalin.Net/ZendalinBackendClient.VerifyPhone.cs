/*
 * Sends the phone number and code as the request body to /auth/sms/verify, then passes the raw
 * reply body and status to ParseStoredToken with LoginMethod.Phone to build the StoredToken it
 * returns.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Dictate;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    public async partial Task<StoredToken> VerifyPhoneAsync(string phone, string code, CancellationToken cancellationToken)
    {
        var (body, status) = await SendRawRequestAsync("/auth/sms/verify", new { phone, code }, cancellationToken);
        return ParseStoredToken(body, status, LoginMethod.Phone);
    }
}
