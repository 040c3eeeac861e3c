using System;
using Avalonia;

namespace IxraRia.Presentation.Services;

/// <summary>
/// The environment the app found, the renderer it picked, and the Win32 options to pass.
/// </summary>
/// <param name="Environment">The machine snapshot the decision was based on.</param>
/// <param name="RequestedMode">The rendering mode the user asked for.</param>
/// <param name="Win32Options">The Win32 options to pass to Avalonia.</param>
public sealed record RenderingSetup(RenderingEnvironment Environment, RenderingMode RequestedMode, Win32PlatformOptions Win32Options);
