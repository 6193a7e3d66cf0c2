/*
 * Immutable record pairing a field id and version with identified groups of floating-point
 * rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PrivateWritingAssistant
{
    internal sealed record MarkBoxes(int FieldId, int Version, IReadOnlyList<(string Id, RectangleF[] Rects)> Boxes);
}
