namespace IxraRia.Presentation.Services;

/// <summary>
/// Facts gathered about the machine for picking a rendering pipeline.
/// </summary>
/// <param name="RenderingAdapter">Graphics adapter Direct3D renders on, or <c>null</c>.</param>
/// <param name="IsRemoteSession">Whether we are running in a remote session.</param>
public sealed record RenderingEnvironment(GraphicsAdapter? RenderingAdapter, bool IsRemoteSession)
{
    /// <summary>True when there is only a software renderer to work with.</summary>
    public bool RenderingAdapterIsSoftware => RenderingAdapter?.IsSoftware ?? true;
}
