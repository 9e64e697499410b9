using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mindscape.SilverlightElements.Internal
{
	/// <summary>
	/// Rich Text Editor for lists, is laid out in a stack panel, and each par or line is a RichTextEditor. Each RichTextEditor
	/// contains a label for the bullet or list number.
	/// </summary>
	public class RichTextListEditor : MultipleBlockEditor, IContainerEditor, IRichTextEditor, IRichTextFormattable
	{
		private IListStyleType _listStyleType;
		private ListType _listType;

		/// <summary>
		/// Constructor.
		/// </summary>
		public RichTextListEditor()
		{
			DefaultStyleKey = typeof(RichTextListEditor);

			_listStyleType = RoundType.Instance;
			_listType = ListType.Ordered;

			var editor = NewListItem(this);

			EnsureEditorFocus(editor);
		}

		public RichTextListEditor(IListStyleType listStyleType, ListType listType)
			: this()
		{
			ListStyleType = listStyleType;
			ListType = listType;
		}

		public double GetHeight()
		{
			return ActualHeight;
		}

		SingleBlockEditor IContainerEditor.GetFirstEditor()
		{
			return GetFirstEditor();
		}

		SingleBlockEditor IContainerEditor.GetLastEditor()
		{
			return GetLastEditor();
		}

		public ListType ListType
		{
			get
			{
				return _listType;
			}
			set
			{
				if (_listType == value)
				{
					return;
				}

				_listType = value;
			}
		}

		internal SingleBlockEditor NewListItem(object sender)
		{
			// Get the editor and return the part after the caret.
			RichTextEditor editor = sender as RichTextEditor;
			SingleBlockEditor afterSplit = null;

			// Split at the caret on the sender editor.
			if (editor != null)
			{
				SingleBlockEditor firstEditor = editor.GetFirstEditor();
				if (firstEditor != null)
				{
					afterSplit = firstEditor.PartitionAtCaret();
				}
			}

			// Determine where to insert new edtior.

			UIElement senderElement = sender as UIElement;
			int index = Items.Count - 1;

			RichTextEditor rte = sender as RichTextEditor;
			if (rte != null)
			{
				index = FindIndexOfElement(senderElement) + 1;
			}

			// Add a new editor after the sender element.
			RichTextEditor newEditor = new RichTextEditor();
			AttachEventHandlers(newEditor);
			newEditor.EnableKeyDownHandler = false;

			ParagraphEditor newParagraph = newEditor.Items[0] as ParagraphEditor;
			newParagraph.ParagraphType = ParagraphType.None;

			var firstNewEditor = newEditor.GetFirstEditor();
			if (firstNewEditor != null && afterSplit != null)
			{
				firstNewEditor.Merge(afterSplit);
			}

			int ordinalNumber = 1;
			if (index > 0)
			{
				ordinalNumber = index + 1;
			}

			RichTextListItemEditor newEditorContainer = new RichTextListItemEditor()
			{
				TextEditor = newEditor,
				Number = ordinalNumber
			};

			newEditorContainer.ListStyleType = ListStyleType;

			if (index == Items.Count || index == -1)
			{
				AddItem(newEditorContainer);
				NotifyItemsChanged();
			}
			else
			{
				InsertItem(index, newEditorContainer);
				NotifyItemsChanged();
			}
			
			// Update all the numbers.
			if (index >= 0)
			{
				for (int i = index + 1; i < Items.Count; i++)
				{
					((RichTextListItemEditor)Items[i]).Number = i + 1;
				}
			}
			
			// Set the text alignment
			newEditor.TextAlignment = TextAlignment;

			return newEditor.GetFirstEditor();
		}

		private void AttachEventHandlers(RichTextEditor multiEditor)
		{
			multiEditor.OverflowedWithBackspace += RichTextEditor_OverflowedWithBackspace;
			multiEditor.OverflowedWithDelete += RichTextEditor_OverflowedWithDelete;
			// With handled events too: WPF's box marks Enter handled (see SingleBlockEditor.Editor_KeyDown)
			multiEditor.AddHandler(KeyDownEvent, new KeyEventHandler(RichTextEditor_KeyDown), true);
		}

		private void DetatchEventHandlers(RichTextEditor multiEditor)
		{
			multiEditor.OverflowedWithBackspace -= RichTextEditor_OverflowedWithBackspace;
			multiEditor.OverflowedWithDelete -= RichTextEditor_OverflowedWithDelete;
			multiEditor.RemoveHandler(KeyDownEvent, new KeyEventHandler(RichTextEditor_KeyDown));
		}

		protected override IContainerEditor FindElementAtPoint(Point p, out int index)
		{
			if (p.Y <= 0)
			{
				index = 0;
				return Items[0] as IContainerEditor;
			}
			
			// Find the element at the specified point.

			// Accumulate the height until it the top is less than the height.
			double height = 0;
			int i = 0;

			foreach (RichTextListItemEditor listItemEditor in Items)
			{
				height += listItemEditor.ActualHeight;

				if (p.Y < height)
				{
					index = i;
					return listItemEditor;
				}

				i++;
			}

			index = Items.Count - 1;
			return Items[Items.Count - 1] as IContainerEditor;
		}

		private void RemoveListItem(int index)
		{
			RichTextListItemEditor listItemEditor = Items[index] as RichTextListItemEditor;
			if (listItemEditor != null)
			{
				DetatchEventHandlers(listItemEditor.TextEditor);
				RemoveAt(index);
				NotifyItemsChanged();
			}

			// Update all the numbers.
			for (int i = index; i < Items.Count; i++)
			{
				((RichTextListItemEditor)Items[i]).Number = i + 1;
			}
		}

		protected override void ForceOverflowWithBackspace(object element)
		{
			RichTextListItemEditor listItemEditor = element as RichTextListItemEditor;
			if (listItemEditor != null)
			{
				RichTextEditor_OverflowedWithBackspace(listItemEditor.TextEditor, new RoutedEventArgs());
			}
		}

		public void MergeListItems(int index)
		{
			if (index > 0 && index < Items.Count && Items.Count > 1)
			{
				// Get the previous item.
				int previousIndex = 0;
				SingleBlockEditor previousEditor = FindPreviousEditor(index, out previousIndex);

				RichTextListItemEditor listItemEditor = Items[index] as RichTextListItemEditor;
				SingleBlockEditor firstEditor = listItemEditor.TextEditor.GetFirstEditor();

				// If the text box is empty, it must be removed.
				if (firstEditor.IsEmpty)
				{
					RemoveListItem(index);
					previousEditor.PutCaretAtEnd();
					return;
				}

				// If the previous text box is empty, then discard it.
				if (previousEditor.IsEmpty)
				{
					RemoveListItem(previousIndex);
					return;
				}

				previousEditor.Merge(firstEditor);
				RemoveListItem(index);
			}
		}

		private void RichTextEditor_OverflowedWithBackspace(object sender, RoutedEventArgs e)
		{
			UIElement senderElement = sender as UIElement;
			int index = FindIndexOfElement(senderElement);

			RichTextEditor rte = sender as RichTextEditor;

			if (rte == null)
			{
				return;
			}

			SingleBlockEditor currentEditor = rte.GetFirstEditor();

			if (currentEditor != null)
			{
				int previousIndex = 0;
				SingleBlockEditor previousEditor = FindPreviousEditor(index, out previousIndex);

				if (previousEditor == null)
				{
					OnOverflowedWithBackspace();
					return;
				}

				// If the text box is empty, it must be removed.
				if (currentEditor.IsEmpty)
				{
					RemoveListItem(index);
					previousEditor.PutCaretAtEnd();
					EnsureEditorFocus(previousEditor);
					return;
				}

				// If the previous text box is empty, then discard it, and focus the remaining one.
				if (previousEditor.IsEmpty)
				{
					RemoveListItem(previousIndex);
					EnsureEditorFocus(currentEditor);
					return;
				}

				previousEditor.Merge(currentEditor);
				RemoveListItem(index);
				EnsureEditorFocus(previousEditor);
			}
		}

		private void RichTextEditor_OverflowedWithDelete(object sender, RoutedEventArgs e)
		{
			UIElement senderElement = sender as UIElement;
			int index = FindIndexOfElement(senderElement);

			SingleBlockEditor currentEditor = sender as SingleBlockEditor;
			if (currentEditor == null)
			{
				RichTextEditor rte = sender as RichTextEditor;

				if (rte == null)
				{
					return;
				}

				// Assume a rich text editor. We only care about the last editor (there should only be one).
				currentEditor = rte.GetLastEditor();
			}

			if (currentEditor != null)
			{
				int nextIndex = 0;
				var nextEditor = FindNextEditor(index, out nextIndex);

				if (nextEditor == null)
				{
					OnOverflowedWithDelete();
					return;
				}

				// If the text box is empty, it must be removed.
				if (currentEditor.IsEmpty)
				{
					RemoveListItem(index);
					nextEditor.PutCaretAtStart();
					EnsureEditorFocus(nextEditor);
					return;
				}

				// If the next text box is empty, then discard it, and focus the remaining one.
				if (nextEditor.IsEmpty)
				{
					RemoveListItem(nextIndex);
					EnsureEditorFocus(currentEditor);
					return;
				}

				currentEditor.Merge(nextEditor);
				RemoveListItem(nextIndex);
				EnsureEditorFocus(currentEditor);
			}
		}

		protected override int FindIndexOfEditor(SingleBlockEditor editor)
		{
			return Items.Count;
		}

		protected override int FindIndexOfElement(UIElement element)
		{
			// Find the index of this element based on the specified element.
			int i = 0;
			foreach (var child in Items)
			{
				RichTextListItemEditor listItemEditor = child as RichTextListItemEditor;

				if (listItemEditor != null)
				{
					if ((UIElement)listItemEditor.TextEditor == element)
					{
						return i;
					}
				}

				i++;
			}

			return i;
		}

		public event RoutedEventHandler EnterKeyDown;

		private void OnEnterKeyDown()
		{
			RoutedEventHandler temp = EnterKeyDown;

			if (temp != null)
			{
				temp(this, new RoutedEventArgs());
			}
		}

		private void RichTextEditor_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					{
						SingleBlockEditor blockEditor = null;
						if (!GetFirstEditor().IsHoldingShift)
						{
							blockEditor = NewListItem(sender);
							EnsureEditorFocus(blockEditor);
							OnEnterKeyDown();
						}
						
						break;
					}
			}
		}

		/// <summary>
		/// Removes the first item from the collection, and returns its text editor.
		/// </summary>
		public RichTextEditor RemoveFirstEditor()
		{
			RichTextListItemEditor listItemEditor = Items[0] as RichTextListItemEditor;
			RemoveAt(0);

			int i = 1;
			foreach (RichTextListItemEditor child in Items)
			{
				child.Number = i;
				i++;
			}

			NotifyItemsChanged();

			var editor = listItemEditor.TextEditor;
			DetatchEventHandlers(editor);
			listItemEditor.TextEditor = new RichTextEditor();

			return editor;
		}

		public RichTextEditor RemoveLastEditor()
		{
			RichTextListItemEditor listItemEditor = Items[Items.Count - 1] as RichTextListItemEditor;
			RemoveAt(Items.Count - 1);

			NotifyItemsChanged();

			var editor = listItemEditor.TextEditor;
			DetatchEventHandlers(editor);

			return editor;
		}

		public void Merge(RichTextListEditor list)
		{
			var count = list.Items.Count;
			var currentCount = Items.Count + 1;

			for (int i = 0; i < count; i++)
			{
				var editor = list.RemoveFirstEditor();
				AttachEventHandlers(editor);

				RichTextListItemEditor listItemEditor = new RichTextListItemEditor();
				listItemEditor.TextAlignment = TextAlignment;
				listItemEditor.TextEditor = editor;
				listItemEditor.ListStyleType = ListStyleType;
				listItemEditor.Number = currentCount;
				AddItem(listItemEditor);
				currentCount++;
			}

			NotifyItemsChanged();
		}

		/// <summary>
		/// Splits the current list in two, with the second part containing all the items beyond this current
		/// focussed item. This also removes the pivot element.
		/// </summary>
		public RichTextListEditor SplitAroundFocusedEditor(out RichTextEditor pivotEditor)
		{
			var listItemEditor = FocusedItem as RichTextListItemEditor;

			if (listItemEditor == null || listItemEditor.TextEditor == null)
			{
				pivotEditor = null;
				return null;
			}

			pivotEditor = listItemEditor.TextEditor;

			if (Items.Count == 0)
			{
				return null;
			}

			int splitIndex = FindIndexOfElement(listItemEditor.TextEditor);
			RichTextListEditor secondList = new RichTextListEditor();
			secondList.TextAlignment = TextAlignment;
			secondList.ListStyleType = ListStyleType;
			secondList.ListType = ListType;

			secondList.RemoveFirstEditor();

			var count = Items.Count;

			// Move across all the extra items into a new list editor, and remove the items from this one. Number them so the second
			// list continues with the correct numbering.
			int chunkNumber = 1;
			for (int i = splitIndex + 1; i < count; i++)
			{
				var existingListItemEditor = Items[splitIndex + 1] as RichTextListItemEditor;
				var editor = existingListItemEditor.TextEditor;

				// Remove the references, and add the element to the new list.
				DetatchEventHandlers(editor);
				existingListItemEditor.TextEditor = new RichTextEditor();

				RichTextListItemEditor itemEditor = new RichTextListItemEditor();
				itemEditor.TextEditor = editor;
				itemEditor.ListStyleType = ListStyleType;
				itemEditor.Number = chunkNumber;
				secondList.AddItem(itemEditor);

				secondList.AttachEventHandlers(editor);

				RemoveAt(splitIndex + 1);
				chunkNumber++;
			}

			// Lastly remove the pivot element, from this into the new one.
			var previousRichTextListItem = Items[splitIndex] as RichTextListItemEditor;
			previousRichTextListItem.TextEditor = new RichTextEditor();
			RemoveAt(splitIndex);

			// Also ensure that the event handlers are detached.
			DetatchEventHandlers(pivotEditor);

			NotifyItemsChanged();

			if (secondList.Items.Count == 0)
			{
				return null;
			}

			secondList.NotifyItemsChanged();
			return secondList;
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

				// Update all the list typeson the editors.
				foreach (RichTextListItemEditor editor in Items)
				{
					editor.ListStyleType = value;
				}

				OnPropertyChanged("ListStyleType");
			}
		}
	}
}
