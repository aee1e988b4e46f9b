using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Capabilities.UI.Desktop;

public static class CapabilityUiDesktopServiceCollectionExtensions
{
    /// <summary>
    /// The desktop capability UI: the suite capabilities, and attended rendering of this app's
    /// <c>chat.answer</c> (the teacher's answer appears at a pace a person can follow).
    /// </summary>
    public static IServiceCollection AddCapabilityUiDesktop(this IServiceCollection services)
    {
        services.AddSuiteCapabilities();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAttendedCapabilityPresenter, PacedCapabilityPresenter>(
            sp => new PacedCapabilityPresenter("chat.answer", sp)));
        return services;
    }
}
