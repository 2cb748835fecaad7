namespace Zendalin.Core.Update;

public enum UpdateFileVerdict
{
    Ok,
    SizeMismatch,
    HashMismatch,
}
