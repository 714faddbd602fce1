/*
 * Bundles a layout's name, description, column and row counts, and preview boxes into one record.
 */
using System.Collections.Generic;

namespace Seltabex.Display.Controls;

public sealed record LayoutPreviewItem(string Name, string Description, int Columns, int Rows, IReadOnlyList<LayoutPreviewBox> Boxes);
