using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AgreementText = CalraRix.Keen.Desktop.Agreement;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The license agreement shown to first-run users, and again from the Help menu. Built entirely
/// in code, like the other dialogs.
/// </summary>
/// <remarks>
/// The <see cref="Body"/> keeps hold of everything the dialog is made of, so the build is testable
/// without putting a window on screen. The body is a <see cref="ScrollViewer"/> in its own grid
/// row: the window does not grow to a long agreement, so the actions are never cut off. Both
/// languages are always shown, the English then the Serbian one.
/// </remarks>
internal static class AgreementDialog
{
    /// <summary>
    /// The plain-language summary shown above the agreement, in English.
    /// </summary>
    public const string InShort =
        "In short: Keen is free on Windows and Linux, needs no account, works offline and sends no " +
        "telemetry. It comes with no warranty, so keep copies of important documents; a signature " +
        "you place is a picture, not a legal electronic signature, and marking text does not remove " +
        "it. The full agreement below is what applies.";

    /// <summary>
    /// <see cref="InShort"/> in Serbian.
    /// </summary>
    public const string UKratko =
        "Ukratko: Keen je besplatan na sistemima Windows i Linux, ne zahteva nalog, radi bez internet " +
        "veze i ne šalje telemetriju. Pruža se bez jemstva, pa čuvajte primerke važnih dokumenata; " +
        "potpis koji postavite je slika, a ne elektronski potpis u pravnom smislu, a označavanjem se " +
        "tekst ne uklanja. Primenjuje se ceo ugovor ispod.";

    public const string AgreeLabel = "I Agree / Prihvatam";
    public const string DeclineLabel = "Decline / Odbijam";
    public const string Missing =
        "The license agreement could not be found next to Keen, so there is nothing to agree to. " +
        "Reinstall Keen, or download it again from https://downloads.example.";

    /// <summary>
    /// Show the agreement until it is accepted or declined, then close the window. Returns whether
    /// it was accepted, in which case <paramref name="record"/> has already run (marking the
    /// version as accepted). A closing window counts as declining.
    /// </summary>
    /// <remarks>
    /// <paramref name="record"/> runs on the click, before the window closes; if it fails, the
    /// error is shown and the user may try again or decline.
    /// </remarks>
    public static Task<bool> AskAsync(Action record, string? text,
        Action<Body>? shown = null)
    {
        // Asked with a null text, the dialog has no Agree button, so only Decline or closing the
        // window can answer, and the result is always false.
        Body body = Build(text, asking: true);
        var accepted = false;
        var answer = new TaskCompletionSource<bool>();
        if (body.Agree is { } agreeButton)
        {
            // Acceptance is recorded before the window closes. If the close came first, the Closed
            // handler would settle the task while accepted was still false.
            agreeButton.Click += (_, _) =>
            {
                // A second attempt after a failure starts with the old message hidden, so a stale
                // error never stays next to a success.
                body.Error.IsVisible = false;
                try
                {
                    record();
                    accepted = true;
                    // The Closed handler, not this click, completes the task, so Decline, the
                    // title bar's close and a successful Agree all end up at the same single
                    // answer.
                    body.Window.Close();
                }
                catch (Exception exception)
                {
                    Serilog.Log.Error(exception, "Could not record the agreement's acceptance");
                    body.Error.Text = $"Keen could not remember that you agreed: {exception.Message} " +
                        "Try again, or decline.";
                    body.Error.IsVisible = true;
                }
            };
        }
        body.Decline.Click += (_, _) => body.Window.Close();
        // TrySetResult tolerates a second Closed event; the first result stands.
        body.Window.Closed += (_, _) => answer.TrySetResult(accepted);
        body.Window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        body.Window.ShowInTaskbar = true;
        body.Window.Show();
        // Runs after Show, so the caller gets the body only once the window is actually on screen,
        // and files that arrive from then on can activate it.
        shown?.Invoke(body);
        return answer.Task;
    }

    /// <summary>
    /// Read-only view from the Help menu: a single Close button, modal to the owner, and nothing is
    /// recorded.
    /// </summary>
    public static async Task ShowAsync(Window owner)
    {
        // With a null text, the Missing notice is shown in place of the agreement.
        Body body = Build(AgreementText.Text(null), asking: false);
        body.Close.Click += (_, _) => body.Window.Close();
        DialogFit.ToScreen(body.Window, owner);
        await body.Window.ShowDialog(owner);
    }

    internal static Body Build(string? text, bool asking)
    {
        var window = new Window
        {
            Title = "Keen License Agreement / Ugovor o licenci",
            Width = 720,
            Height = 640,
            CanResize = true,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" },
        };
        var lead = new TextBlock
        {
            Text = asking
                ? "Please read the license agreement. Keen starts once you agree to it; if you decline, it closes.\n" +
                  "Pročitajte ugovor o licenci. Keen se pokreće kada ga prihvatite; ako ga odbijete, zatvara se."
                : "The license agreement you accepted, in English and Serbian.\n" +
                  "Ugovor o licenci koji ste prihvatili, na engleskom i srpskom jeziku.",
            TextWrapping = TextWrapping.Wrap,
        };
        // Text is selectable and scrollable: the agreement is yours to read and copy. One
        // selectable block per paragraph, all in the body's content.
        IReadOnlyList<SelectableTextBlock> paragraphs = Paragraphs(text ?? Missing)
            .Select(paragraph => new SelectableTextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap, IsTabStop = false })
            .ToList();
        // The right margin keeps the text clear of the vertical scroll bar when it appears.
        var content = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 12, 0) };
        foreach (SelectableTextBlock block in paragraphs)
        {
            content.Children.Add(block);
        }

        // Horizontal scrolling is disabled so paragraphs wrap to the window's width. The viewer
        // takes the star row, so a long agreement scrolls and the rows below it keep their place.
        var agreement = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Focusable = true,
        };
        // The viewer takes focus on opening, so it needs a name for screen readers to announce it.
        AutomationProperties.SetName(agreement, "License agreement");
        var error = new TextBlock
        {
            IsVisible = false,
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
        };
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Button? agree = null;
        Button? decline = null;
        Button? close = null;
        if (asking)
        {
            decline = new Button { Content = DeclineLabel, IsCancel = true, Padding = new Thickness(16, 6) };
            buttonRow.Children.Add(decline);
            // With no text there is nothing to agree to, so no Agree button is added and Decline
            // is the only choice.
            if (text is not null)
            {
                agree = new Button { Content = AgreeLabel, IsDefault = true, Padding = new Thickness(16, 6) };
                buttonRow.Children.Add(agree);
            }
        }
        else
        {
            close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };
            buttonRow.Children.Add(close);
        }
        // The summary is shown at the top, in both languages, in the theme's bordered-panel style.
        var summary = new Border
        {
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new SelectableTextBlock { Text = InShort, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold },
                    new SelectableTextBlock { Text = UKratko, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold },
                },
            },
        };
        // Dynamic resources, so the panel follows a live light/dark theme switch.
        summary[!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PaperLineStrong");
        summary[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PaperPanel");
        AutomationProperties.SetName(summary, "The agreement in short");
        var grid = new Grid
        {
            Margin = new Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            RowSpacing = 12,
        };
        Grid.SetRow(lead, 0);
        Grid.SetRow(summary, 1);
        Grid.SetRow(agreement, 2);
        Grid.SetRow(error, 3);
        Grid.SetRow(buttonRow, 4);
        grid.Children.Add(lead);
        grid.Children.Add(summary);
        grid.Children.Add(agreement);
        grid.Children.Add(error);
        grid.Children.Add(buttonRow);
        window.Content = grid;

        // When Agree is missing, Decline also becomes the default, so both Enter and Escape
        // decline.
        if (agree is null && decline is not null)
        {
            decline.IsDefault = true;
        }

        // Focus goes to the agreement, not to a button, so the keyboard scrolls the text and a
        // stray Enter does not accept at once.
        window.Opened += (_, _) => agreement.Focus();
        return new Body(window, summary, agreement, paragraphs, error, agree, decline, close);
    }

    // A paragraph begins at a blank line; the text never breaks a paragraph across one.
    internal static IEnumerable<string> Paragraphs(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Split("\n\n").Select(paragraph => paragraph.Trim('\n')).Where(paragraph => paragraph.Length > 0);

    /// <summary>
    /// Short, Text and Paragraphs keep hold of the built controls. Agree is null when not asking or
    /// when there is no text, Decline is null when not asking, and Close is null when asking.
    /// </summary>
    public sealed record Body(
        Window Window,
        Border Short,
        ScrollViewer Text,
        IReadOnlyList<SelectableTextBlock> Paragraphs,
        TextBlock Error,
        Button? Agree,
        Button? Decline,
        Button? Close);
}
