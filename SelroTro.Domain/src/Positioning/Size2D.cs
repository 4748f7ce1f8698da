namespace SelroTro.Domain.Positioning;

/// <summary>
/// Immutable width/height pair. Pure value type — no Win32 or WPF dependencies.
/// </summary>
public readonly record struct Size2D(double Width, double Height);
