namespace CalraRix.Keen.Desktop;

/// <summary>One titled group of the document properties, with an optional note under its rows.</summary>
internal sealed record PropertySection(string Title, IReadOnlyList<PropertyRow> Rows, string? Note = null);

/// <summary>One label and its value; <paramref name="Missing"/> when the document gives none and the value only says so.</summary>
internal sealed record PropertyRow(string Label, string Value, bool Missing = false);
