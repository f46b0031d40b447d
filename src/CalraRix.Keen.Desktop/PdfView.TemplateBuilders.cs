/*
 * Builds, in code, two item templates for the PDF view: a page thumbnail and a search result. Each
 * method assembles a small control tree and returns its root. Content comes from bindings by
 * property name against the item's data context, so the properties named in the bindings must
 * exist on the bound item. Colours come from named resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
	private static partial class TemplateBuilders
	{
		// Page thumbnail: a paper sheet carrying the rendered page, with the page-number tab beneath.
		public static object BuildThumbnail(IServiceProvider services)
		{
			var root = new StackPanel
			{
				Margin = new Thickness(8, 6, 8, 6),
				VerticalAlignment = VerticalAlignment.Top
			};

			// Panel children share one cell, so the sheet, the image and the frame stack in add
			// order, with the frame drawn on top. The bound ThumbWidth and ThumbHeight size all
			// three.
			var page = new Panel();
			page.Bind(Layoutable.WidthProperty, new Binding("ThumbWidth"));
			page.Bind(Layoutable.HeightProperty, new Binding("ThumbHeight"));
			root.Children.Add(page);

			var sheet = new Border
			{
				BoxShadow = BoxShadows.Parse("0 1 5 0 #22000000")
			};
			// A resource observable rather than a one-time lookup, so the paper colour follows
			// theme or resource changes.
			sheet.Bind(Border.BackgroundProperty, sheet.GetResourceObservable("PaperSheet"));
			page.Children.Add(sheet);

			var image = new Image
			{
				Stretch = Stretch.Fill
			};
			// Fill stretches the rendered page to the bound size even if its aspect ratio differs.
			image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
			page.Children.Add(image);

			var frame = new Border();
			frame.Classes.Add("thumb");
			// IsCurrent toggles a "current" class on the frame, tab and number alike, so styles
			// can highlight the active page.
			frame.BindClass("current", new Binding("IsCurrent"), null);
			page.Children.Add(frame);

			var tab = new Border
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 4, 0, 0)
			};
			tab.Classes.Add("pagetab");
			tab.BindClass("current", new Binding("IsCurrent"), null);
			root.Children.Add(tab);

			var number = new TextBlock
			{
				FontSize = HandleSize
			};
			number.Classes.Add("pagenum");
			number.BindClass("current", new Binding("IsCurrent"), null);
			number.Bind(TextBlock.TextProperty, new Binding("PageNumber"));
			tab.Child = number;

			return root;
		}

		// Search hit: a small muted location line, then the snippet with the match set in bold accent ink.
		public static object BuildSearchHit(IServiceProvider services)
		{
			var root = new StackPanel
			{
				Margin = new Thickness(6, 5, 6, 5),
				Spacing = 2
			};

			var location = new TextBlock
			{
				FontSize = 10
			};
			location.Bind(TextBlock.TextProperty, new Binding("PageNumber"));
			location.Bind(TextBlock.ForegroundProperty, location.GetResourceObservable("InkMuted"));
			root.Children.Add(location);

			var snippet = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				FontSize = HandleSize,
				MaxLines = 3,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			snippet.Bind(TextBlock.ForegroundProperty, snippet.GetResourceObservable("InkBody"));
			root.Children.Add(snippet);

			// The three runs flow as one text, so wrapping and the three-line ellipsis apply
			// across before, match and after together.
			var before = new Run();
			before.Bind(Run.TextProperty, new Binding("Before"));
			snippet.Inlines!.Add(before);

			var match = new Run
			{
				FontWeight = FontWeight.Bold
			};
			match.Bind(Run.TextProperty, new Binding("Match"));
			// The accent colour applies only to the matched run.
			match.Bind(TextElement.ForegroundProperty, match.GetResourceObservable("AccentInk"));
			snippet.Inlines.Add(match);

			var after = new Run();
			after.Bind(Run.TextProperty, new Binding("After"));
			snippet.Inlines.Add(after);

			return root;
		}
	}
}
