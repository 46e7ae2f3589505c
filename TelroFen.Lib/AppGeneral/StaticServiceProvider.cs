/*
 * Holds one process-wide service provider, and Provider stays null until Create is called.
 */
namespace TelroFen.Lib.AppGeneral;

public static class StaticServiceProvider
{
    public static IServiceProvider Provider { get; private set; }

    public static void Create(IServiceProvider serviceProvider) => Provider = serviceProvider;
}
