/*
 * Prompts for one line of text; clicking OK stores it in Input and closes with a true result.
 */
using CyreVan;
using System.Windows;

namespace CyreVan
{
	public partial class InputWindow
	{
		public string Input { get; private set; }

		public InputWindow(string title, string prompt)
		{
			InitializeComponent();
			Title = title;
			Prompt.Text = prompt;
			txtInput.Focus();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			Input = txtInput.Text;
			// Input stays null unless OK was clicked.
			DialogResult = true;
		}
	}
}
