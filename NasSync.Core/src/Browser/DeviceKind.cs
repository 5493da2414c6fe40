/*
 * What kind of device the browser's sidebar lists: a NAS with its shares, or this PC with its
 * drives and folders.
 */
namespace NasSync.Core.Browser;

/// <summary>A device in the browser's sidebar.</summary>
public enum DeviceKind { Nas, Pc }
