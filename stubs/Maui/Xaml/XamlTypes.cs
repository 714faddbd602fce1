// Stand-in: XAML public types (markup extension interfaces, service providers, attributes) — headless replacement for MAUI, not MAUI itself.
using System.Xml;

namespace Microsoft.Maui.Controls.Xaml
{
    public partial interface IMarkupExtension { object? ProvideValue(IServiceProvider serviceProvider); }
    public partial interface IMarkupExtension<out T> : IMarkupExtension { new T ProvideValue(IServiceProvider serviceProvider); }
    public partial interface IProvideValueTarget { object? TargetObject { get; } object? TargetProperty { get; } }
    public partial interface IRootObjectProvider { object? RootObject { get; } }
    public partial interface IXmlLineInfoProvider { IXmlLineInfo XmlLineInfo { get; } }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class AcceptEmptyServiceProviderAttribute : Attribute { }

    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }
    public enum XamlInflator { Default = 0, Runtime = 1, XamlC = 2, SourceGen = 4 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed partial class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) => XamlCompilationOptions = xamlCompilationOptions;
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed partial class XamlProcessingAttribute : Attribute
    {
        public XamlProcessingAttribute(XamlInflator inflator, bool generateInflatorSwitch = false) => XamlInflator = inflator;
        public XamlProcessingAttribute(XamlInflator inflator, XamlCompilationOptions options) => XamlInflator = inflator;
        public XamlInflator XamlInflator { get; }
    }

    /// <summary>Emitted by the generator: which manifest resource holds the XAML of a type.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type) { ResourceId = resourceId; Path = path; Type = type; }
        public string ResourceId { get; set; }
        public string Path { get; set; }
        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath = "") => FilePath = filePath;
        public string FilePath { get; }
    }

    public partial class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, IXmlLineInfo? xmlInfo, Exception? innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException) => XmlInfo = xmlInfo;
        public IXmlLineInfo? XmlInfo { get; }
    }

    /// <summary>{AppThemeBinding Light=..., Dark=..., Default=...}: values are converted to the target property's type.</summary>
    [ContentProperty(nameof(Default))]
    public partial class AppThemeBindingExtension : IMarkupExtension<BindingBase>
    {
        public object? Default { get; set; }
        public object? Light { get; set; }
        public object? Dark { get; set; }
        public object? Value { get; private set; }

        /// <summary>
        /// When Light, Dark and Default are all null, this stub returns a binding holding only
        /// nulls, where MAUI throws a XamlParseException asking for at least one value.
        /// </summary>
        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            var type = XamlLoader.TargetType(target?.TargetObject, target?.TargetProperty) ?? typeof(object);
            object? Conv(object? v) => XamlConvert.To(v, type, null, null);
            var b = new AppThemeBinding { Light = Conv(Light ?? Default), Dark = Conv(Dark ?? Default), Default = Conv(Default) };
            Value = Application.Current?.RequestedTheme == ApplicationModel.AppTheme.Dark ? b.Dark : b.Light;
            return b;
        }
        object? IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    [ContentProperty(nameof(Key))]
    public sealed partial class StaticResourceExtension : IMarkupExtension
    {
        public string? Key { get; set; }
        /// <summary>
        /// A null serviceProvider is not rejected here, so the lookup falls through to
        /// Application.Current, whereas MAUI throws ArgumentNullException. The not-found
        /// XamlParseException below also carries no line position, unlike MAUI's.
        /// </summary>
        public object? ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetObject;
            for (var e = target as Element; e != null; e = e.Parent)
                if (e._resources != null && e._resources.TryGetValue(Key!, out var v)) return v;
            if (Application.Current?.Resources.TryGetValue(Key!, out var av) == true) return av;
            throw new XamlParseException($"StaticResource not found for key {Key}");
        }
    }
}

namespace Microsoft.Maui.Controls.Xaml.Internals
{
    public partial class XamlServiceProvider : IServiceProvider
    {
        readonly Dictionary<Type, object?> _services = new();
        public XamlServiceProvider() { }
        public void Add(Type type, object? service) => _services[type] = service;
        public object? GetService(Type serviceType) => _services.TryGetValue(serviceType, out var s) ? s : null;
    }

    public partial class ValueTargetProvider : IProvideValueTarget
    {
        public ValueTargetProvider(object? targetObject, object? targetProperty) { TargetObject = targetObject; TargetProperty = targetProperty; }
        public object? TargetObject { get; }
        public object? TargetProperty { get; }
    }

    public partial class XamlRootObjectProvider : IRootObjectProvider
    {
        public XamlRootObjectProvider(object? rootObject) => RootObject = rootObject;
        public object? RootObject { get; }
    }
}
