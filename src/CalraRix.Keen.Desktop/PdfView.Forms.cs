using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Forms;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    void SetScrollY(double y)
    {
        // y otherwise can be past the end or before the start 
        if (Scroll is null) return;
        // Past the end is Extent minus Viewport. With 2000 of content in a 500 viewport, y can go
        // up to 1500. When the content is shorter than the viewport, maxY is 0, so the view stays
        // at the top.
        double maxY = Math.Max(0, Scroll.Extent.Height - Scroll.Viewport.Height);
        Scroll.Offset = new Vector(Scroll.Offset.X, Math.Clamp(y, 0, maxY));
    }

    // What the document asks for has to be worked out from the document itself,
    // because what is on the page is a reading of it and a document's blocks
    // come off. It is worked out once, on first need, and put aside the moment
    // the document changes.

    void ForgetForm()
    {
        _form = null;
        _overField = false;
    }

    DocumentForm FormNow()
    {
        // The cached form is kept until ForgetForm clears it, so every caller in between sees the
        // same field list.
        if (_form is not null) return _form;
        try
        {
            // With no edit session, or when reading the form throws, the form counts as None. The
            // form bar then stays hidden rather than the view failing.
            _form = _edit?.Form() ?? DocumentForm.None;
        }
        catch (Exception)
        {
            _form = DocumentForm.None;
        }
        return _form;
    }

    void ShowForm()
    {
        DocumentForm form = FormNow();
        // The bar shows only when at least one field can be clicked and has a widget that is not
        // hidden.
        bool filling = FillableFields().Any(field =>
            IsClickable(field) && field.Widgets.Any(w => !w.IsHidden));
        bool xfaOnly = form.XfaOnly;
        FormBar.IsVisible = filling || xfaOnly;
        FormBar.Classes.Set("caution", xfaOnly);

        HighlightFieldsToggle.IsVisible = filling;
        HighlightFieldsToggle.IsChecked = _settings.HighlightFields;

        // Edit commands are refreshed only when the answer changes, not on every call.
        if (HasFillableForm != filling)
        {
            HasFillableForm = filling;
            UpdateEditCommands();
        }

        FormBarText.Text = xfaOnly
            ? "This form only works in Adobe Acrobat Reader, on Windows or Mac. " +
              "The page below is a placeholder its maker put there for other " +
              "programs: Keen cannot show or fill in the form itself."
            : !filling
                ? ""
                : AuthorAsksNoFilling()
                    ? "The author asks for this form not to be filled in. Keen lets you " +
                      "fill it in anyway, and saving keeps the author's setting in the file."
                    : "This document has fields you can fill in.";

        ApplyFieldBoxes(filling && _settings.HighlightFields);
    }
    IReadOnlyList<FormField> FillableFields()
    {
        DocumentForm form = FormNow();
        // An XFA-only form offers no fields, so nothing is outlined, hovered or tabbed to.
        return form is null || form.XfaOnly ? Array.Empty<FormField>() : form.Fields;
    }

    // Empties every field still holding something in the open version. What is cleared
    // counts, so the page says it has emptied one field rather than every field in the
    // document.
    public void ClearForm()
    {
        EndTyping(keep: true);
        // Null means the edit never ran, which is told apart from 0 fields cleared.
        int? cleared = null;
        ApplyEdit(session => cleared = session.ClearForm());
        // If the edit did not run, the label keeps what it said before.
        PageLabel.Text = cleared switch
        {
            0 => "Nothing to clear: the form is already empty.",
            1 => "Form cleared: 1 field emptied. Ctrl+Z puts it back.",
            not null => $"Form cleared: {cleared} fields emptied. Ctrl+Z puts them back.",
            _ => PageLabel.Text,
        };
    }

    void OnToggleHighlightFields(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _settings.HighlightFields = HighlightFieldsToggle.IsChecked == true;
        ShowForm();
    }

    // Puts a border round each field on the page showing it. They drift down the
    // surface the way a page's own drawing does, by standing as siblings of the
    // pictures, so a box on the toolbar would sit off the boxes wherever the page is
    // scrolled.
    void ApplyFieldBoxes(bool on)
    {
        // Boxes are rebuilt from scratch each time. Lists that are already empty are not touched.
        foreach (PageItemViewModel page in _pages) if (page.FieldBoxes.Count > 0) page.FieldBoxes.Clear();
        if (on)
        {
            IBrush fill = Brush("FormField"), line = Brush("FormFieldLine");
            foreach (FormField field in FillableFields().Where(IsClickable))
                foreach (FormWidget widget in field.Widgets)
                    if (!widget.IsHidden && widget.PageIndex < _pages.Count
                        && BoxOnPage(widget) is { } box)
                        _pages[widget.PageIndex].FieldBoxes.Add(
                            new PageHighlight(box.X, box.Y, box.Width, box.Height, fill, line));
        }
        // The field the keyboard is on always has a box, even with the others
        // switched off, so it stays told apart however the page is kept.
        if (FocusedField() is { } focused && BoxOnPage(focused.Item2) is { } found)
        {
            Rect box = found;
            IBrush accent = Brush("AccentInk");
            PageItemViewModel page = _pages[focused.Item2.PageIndex];
            // Two rings, 2 and 3 units outside the box, so the mark still shows over a highlight
            // fill.
            foreach (double spread in new[] { 2.0, 3.0 })
                page.FieldBoxes.Add(new PageHighlight(
                    box.X - spread, box.Y - spread, box.Width + 2 * spread, box.Height + 2 * spread,
                    Brushes.Transparent, accent));
        }
    }
    Rect? BoxOnPage(FormWidget widget)
    {
        if (widget.PageIndex >= _pages.Count) return null;
        PageItemViewModel page = _pages[widget.PageIndex];

        // A box lists its own corners, which on a turned page is in turned points.
        // The size the page draws after the turn is what holds them.
        var corners = new QuadPoint[] { new(widget.Left, widget.Top), new(widget.Right, widget.Bottom) }
            .Select(c => MarkupPlacement.OnScreen(c, page.PointWidth, page.PointHeight, page.Rotation)).ToList();

        // Min and max are taken because a turned page can swap which corner is top-left. Corners
        // at x 0.1 and 0.3 on a page drawn 600 wide give a left of 60 and a width of 120.
        double left = corners.Min(c => c.Item1) * page.DisplayWidth;
        double top = corners.Min(c => c.Item2) * page.DisplayHeight;
        return new Rect(left, top,
            corners.Max(c => c.Item1) * page.DisplayWidth - left,
            corners.Max(c => c.Item2) * page.DisplayHeight - top);
    }
    // Whether the open version asks for its fields not to be altered, worked out once
    // and kept. Asks the document rather than guessing, because saving has to keep the
    // setting either way.
    bool AuthorAsksNoFilling()
    {
        if (_fillingAsked is { } asked) return asked;
        if (_edit is null) return false;
        try
        {
            // This blocks until the document info is read. The answer is kept in _fillingAsked, so
            // the wait happens at most once until that is cleared.
            PdfDocumentInfo info = PdfHelper.Wait(PdfHelper.Shared.InfoAsync(_edit.CurrentBytes(), _password), OnTheSpot);
            _fillingAsked = info.IsProtected && !info.AllowsFillingForms;
        }
        catch (Exception)
        {
            // If the info cannot be read, the author is taken not to ask.
            _fillingAsked = false;
        }
        return _fillingAsked.Value;
    }

    // The field box under the pointer on the page it is on, and the box and field.

    (FormField, FormWidget)? FieldUnderPointer(PointerEventArgs e)
    {
        if (_edit is null || !TryPageAt(e, onAPage: true, out PageItemViewModel page, out double fx, out double fy))
            return null;
        IReadOnlyList<FormField> fields = FillableFields();
        // Returns early when there are no fields, so the page is not scanned.
        if (fields.Count == 0) return null;
        foreach (FormField field in fields)
            foreach (FormWidget widget in field.Widgets)
                if (widget.PageIndex == page.Index && !widget.IsHidden
                    && Covers(page, fx, fy, new[] { new QuadPoint(widget.Left, widget.Top),
                        new QuadPoint(widget.Right, widget.Bottom) }))
                    return (field, widget);
        return null;
    }

    // The kinds of field that are ever given an edit box. A signature box is left out:
    // an unsigned one draws nothing, so it would have nothing to point out.
    static bool IsClickable(FormField field)
        => !field.IsReadOnly && (field.Kind == FieldKind.Text || field.Kind == FieldKind.CheckBox
            || field.Kind == FieldKind.RadioButton || field.Kind == FieldKind.ListBox
            || field.Kind == FieldKind.ComboBox);

    // The cursor that says the box can be used, set once when the pointer comes to
    // rest on it rather than on every move.
    void TrackFieldHover(PointerEventArgs e)
    {
        // No form cursor is shown while text is being selected.
        bool on = !_selectingText && FieldUnderPointer(e) is { } tip && IsClickable(tip.Item1);
        // The cursor is set only when the pointer moves onto or off a field.
        if (on == _overField) return;
        _overField = on;
        ApplyPageCursor();
    }

    // Whether a press did anything with a form. Left down otherwise, so selecting text
    // and handling the window's double click still work off the same press as they
    // would have.

    bool ClickField(PointerPressedEventArgs e)
    {
        if (FieldUnderPointer(e) is { } found && IsClickable(found.Item1))
        {
            // A text field gets no focus mark, since its edit box shows where the keyboard is.
            // Other kinds keep the mark after the click.
            SetFieldFocus(found.Item1.Kind == FieldKind.Text ? null : found);
            ActOnField(found.Item1, found.Item2, fromKeyboard: false);
            return true;
        }
        SetFieldFocus(null);
        return false;
    }

    // What a field does when chosen: a box with writing gives it the keyboard, the
    // choices overlap a pop up where the box is, a tick or a choice is set straight away.

    void ActOnField(FormField field, FormWidget widget, bool fromKeyboard)
    {
        switch (field.Kind)
        {
            case FieldKind.Text:
                BeginTyping(field, widget);
                return;
            case FieldKind.ListBox or FieldKind.ComboBox:
                ShowChoices(field, widget, fromKeyboard);
                return;
        }

        string? own = widget.OnState;
        if (own is null) return;
        bool on = field.Value == own;
        // With this flag bit set on a button, choosing the one already on does nothing, so it can
        // only be turned off by choosing another.
        bool exclusive = field.Kind == FieldKind.RadioButton && (field.Flags & (1 << 14)) != 0;
        if (on && exclusive) return;

        // Setting null takes a ticked box off. Otherwise the widget's own on state is written.
        ApplyEdit(session => session.SetButton(field.ObjectNumber, on ? null : own));
        PageLabel.Text = field.Kind == FieldKind.CheckBox
            ? on ? "Cleared. Ctrl+Z puts the tick back." : "Ticked. Ctrl+Z takes it away."
            : "Chosen. Ctrl+Z goes back to what was chosen.";
    }

    // An option picked from a list's menu: it becomes the choice, or, where several may be
    // chosen at once, it is added to them or taken out.

    void ActOnField(FormField field, FormWidget widget, FormOption pick)
    {
        var values = field.Values ?? [];
        IReadOnlyList<string> chosen = !field.IsMultiSelect ? [pick.Export]
            : values.Contains(pick.Export) ? values.Where(value => value != pick.Export).ToList()
            : [.. values, pick.Export];
        ApplyEdit(session => session.SetChoice(field.ObjectNumber, chosen));
        PageLabel.Text = "Chosen. Ctrl+Z goes back to what was chosen.";
    }

    // Opens a text box over the writing area, typed straight into the way it will be
    // printed.

    void BeginTyping(FormField field, FormWidget widget)
    {
        EndTyping(keep: true);
        if (widget.PageIndex >= _pages.Count || ShownBox(_pages[widget.PageIndex], widget) is not { } box) return;
        PageItemViewModel page = _pages[widget.PageIndex];

        // Screen units per page point. A page 792 points high drawn 1100 high gives about 1.39.
        // The Max keeps a zero-height page from dividing by zero.
        double scale = page.DisplayHeight / Math.Max(1, page.PointHeight);
        double da = PageEditor.ParseAppearance(field.DefaultAppearance ?? "").Item2;
        // When the appearance gives no size, 60% of the box height is used, held between 6 and 12.
        // A 20-point box gives 12 and a 10-point box gives 6.
        double size = da > 0 ? da : Math.Clamp((widget.Top - widget.Bottom) * 0.6, 6, 12);

        var editor = new TextBox
        {
            Text = field.Value ?? "",
            AcceptsReturn = field.IsMultiline,
            TextWrapping = field.IsMultiline ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
            MaxLength = field.MaxLength ?? 0,
            PasswordChar = field.IsPassword ? '•' : '\0',
            FontSize = Math.Max(8, size * scale),
            Padding = new Thickness(2, 0),
            MinHeight = 0,
            Width = box.Width,
            Height = box.Height,
            VerticalContentAlignment = field.IsMultiline ? VerticalAlignment.Top : VerticalAlignment.Center
        };
        ToolTip.SetTip(editor, field.Tooltip);
        AutomationProperties.SetName(editor, string.IsNullOrWhiteSpace(field.Tooltip) ? "Form field" : field.Tooltip);
        Canvas.SetLeft(editor, box.X);
        Canvas.SetTop(editor, box.Y);
        editor.AddHandler(InputElement.KeyDownEvent, OnTypingKey, RoutingStrategies.Tunnel);
        // Clicking away keeps what was typed, the same as Enter.
        editor.LostFocus += (_, _) => EndTyping(keep: true);

        _typing = editor;
        _typingField = field;
        _typingEnded = false;
        // The layer takes hits only while a box is open. EndTyping turns this off again.
        FieldEditLayer.IsHitTestVisible = true;
        FieldEditLayer.Children.Add(editor);
        // Worked when the click lets go instead. Taking it under the press left the
        // keyboard on the list of pages, so typing did nothing.
        _focusTypingOnRelease = true;
        // Posted at Loaded priority so the box is in the layout before it takes the focus.
        Dispatcher.UIThread.Post(() =>
        {
            editor.Focus();
            editor.SelectAll();
        }, DispatcherPriority.Loaded);
    }
    // Once the click that opened a box is let go, gives that box the keyboard and keeps
    // the release from going any further.

    bool KeepTypingFocus(PointerReleasedEventArgs e)
    {
        if (!_focusTypingOnRelease) return false;
        _focusTypingOnRelease = false;
        if (_typing is { } editor)
            Dispatcher.UIThread.Post(() => editor.Focus(), DispatcherPriority.Input);
        // True means the release was handled here and goes no further.
        return true;
    }

    // Enter keeps the text, Escape throws it away, and Tab keeps it and moves to the
    // next field the way a form does.
    void OnTypingKey(object? sender, KeyEventArgs e)
    {
        if (_typingField is not { } field) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        switch (e.Key)
        {
            case Key.Escape:
                EndTyping(keep: false);
                break;
            // In a multiline box a plain Return adds a line, and only Ctrl+Return keeps the text.
            case Key.Return when !field.IsMultiline || ctrl:
                EndTyping(keep: true);
                break;
            case Key.Tab:
                EndTyping(keep: true);
                FocusNextField(field, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                break;
            // Other keys go on to the text box without being marked handled.
            default:
                return;
        }
        e.Handled = true;
    }
    // Takes the box away, putting what was typed in on the way out when it is asked for
    // and it has come to something. Runs once however many things ask: losing the focus
    // is what happens next after leaving with keep set.

    void EndTyping(bool keep)
    {
        if (_typing is not { } editor || _typingEnded) return;
        // This is set before the box is removed and the focus moves. The LostFocus that follows
        // then calls back in and returns at once instead of applying the text twice.
        _typingEnded = true;
        string typed = editor.Text ?? "";
        FormField? field = _typingField;

        FieldEditLayer.Children.Remove(editor);
        FieldEditLayer.IsHitTestVisible = false;
        _typing = null;
        _typingField = null;
        PagesList.Focus();

        // Text left as it was makes no edit, so no empty undo step is added.
        if (keep && typed != (field.Value ?? ""))
        {
            ApplyEdit(session =>
            {
                if (field.Kind == FieldKind.ComboBox) session.SetChoice(field.ObjectNumber, [typed]);
                else session.SetText(field.ObjectNumber, typed);
            });
            PageLabel.Text = "Filled in. Ctrl+Z takes it back.";
        }
    }

    // The field the keyboard is on, matched on its name rather than its place, since the
    // places come back after a re-read.
    (FormField, FormWidget)? FocusedField()
    {
        if (_fieldFocus is not { } at) return null;
        foreach (FormField field in FormNow().Fields)
            if (field.Name == at.Item1 && field.Widgets.FirstOrDefault(w => w.ObjectNumber == at.Item2) is { } widget)
                return (field, widget);
        return null;
    }

    // Marks a field as having the keyboard, and again when none has any longer.

    void SetFieldFocus((FormField, FormWidget)? to)
    {
        (string, int)? name = to is { } found ? (found.Item1.Name, found.Item2.ObjectNumber) : null;
        // Tuples compare by value, so choosing the same field again does not redraw the boxes.
        if (name == _fieldFocus) return;
        _fieldFocus = name;
        // This uses the same rule as ShowForm, so moving the focus never switches the other boxes
        // on.
        ApplyFieldBoxes(FormBar.IsVisible && _settings.HighlightFields);
    }
    List<FormField> TabStops() => FillableFields().Where(f => IsClickable(f)
        && f.Widgets.Any(w => !w.IsHidden)).ToList();

    // The widget a stop sits over: one holding the current value where there is one, so
    // the mark is where the field's answer shows.
    static FormWidget StopWidget(FormField field) => field.Widgets.Where(w => !w.IsHidden)
        .FirstOrDefault(w => w.OnState is { } on && on == field.Value)
        ?? field.Widgets.First(w => !w.IsHidden);
}
