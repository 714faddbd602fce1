/*
 * XAML markup extension that binds a target one-way to the TranslationService indexer entry named
 * by Key. Use must run before markup loads, because each binding captures the static service when
 * it is created.
 */
using Seltabex.Display.Services;

namespace Seltabex.Display.Core;

[ContentProperty(nameof(Key))]
public sealed class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = "";
    public string? StringFormat { get; set; }

    private static TranslationService? _service;
    public static void Use(TranslationService service) => _service = service;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        // If the path fails or the entry is null, the raw key is displayed.
        var binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Path = "[" + Key + "]",
            Source = _service,
            StringFormat = StringFormat,
            FallbackValue = Key,
            TargetNullValue = Key,
        };
        return binding;
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        => ProvideValue(serviceProvider);
}
