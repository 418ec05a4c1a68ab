/*
 * A user control that shows a service name, a protocol and an optional port. Three styled
 * properties hold the inputs, and two read-only direct properties are computed from Port on each
 * read. When Port changes, OnPropertyChanged raises notifications for both computed properties so
 * that bindings to them refresh.
 */
using Avalonia;
using Avalonia.Controls;

namespace Perceptron.Views.Controls;

public partial class ServiceTag : UserControl
{
    public static readonly StyledProperty<string> ServiceNameProperty =
        AvaloniaProperty.Register<ServiceTag, string>(nameof(ServiceName), string.Empty);

    public static readonly StyledProperty<int?> PortProperty =
        AvaloniaProperty.Register<ServiceTag, int?>(nameof(Port));

    public static readonly StyledProperty<string> ProtocolProperty =
        AvaloniaProperty.Register<ServiceTag, string>(nameof(Protocol), "TCP");

    /// <summary>
    /// Registered with a getter only, so it has no stored value and cannot be set.
    /// </summary>
    public static readonly DirectProperty<ServiceTag, string> PortDisplayProperty =
        AvaloniaProperty.RegisterDirect<ServiceTag, string>(
            nameof(PortDisplay),
            o => o.PortDisplay);

    public static readonly DirectProperty<ServiceTag, bool> HasPortProperty =
        AvaloniaProperty.RegisterDirect<ServiceTag, bool>(
            nameof(HasPort),
            o => o.HasPort);

    public string ServiceName
    {
        get => GetValue(ServiceNameProperty);
        set => SetValue(ServiceNameProperty, value);
    }

    public int? Port
    {
        get => GetValue(PortProperty);
        set => SetValue(PortProperty, value);
    }

    public string Protocol
    {
        get => GetValue(ProtocolProperty);
        set => SetValue(ProtocolProperty, value);
    }

    /// <summary>
    /// For example, Port 8080 gives ":8080", and a null Port gives an empty string.
    /// </summary>
    public string PortDisplay => Port.HasValue ? $":{Port}" : string.Empty;

    public bool HasPort => Port.HasValue;

    public ServiceTag()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The computed properties are not stored, so without these notifications their bindings
        // would never update.
        if (change.Property == PortProperty)
        {
            RaisePropertyChanged(PortDisplayProperty, null, PortDisplay);
            RaisePropertyChanged(HasPortProperty, false, HasPort);
        }
    }
}
