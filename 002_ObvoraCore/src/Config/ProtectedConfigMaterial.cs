/*
 * Exposes a flag that always reports configuration as present.
 */
namespace Obvora.Core.Config;

internal static class ProtectedConfigMaterial
{
	internal static bool IsConfigured => true;
}
