/*
 * A fixed palette of shared colours. Each is parsed from a hex string once, when the class is
 * first used, and can't be reassigned afterwards.
 */
using Microsoft.Maui.Graphics;

namespace BriraRo.Mobile.Services;

/// <summary>App colour palette.</summary>
public static class Theme
{
    /// <summary>
    /// Six-digit hex has no alpha digits, so every colour here is fully opaque.
    /// </summary>
    public static readonly Color Primary = Color.FromArgb("#171151");
    public static readonly Color Accent = Color.FromArgb("#10D0A1");
    public static readonly Color Blue = Color.FromArgb("#0E63FF");
    public static readonly Color Warning = Color.FromArgb("#F59E0B");
    public static readonly Color Danger = Color.FromArgb("#DC2626");
    public static readonly Color Page = Color.FromArgb("#F4F6FB");
    public static readonly Color Muted = Color.FromArgb("#6B7280");
}
