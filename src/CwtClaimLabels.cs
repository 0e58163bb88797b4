/*
 * The labels of the registered CWT claims that the library looks up by name.
 */
using WellaVia.Cose;

namespace WellaVia.Cwt;

/// <summary>
/// Labels of registered CWT claims.
/// </summary>
public static class CwtClaimLabels
{
    /// <summary>The 'aud' claim.</summary>
    public static CoseLabel Audience { get; } = new(3);
}
