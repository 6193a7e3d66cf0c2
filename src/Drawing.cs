/*
 * Immutable records for a text field's captured state, its page ranges, marked spans, replacement
 * fixes and the result of applying those fixes.
 */
namespace PrivateWritingAssistant;

using System;
using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// SelStart and SelEnd default to -1 and every rectangle defaults to empty, so callers may omit
/// selection and badge data.
/// </summary>
internal sealed record FieldState(int Id, string App, string Text, int Version, Rectangle Bounds, bool Moving, string? CaretMark = null, int CaretMoves = 0, IReadOnlyList<PageBox>? Pages = null, string Token = "", int SelStart = -1, int SelEnd = -1, Rectangle SelRect = default, bool SingleLine = false, nint Window = 0, Rectangle BadgeArea = default);
internal sealed record PageBox(int Start, int End, Rectangle Bounds);
internal sealed record Mark(string Id, int Start, int Length, string Original);
internal sealed record Fix(string Id, int Start, int Length, string Original, string Replacement);
/// <summary>
/// Fixes are split between the Written and Unseen lists; TextAfter stays null unless supplied.
/// </summary>
internal sealed record FixResult(int FieldId, IReadOnlyList<Fix> Written, string How, IReadOnlyList<Fix> Unseen, string? TextAfter = null);
