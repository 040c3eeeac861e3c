namespace IxraRia.Presentation.Services;

/// <summary>
/// A graphics adapter as Windows reports it.
/// </summary>
/// <param name="Description">The adapter's description ("Qualcomm(R) Adreno(TM) GPU").</param>
/// <param name="Luid">The adapter's locally unique id: the LUID read as one 64-bit number (low part first).</param>
/// <param name="IsSoftware">Whether the adapter renders on the CPU (the Basic Render Driver).</param>
public sealed record GraphicsAdapter(string Description, ulong Luid, bool IsSoftware);
