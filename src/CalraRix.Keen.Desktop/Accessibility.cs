using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Makes two things work for a screen reader:
/// <list type="bullet">
/// <item><description>When a window with the <c>dialog</c> style class opens, focus lands on its
/// default button, or else its cancel button. Focus already inside the window is left where it
/// is.</description></item>
/// <item><description>The parts of some controls get their own names. The split buttons read as
/// <c>Open</c> and <c>More open options</c>; the number boxes read as themselves and their
/// increase and decrease arrows as <c>Increase recent files</c> and <c>Decrease recent
/// files</c>.</description></item>
/// </list>
/// What each control exposes is worked out where they are defined, not repeated beside them.</summary>
internal static class Accessibility
{
    static bool _registered;

    /// <summary>Registers the handlers. Idempotent, and run once the theme exists and before the first
    /// window opens.</summary>
    public static void Register()
    {
        if (_registered)
            return;
        _registered = true;

        // The class handler only subscribes on open, for windows carrying the dialog class at that
        // moment; adding the class later has no effect.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            if (window.Classes.Contains("dialog"))
                window.Opened += FocusWhereADialogStarts;
        });
        // These run each time a template is applied, so re-templated controls are named again from
        // their current name.
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<SplitButton>(NameSplitButtonParts);
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<NumericUpDown>(NameNumberBoxParts);
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<ButtonSpinner>(NameSpinnerArrows);
    }

    /// <summary>Puts focus on the button a dialog window starts on, once the window has opened,
    /// so that a screen reader starts from it. Skipped when the window already holds focus, so
    /// whoever opened it wins.</summary>
    static void FocusWhereADialogStarts(object? sender, EventArgs e)
    {
        var dialog = (Window)sender!;
        // Unsubscribing first makes the handler run once per window, on the first Opened only; a
        // later reopen does not move focus again.
        dialog.Opened -= FocusWhereADialogStarts;
        // Focus is checked after the window has opened, so focus placed by whoever showed the
        // dialog is kept.
        if (StartingButton(dialog) is { } button && !HasFocusInside(dialog))
            button.Focus();
    }

    /// <summary>The button a dialog opens on: a visible, enabled button marked <c>IsDefault</c> if
    /// there is one, else one marked <c>IsCancel</c>, else none.</summary>
    internal static Button? StartingButton(Window dialog)
    {
        // Hidden or disabled buttons are dropped before choosing, so a default button that cannot
        // be pressed gives way to a usable cancel button.
        var buttons = dialog.GetVisualDescendants()
                            .OfType<Button>()
                            .Where(b => b.IsEffectivelyVisible && b.IsEffectivelyEnabled)
                            .ToList();
        // When several buttons qualify, the first in visual-tree order wins; a default button
        // always beats a cancel button.
        return buttons.FirstOrDefault(b => b.IsDefault) ?? buttons.FirstOrDefault(b => b.IsCancel);
    }

    /// <summary>
    /// A window with no focus manager, or no focused element, counts as holding no focus.
    /// </summary>
    static bool HasFocusInside(Window window) =>
        window.FocusManager?.GetFocusedElement() is Visual focused
     && (ReferenceEquals(focused, window) || window.IsVisualAncestorOf(focused));

    /// <summary>Names a split button's two buttons from its own <see cref="AutomationProperties.NameProperty"/>:
    /// the primary button gets that name and the drop-down gets <c>"More " + Lower(name) + " options"</c>,
    /// the action having been named once for both.</summary>
    static void NameSplitButtonParts(SplitButton split, TemplateAppliedEventArgs e)
    {
        var name = AutomationProperties.GetName(split);
        // With no name on the split button its parts keep whatever names they have, rather than
        // taking empty ones.
        if (string.IsNullOrEmpty(name))
            return;
        if (e.NameScope.Find<Button>("PART_PrimaryButton") is { } primary)
            AutomationProperties.SetName(primary, name);
        if (e.NameScope.Find<Button>("PART_SecondaryButton") is { } secondary)
            AutomationProperties.SetName(secondary, "More " + Lower(name) + " options");
    }

    // The text box inside a number box takes the number box's name; its spinner arrows are
    // named in NameSpinnerArrows.
    static void NameNumberBoxParts(NumericUpDown box, TemplateAppliedEventArgs e)
    {
        var name = AutomationProperties.GetName(box);
        if (string.IsNullOrEmpty(name))
            return;
        if (e.NameScope.Find<TextBox>("PART_TextBox") is { } text)
            AutomationProperties.SetName(text, name);
    }

    /// <summary>Names a spinner's arrow buttons <c>"Increase " + Lower(name)</c> and <c>"Decrease " +
    /// Lower(name)</c>, taking the name from the <see cref="NumericUpDown"/> the spinner sits in
    /// if there is one, or else from the spinner's own <see cref="AutomationProperties.NameProperty"/>.</summary>
    static void NameSpinnerArrows(ButtonSpinner spinner, TemplateAppliedEventArgs e)
    {
        // A spinner inside a number box reads the number box's name, so one name on the number box
        // covers its text box and both arrows.
        var name = spinner.TemplatedParent is NumericUpDown box
            ? AutomationProperties.GetName(box)
            : AutomationProperties.GetName(spinner);
        if (string.IsNullOrEmpty(name))
            return;
        // The spinner itself also takes the name, so it reads the same as the number box around
        // it.
        AutomationProperties.SetName(spinner, name);
        // The arrows are looked up as Control rather than Button, so a template using another
        // control type still gets them named.
        if (e.NameScope.Find<Control>("PART_IncreaseButton") is { } increase)
            AutomationProperties.SetName(increase, "Increase " + Lower(name));
        if (e.NameScope.Find<Control>("PART_DecreaseButton") is { } decrease)
            AutomationProperties.SetName(decrease, "Decrease " + Lower(name));
    }

    /// <summary>The name with its first letter lower-cased, the way a name reads set in the middle of
    /// another.</summary>
    static string Lower(string name) => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
}
