using System.Windows;

namespace VideoSplit
{
	/// <summary>
	/// Interaction logic for msgWindow.xaml
	/// </summary>
	public partial class msgWindow : Window
	{
		/// <summary>
		/// The msgText label starts empty; the constructor sets no text.
		/// </summary>
		public msgWindow()
		{
			InitializeComponent();
		}
	}
}
