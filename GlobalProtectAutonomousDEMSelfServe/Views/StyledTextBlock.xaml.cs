/*
 * Renders a small XML markup string as formatted text, falling back to plain text when the string
 * is not well-formed XML. Every property change re-parses the markup, clears the text block's
 * inlines and rebuilds them as runs. Each text node becomes a run whose weight comes from an
 * immutable context, and nested Bold elements pass a bolded copy of that context down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Xml;

namespace GlobalProtectAutonomousDEMSelfServe.Views;

[INotifyPropertyChanged]
public sealed partial class StyledTextBlock : UserControl
{
	[ObservableProperty]
	private string styledText = string.Empty;

	public StyledTextBlock()
	{
		this.InitializeComponent();

		this.PropertyChanged += this.StyledTextBlock_PropertyChanged;
	}

	/// <summary>
	/// Runs on any property change, not only StyledText, and rebuilds the whole text from scratch
	/// each time.
	/// </summary>
	private void StyledTextBlock_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		try
		{
			var doc = new XmlDocument();
			doc.LoadXml(styledText);

			BuildStyle(this.textBlock.Inlines, doc);
		}
		catch
		{
			// Malformed XML, such as an unclosed tag, shows the raw string including its tag
			// characters.
			this.textBlock.Text = styledText;
		}
	}

	private static void BuildStyle(InlineCollection inlines, XmlDocument doc)
	{
		inlines.Clear();
		if (doc.DocumentElement is not null)
		{
			// A root element with any other name leaves the inlines empty, so nothing is shown.
			if (doc.DocumentElement.Name == "Styled")
			{
				BuildRuns(new BuildContext(), inlines, doc.DocumentElement);
			}
		}
	}

	private static void BuildRuns(BuildContext context, InlineCollection inlines, XmlElement parent)
	{
		foreach (XmlNode node in parent.ChildNodes)
		{
			switch (node)
			{
				case XmlText text:
					inlines.Add(context.CreateRun(text.InnerText));
					break;

				case XmlElement element:
					// Elements other than Bold are skipped along with all text inside them.
					switch (element.Name)
					{
						case "Bold":
							// The with expression copies the context, so text after the closing
							// Bold tag stays at the outer weight. For example, a Bold element
							// containing "a", followed by the text "b", yields a bold "a" and a
							// normal "b".
							BuildRuns(context with { Bold = true }, inlines, element);
							break;
					}
					break;
			}
		}
	}

	private sealed record BuildContext
	{
		public bool Bold { get; init; }

		public Run CreateRun(string text)
		{
			return new Run
			{
				Text = text,
				FontWeight = Bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal
			};
		}
	}
}
