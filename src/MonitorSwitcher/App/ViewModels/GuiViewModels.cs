/*
 * Records pairing a display scale percentage or rotation value with its label.
 */
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.App.ViewModels;

public sealed record ScaleChoice(uint Percent, string Label);

public sealed record OrientationChoice(CCDWrapper.DisplayConfigRotation Rotation, string Label);
