/*
 * Hosts one SingleBlockEditor as a paragraph block and keeps that editor's width matched to the
 * paragraph's width. The width is pushed when the editor is replaced and again whenever the
 * paragraph is resized. The paragraph also carries a ParagraphType that raises change
 * notification.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Mindscape.SilverlightElements.Internal
{
    public class ParagraphEditor : BlockEditorBase<SingleBlockEditor>, IContainerEditor, IRichTextEditor, IRichTextFormattable
    {
        public ParagraphEditor()
            : base()
        {
            DefaultStyleKey = typeof(ParagraphEditor);

            ParagraphType = ParagraphType.Paragraph;

            SizeChanged += new SizeChangedEventHandler(Paragraph_SizeChanged);
        }

        /// <summary>
        /// Chains to the parameterless constructor so the style key, paragraph type and resize
        /// handler are set before the editor is assigned.
        /// </summary>
        public ParagraphEditor(SingleBlockEditor editor) : this()
        {
            TextEditor = editor;
        }

        public double GetHeight()
        {
            return ActualHeight;
        }

        private void Paragraph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TextEditor != null)
            {
                // ActualWidth is the width after layout, so the inner editor follows the
                // paragraph's rendered size.
                TextEditor.SetWidth(ActualWidth);
            }
        }

        protected override void OnTextEditorChanged()
        {
            base.OnTextEditorChanged();

            // Width is NaN until set explicitly; later resizes correct this through
            // Paragraph_SizeChanged.
            TextEditor.SetWidth(Width);
        }

        private ParagraphType _paragraphType;

        public ParagraphType ParagraphType
        {
            get
            {
                return _paragraphType;
            }
            set
            {
                // Returning early suppresses a ParagraphType notification when the value is
                // unchanged.
                if (_paragraphType == value)
                {
                    return;
                }

                _paragraphType = value;
                OnPropertyChanged("ParagraphType");
            }
        }

        /// <summary>
        /// With a single inner editor, the first and last editors are the same object.
        /// </summary>
        public SingleBlockEditor GetFirstEditor()
        {
            return TextEditor;
        }

        public SingleBlockEditor GetLastEditor()
        {
            return TextEditor;
        }
    }
}
