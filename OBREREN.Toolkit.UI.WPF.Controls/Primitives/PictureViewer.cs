/*
 * Defines a content control whose appearance comes entirely from the theme style keyed to its own
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBREREN.Toolkit.UI.WPF.Controls.Primitives
{
	public class PictureViewer : ContentControl
	{
		#region Constructors

		static PictureViewer()
		{
			// Without this override, the inherited ContentControl style would apply instead.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(PictureViewer), new FrameworkPropertyMetadata(typeof(PictureViewer)));
		}

		public PictureViewer()
		{
		}

		#endregion
	}
}
