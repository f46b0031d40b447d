/*
 * Immutable records describing a document's interactive form: each field holds its kind, /Ff flag
 * bits, values, options and the widgets that place it on pages. The document record groups the
 * fields with XFA and appearance flags. Each flag property tests one bit of Flags, and the text
 * and choice ones also require the matching Kind.
 */
using System;
using System.Collections.Generic;

namespace CalraRix.Pdf.Core.Forms;

// ---------------------------------------------------------------------
//  Merged widget record.
// ---------------------------------------------------------------------
public sealed record FormWidget(
    int ObjectNumber,
    int PageIndex,
    double Left,
    double Bottom,
    double Right,
    double Top,
    string? OnState,
    string? State,
    bool IsHidden = false);

// ---------------------------------------------------------------------
//  Merged, export-ready field.
// ---------------------------------------------------------------------
public sealed record FormField(
    string Name,
    FieldKind Kind,
    int ObjectNumber,
    int Flags,
    string? Value,
    IReadOnlyList<string>? Values,
    IReadOnlyList<FormOption> Options,
    int? MaxLength,
    int Alignment,
    string? DefaultAppearance,
    string? Tooltip,
    IReadOnlyList<FormWidget> Widgets)
{
    /// <summary>
    /// Masks follow the same 1-based bit numbering as the summaries below: 1 is bit 1 and 2 is bit
    /// 2, and both apply to any kind.
    /// </summary>
    public bool IsReadOnly => (Flags & 1) != 0;
    public bool IsRequired => (Flags & 2) != 0;

    /// <summary>
    /// 4096 is bit 13.
    /// </summary>
    public bool IsMultiline =>
        Kind == FieldKind.Text && (Flags & 4096) != 0;

    /// <summary>
    /// 8192 is bit 14.
    /// </summary>
    public bool IsPassword =>
        Kind == FieldKind.Text && (Flags & 8192) != 0;

    /// <summary>
    /// 16777216 is bit 25. A null or zero MaxLength makes this false even when the bit is set.
    /// </summary>
    public bool IsComb =>
        Kind == FieldKind.Text
        && (Flags & 16777216) != 0
        && MaxLength is > 0;

    /// <summary>Combo box that also accepts typed text (/Ff bit 19).</summary>
    public bool AllowsTypedChoice =>
        Kind == FieldKind.ComboBox && (Flags & 262144) != 0;

    /// <summary>List box with multi-select (/Ff bit 22).</summary>
    public bool IsMultiSelect =>
        Kind == FieldKind.ListBox && (Flags & 2097152) != 0;
}

// ---------------------------------------------------------------------
//  Document-level form collection.
// ---------------------------------------------------------------------
public sealed record DocumentForm(
    IReadOnlyList<FormField> Fields,
    bool HasXfa,
    bool XfaOnly,
    bool NeedAppearances)
{
    public bool HasFields => Fields.Count > 0;
    /// <summary>
    /// Shared instance with an empty list, so HasFields is false.
    /// </summary>
    public static DocumentForm None { get; } = new([], false, false, false);
}
