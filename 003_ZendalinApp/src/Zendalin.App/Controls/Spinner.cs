using System.Windows.Controls;

namespace Zendalin.App.Controls;

public sealed class Spinner : Control
{
}
