using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Internal
{
	/// <summary>
	/// Rich Text Editor and Label control for numbered lists and bullets. This is an item within a list. Each one has a unique number.
	/// </summary>
	public class RichTextListItemEditor : BlockEditorBase<RichTextEditor>, IContainerEditor, IRichTextEditor, IRichTextFormattable
	{
		private int _number;
		private IListStyleType _listStyleType;
		private double _buffer;

		/// <summary>
		/// Constructor.
		/// </summary>
		public RichTextListItemEditor()
		{
			DefaultStyleKey = typeof(RichTextListItemEditor);

			TextEditor = new RichTextEditor();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Editor needs a solid transparent brush.
			TextEditor.Background = new SolidColorBrush(Colors.Transparent);
		}

		/// <summary>
		/// The number for the list element.
		/// </summary>
		public int Number
		{
			get
			{
				return _number;
			}
			internal set
			{
				_number = value;
				OnPropertyChanged("Number");
				OnPropertyChanged("ListStyleTypeString");
			}
		}

		protected override void OnTextEditorChanged()
		{
			base.OnTextEditorChanged();

			if (TextEditor != null)
			{
				TextEditor.GetFirstEditor().LeftBufferChanged += ContainedEditor_LeftBufferChanged;
			}

			_buffer = TextEditor.GetFirstEditor().LeftBuffer;
			OnPropertyChanged("LeftBuffer");
		}

		private void ContainedEditor_LeftBufferChanged(object sender, RoutedEventArgs e)
		{
			var firstChild = sender as SingleBlockEditor;

			if (firstChild != null)
			{
				_buffer = firstChild.LeftBuffer;

				OnPropertyChanged("LeftBuffer");
			}
		}

		public double LeftBuffer
		{
			get
			{
				return _buffer;
			}
		}

		/// <summary>
		/// Merge the single editor into the current first rich text editor.
		/// </summary>
		/// <param name="editor"></param>
		public void MergeFirstRichTextEditor(SingleBlockEditor editor)
		{
			if (TextEditor != null && editor != null)
			{
				var firstEditor = TextEditor.GetFirstEditor();
				if (firstEditor != null)
				{
					firstEditor.Merge(editor);
				}
			}
		}

		public IListStyleType ListStyleType
		{
			get
			{
				return _listStyleType;
			}
			set
			{
				if (_listStyleType == value)
				{
					return;
				}

				_listStyleType = value;

				OnPropertyChanged("ListStyleType");
				OnPropertyChanged("ListStyleTypeString");
			}
		}

		public string ListStyleTypeString
		{
			get
			{
				if (ListStyleType == null)
				{
					return String.Empty;
				}

				return ListStyleType.GetString(Number);
			}
		}

		public SingleBlockEditor GetFirstEditor()
		{
			return TextEditor.GetFirstEditor();
		}

		public SingleBlockEditor GetLastEditor()
		{
			return TextEditor.GetLastEditor();
		}

		public double GetHeight()
		{
			return ActualHeight;
		}
	}
}
