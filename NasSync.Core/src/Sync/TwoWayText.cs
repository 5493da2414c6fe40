using System.Collections.Generic;

namespace NasSync.Core.Sync;

/// <summary>박스 문구 — 제명 하나에 항목 목록들(사실·할 일), 주의 줄은 콜라우트.</summary>
public sealed record TwoWayText(
    string Title,
    string Subtitle,
    IReadOnlyList<(string Label, string Value)> Facts,
    string PointsTitle,
    IReadOnlyList<string> Points,
    string Callout,
    bool Warns,
    bool GoOn);
