using Microsoft.Extensions.DependencyInjection;
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

public static class DistributionServices
{
    public const string Channel = "Web";

    public static void AddUpdateService(IServiceCollection services)
    {
        // One StoreUpdateService instance is shared for the container's whole lifetime.
        services.AddSingleton<IUpdateService, StoreUpdateService>();
    }
}
