/*
 * XAML markup extension that hands its Key, given positionally or by name and empty by default, to
 * L.T when the markup is evaluated and returns that string.
 */
using System.Windows.Markup;
using Zendalin.Core.I18n;

namespace Zendalin.App.I18n
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class TExtension : MarkupExtension
    {
        public TExtension()
        {
        }

        public TExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; } = "";

        public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
    }
}
