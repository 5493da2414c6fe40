using System;
using System.Runtime.CompilerServices;

namespace NasSync.Core.Alerts;

/// <summary>A problem NAS Sync is currently reporting (one state file per problem on disk).</summary>
public sealed record OpenAlert(string Event, string Key, int Level, DateTime SinceUtc, string Subject);
