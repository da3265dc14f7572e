/*
 * Holds the environment name IntegrationTests, whose value nameof makes equal to its identifier.
 */
namespace Storefront.Shared.Constants;
public static class AppEnvironments
{
    public const string IntegrationTests = nameof(IntegrationTests);
}
