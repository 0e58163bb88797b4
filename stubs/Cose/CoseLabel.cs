/*
 * Stand-in for the maker's WellaVia.Cose library, which no registry serves: a COSE map label, which
 * is either an integer or a text string, as used for header parameters, claims and COSE_Key members.
 */
using System.Globalization;

namespace WellaVia.Cose;

/// <summary>
/// An integer or text label of a COSE or CWT map.
/// </summary>
public readonly record struct CoseLabel
{
    /// <summary>Creates an integer label.</summary>
    public CoseLabel(long value) => IntegerValue = value;

    /// <summary>Creates a text label.</summary>
    public CoseLabel(string text) => TextValue = text;

    /// <summary>The integer value, zero for a text label.</summary>
    public long IntegerValue { get; }

    /// <summary>The text value, null for an integer label.</summary>
    public string? TextValue { get; }

    /// <summary>Whether this is a text label.</summary>
    public bool IsText => TextValue is not null;

    /// <summary>Creates an integer label.</summary>
    public static explicit operator CoseLabel(long value) => new(value);

    /// <inheritdoc />
    public override string ToString() => TextValue ?? IntegerValue.ToString(CultureInfo.InvariantCulture);
}
