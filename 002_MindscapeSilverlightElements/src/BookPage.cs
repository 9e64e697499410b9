/*
 * A templated control for one page of an on-screen book reader. It holds arbitrary content with a
 * data template, plus a page number and a template and style for drawing that number. The page
 * number and the page's side are set only from inside the assembly. The side is fixed when the
 * page is built, so a page never moves between left and right.
 */
using System.Windows.Controls;
using System.Windows;

namespace Mindscape.SilverlightElements
{
	public class BookPage : Control
	{
		#region public int PageNumber
		/// <summary>
		/// Backing field for PageNumber; there is no dependency property behind it.
		/// </summary>
		private int _pageNumber;
		/// <summary>
		/// Gets or sets the page number to be used when rendering the PageNumberTemplate data template.
		/// This is updated by the BookReader when the book pages are navigated.
		/// </summary>
		public int PageNumber
		{
			get { return _pageNumber; }
			// Only assembly-internal code can assign the number, and the comparison skips
			// assigning an unchanged value.
			internal set
			{
				if (_pageNumber != value)
				{
					_pageNumber = value;
				}
			}
		}
		#endregion


		#region Dependency BookSide
		/// <summary>
		/// Gets whether the BookPage is on the left or right side of the BookReader.
		/// </summary>
		public BookSide BookSide { get; private set; }
		#endregion


		#region Dependency Content
		/// <summary>
		/// Registered with null metadata, so there is no change callback, and the default comes
		/// from the type (null for object).
		/// </summary>
		public static readonly DependencyProperty ContentProperty =
			DependencyProperty.Register("Content", typeof(object), typeof(BookPage), null);

		/// <summary>
		/// Gets or sets the content contained by this BookPage.
		/// </summary>
		public object Content
		{
			get { return GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}
		#endregion


		#region Dependency ContentTemplate
		public static readonly DependencyProperty ContentTemplateProperty =
			DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(BookPage), null);

		/// <summary>
		/// Gets or sets the data template used to display the Content.
		/// </summary>
		public DataTemplate ContentTemplate
		{
			get { return (DataTemplate)GetValue(ContentTemplateProperty); }
			set { SetValue(ContentTemplateProperty, value); }
		}
		#endregion


		#region Dependency PageNumberTemplate
		public static readonly DependencyProperty PageNumberTemplateProperty =
			DependencyProperty.Register("PageNumberTemplate", typeof(DataTemplate), typeof(BookPage), null);

		/// <summary>
		/// Gets or sets the data template used to display the PageNumber.
		/// </summary>
		public DataTemplate PageNumberTemplate
		{
			get { return (DataTemplate)GetValue(PageNumberTemplateProperty); }
			set { SetValue(PageNumberTemplateProperty, value); }
		}
		#endregion


		#region Dependency PageNumberHostStyle
		public static readonly DependencyProperty PageNumberHostStyleProperty =
			DependencyProperty.Register("PageNumberHostStyle", typeof(Style), typeof(BookPage), null);

		/// <summary>
		/// Gets or sets the style for the page number host.
		/// </summary>
		public Style PageNumberHostStyle
		{
			get { return (Style)GetValue(PageNumberHostStyleProperty); }
			set { SetValue(PageNumberHostStyleProperty, value); }
		}
		#endregion


		/// <summary>
		/// Pages can be created only inside this assembly and must be given a side. DefaultStyleKey
		/// selects the theme style keyed on BookPage. BookSide has a private setter, so the side
		/// set here never changes afterwards.
		/// </summary>
		internal BookPage(BookSide side)
		{
			DefaultStyleKey = typeof(BookPage);
			BookSide = side;
		}
	}
}
