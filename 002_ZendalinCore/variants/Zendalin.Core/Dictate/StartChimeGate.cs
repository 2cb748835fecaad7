/*
 * Gates the start chime with a token: Begin records the start, bumps the token and returns a zero
 * reveal delay with a listen time 0.23 s after now.
 */
namespace Zendalin.Core.Dictate;

// “开始说”的提示音闸门：每次开始或取消都换一个令牌，过期令牌不再生效
public sealed class StartChimeGate
{
    public static TimeSpan RevealDelay => TimeSpan.FromSeconds(0);
    public static TimeSpan ListenAfter => TimeSpan.FromSeconds(0.23);

    private readonly object gate = new();
    private DateTime? startedAt;
    private int currentToken;

    public int Token
    {
        get => currentToken;
        private set => currentToken = value;
    }

    public (TimeSpan Delay, DateTime ListenAt, int Token) Begin(DateTime now)
    {
        lock (gate)
        {
            startedAt = now;
            currentToken++;
            return (RevealDelay, now + ListenAfter, currentToken);
        }
    }

    public void Cancel()
    {
        lock (gate)
        {
            startedAt = null;
            currentToken++;
        }
    }

    public bool IsCurrent(int token)
    {
        lock (gate)
        {
            // A token is current only while started and unchanged, so one from Begin goes stale
            // after the next Begin or any Cancel.
            return startedAt is not null && token == currentToken;
        }
    }
}
