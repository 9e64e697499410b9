/*
 * Presents list items as a two-page spread: page pair p shows item 2p−1 on the left and item 2p on
 * the right, so item 0 stands alone on the right of pair 0. Keys, commands, the PagePairIndex
 * property and the mouse all navigate the same way. They prepare one BookLeaf whose front is a
 * page now on show and whose back is the facing page of the target pair, and they put the target's
 * other page beneath it. When a leaf raises PageClosed, its handler commits the new PagePairIndex
 * under an internal flag, moves the leaf's back page onto the fixed side, and prepares the next
 * leaf in the same direction. Each side holds at most one leaf, and preparing one side first
 * cancels a prepared leaf on the other side.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.Windows.Input;
using System.Windows.Ink;
using System.ComponentModel;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Items, ItemTemplate and ItemContainerStyle from the ListBox base supply each page's content
    /// and look; INotifyPropertyChanged covers the plain properties LeftPage, RightPage and the two
    /// leaves, which are not dependency properties.
    /// </summary>
    public class Book : ListBox, INotifyPropertyChanged
    {
        /// <summary>
        /// Valid values run from 0 to Items.Count / 2; OnPagePairIndexChanged clamps anything
        /// outside that range by setting the property again.
        /// </summary>
        public static readonly DependencyProperty PagePairIndexProperty = DependencyProperty.Register(
            "PagePairIndex",
            typeof(int),
            typeof(Book),
            new PropertyMetadata(OnPagePairIndexChanged));

        /// <summary>
        /// Applied to every page BuildPage creates, and pushed to the pages and leaves on show
        /// whenever it changes.
        /// </summary>
        public static readonly DependencyProperty PageNumberTemplateProperty = DependencyProperty.Register(
            "PageNumberTemplate",
            typeof(DataTemplate),
            typeof(Book),
            new PropertyMetadata(OnPageNumberTemplateChanged));

        /// <summary>
        /// The page lying flat on the left; it is null on pair 0 and whenever no item exists for
        /// that side.
        /// </summary>
        private BookPage _leftPage;
        private BookPage _rightPage;
        /// <summary>
        /// Half the control's width, so that two pages fill it; the constructor's 300 × 500 holds
        /// only until the first SizeChanged.
        /// </summary>
        private double _pageWidth;
        private double _pageHeight;
        /// <summary>
        /// Backing field of RightTurningLeaf: its TopContent is the right page on show, and its
        /// BottomContent is the next pair's left page.
        /// </summary>
        private BookLeaf _rightTurningPage;
        /// <summary>
        /// Backing field of LeftTurningLeaf: its TopContent is the left page on show, and its
        /// BottomContent is the previous pair's right page.
        /// </summary>
        private BookLeaf _leftTurningPage;
        /// <summary>
        /// The commands are created on first read; UpdatePageTurnCommands refreshes only those
        /// already created.
        /// </summary>
        private ICommand _incrementPagePairIndexCommand;
        private ICommand _decrementPagePairIndexCommand;
        private ICommand _goToLastPageCommand;
        private ICommand _goToFirstPageCommand;
        private ICommand _goToPagePairCommand;
        /// <summary>
        /// Blocks a second restore while OnPagePairIndexChanged sets the old value back during an
        /// animation.
        /// </summary>
        private bool _restoringPagePairIndex;
        /// <summary>
        /// Set while a PageClosed handler commits the index a finished turn reached, so the change
        /// callback records it without starting another turn.
        /// </summary>
        private bool _changingPagePairIndexInternal;
        /// <summary>
        /// The last index the book accepted; OnPagePairIndexChanged compares new values with it to
        /// choose the turn direction or to skip a repeat.
        /// </summary>
        private int _previousCorrectPagePairIndex;

        /// <summary>
        /// Used for pages with odd item indexes, which lie on the left.
        /// </summary>
        public static readonly DependencyProperty LeftPageNumberHostStyleProperty = DependencyProperty.Register(
            "LeftPageNumberHostStyle",
            typeof(Style),
            typeof(Book),
            new PropertyMetadata(OnLeftPageNumberHostStyleChanged));

        /// <summary>
        /// Used for pages with even item indexes, which lie on the right.
        /// </summary>
        public static readonly DependencyProperty RightPageNumberHostStyleProperty = DependencyProperty.Register(
            "RightPageNumberHostStyle",
            typeof(Style),
            typeof(Book),
            new PropertyMetadata(OnRightPageNumberHostStyleChanged));


        public Book()
        {
            // Makes the control look up its own default style and template instead of the ListBox
            // ones.
            this.DefaultStyleKey = typeof(Book);
            _pageWidth = 300;
            _pageHeight = 500;

            this.SizeChanged += Book_SizeChanged;
        }

        /// <summary>
        /// Calls the base handler first, then turns pages with Left and Right and jumps with Home
        /// and End; each route checks its own Can… condition.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.Left:
                    DecrementPagePairIndex();
                    break;
                case Key.Right:
                    IncrementPagePairIndex();
                    break;
                case Key.Home:
                    GoToFirstPage();
                    break;
                case Key.End:
                    GoToLastPage();
                    break;
            }
        }

        /// <summary>
        /// Page size follows the control: for example, a width of 801 gives Math.Round(400.5) =
        /// 400, because Math.Round rounds halves to even by default.
        /// </summary>
        void Book_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _pageHeight = this.ActualHeight;
            _pageWidth = Math.Round(this.ActualWidth / 2);

            // Leaves already prepared have their size changed here; new leaves take _pageWidth and
            // _pageHeight when they are built.
            if (LeftTurningLeaf != null)
            {
                LeftTurningLeaf.Width = _pageWidth;
                LeftTurningLeaf.Height = _pageHeight;
            }

            if (RightTurningLeaf != null)
            {
                RightTurningLeaf.Width = _pageWidth;
                RightTurningLeaf.Height = _pageHeight;
            }

            // The Grid is set to exactly two rounded page widths, so the spread matches the leaves
            // and not the odd raw width.
            Grid pageHost = VisualTreeUtils.GetChild<Grid>(this);
            if (pageHost != null)
            {
                pageHost.Width = _pageWidth * 2;
            }
        }

        /// <summary>
        /// Any change to the item collection sends the book back to pair 0 and rebuilds the right
        /// page from item 0; an empty list leaves RightPage as it was.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // Leaves prepared for the old items are dropped first. With items left, this set goes
            // through OnPagePairIndexChanged like any other set; with none, it is only recorded.
            NullifyRightPage();
            NullifyLeftPage();
            _changingPagePairIndexInternal = Items.Count == 0;
            PagePairIndex = 0;
            _changingPagePairIndexInternal = false;
            if (Items.Count > PagePairIndex)
            {
                RightPage = BuildPage(PagePairIndex);
            }
        }

        public ICommand IncrementPagePairIndexCommand
        {
            get
            {
                if (_incrementPagePairIndexCommand == null)
                {
                    _incrementPagePairIndexCommand =
                        new DelegateCommand(() => IncrementPagePairIndex(), () => CanIncrementPagePairIndex);
                }
                return _incrementPagePairIndexCommand;
            }
        }

        /// <summary>
        /// Turns forward by one pair: a leaf is prepared for the next pair (or the one from a mouse
        /// move is kept) and then started.
        /// </summary>
        private void IncrementPagePairIndex()
        {
            if (CanIncrementPagePairIndex)
            {
                PrepareRightTurningPage(PagePairIndex + 1);
                _rightTurningPage.TurnPage();
            }
        }

        /// <summary>
        /// Requires the next pair's left item to exist: at pair 0 with 2 items, 0*2+1 &lt; 2 holds;
        /// with 1 item it does not. It is also false while the right leaf is closing.
        /// </summary>
        private bool CanIncrementPagePairIndex
        {
            get { return PagePairIndex * 2 + 1 < Items.Count && (_rightTurningPage == null || _rightTurningPage.IsClosing == false); }
        }

        public ICommand DecrementPagePairIndexCommand
        {
            get
            {
                if (_decrementPagePairIndexCommand == null)
                {
                    _decrementPagePairIndexCommand =
                        new DelegateCommand(() => DecrementPagePairIndex(), () => CanDecrementPagePairIndex);
                }
                return _decrementPagePairIndexCommand;
            }
        }

        /// <summary>
        /// Turns back by one pair through the left leaf, the mirror of IncrementPagePairIndex.
        /// </summary>
        private void DecrementPagePairIndex()
        {
            if (CanDecrementPagePairIndex)
            {
                PrepareLeftTurningPage(PagePairIndex - 1);
                _leftTurningPage.TurnPage();
            }
        }

        /// <summary>
        /// False on pair 0 and while the left leaf is closing.
        /// </summary>
        private bool CanDecrementPagePairIndex
        {
            get { return PagePairIndex > 0 && (_leftTurningPage == null || _leftTurningPage.IsClosing == false); }
        }

        public ICommand GoToLastPageCommand
        {
            get
            {
                if (_goToLastPageCommand == null)
                {
                    _goToLastPageCommand =
                        new DelegateCommand(() => GoToLastPage(), () => CanGoToLastPage);
                }
                return _goToLastPageCommand;
            }
        }

        /// <summary>
        /// Jumps straight to the final pair with one right-hand turn, whose leaf shows the target's
        /// pages and not the pages in between.
        /// </summary>
        private void GoToLastPage()
        {
            if (CanGoToLastPage)
            {
                // A leaf prepared for the next pair, for example by a mouse move, is dropped so
                // one can be built for the last pair.
                if (_rightTurningPage != null)
                {
                    NullifyRightPage();
                }
                // GetPagePairIndex(Items.Count) assumes an even count. With 6 items it gives 7 / 2
                // = 3, whose left item 5 exists. With 5 items it gives 3, whose left item 5 does
                // not exist, so no leaf is built.
                PrepareRightTurningPage(GetPagePairIndex(Items.Count));
                if (_rightTurningPage == null)
                {
                    // Fallback for an odd count: 5 items give GetPagePairIndex(4) = 2, and pair 2
                    // shows items 3 and 4.
                    PrepareRightTurningPage(GetPagePairIndex(Items.Count - 1));
                }
                _rightTurningPage.TurnPage();
            }
        }

        private bool CanGoToLastPage
        {
            get { return PagePairIndex * 2 + 1 < Items.Count && (_rightTurningPage == null || _rightTurningPage.IsClosing == false); }
        }

        public ICommand GoToFirstPageCommand
        {
            get
            {
                if (_goToFirstPageCommand == null)
                {
                    _goToFirstPageCommand =
                        new DelegateCommand(() => GoToFirstPage(), () => CanGoToFirstPage);
                }
                return _goToFirstPageCommand;
            }
        }

        /// <summary>
        /// Jumps back to pair 0 with one left-hand turn; its leaf's back is item 0 and no left page
        /// stays beneath.
        /// </summary>
        private void GoToFirstPage()
        {
            if (CanGoToFirstPage)
            {
                if (_leftTurningPage != null)
                {
                    NullifyLeftPage();
                }
                PrepareLeftTurningPage(0);
                _leftTurningPage.TurnPage();
            }
        }

        private bool CanGoToFirstPage
        {
            get { return PagePairIndex > 0 && (_leftTurningPage == null || _leftTurningPage.IsClosing == false); }
        }

        public ICommand GoToPagePairCommand
        {
            get
            {
                if (_goToPagePairCommand == null)
                {
                    _goToPagePairCommand =
                        new DelegateCommand<int>(param => GoToPagePair(param), param => CanGoToPagePair(param));
                }
                return _goToPagePairCommand;
            }
        }

        /// <summary>
        /// Goes to the pair by setting PagePairIndex, which runs the checks and turn logic in
        /// OnPagePairIndexChanged, then refreshes this command's can-execute state.
        /// </summary>
        private void GoToPagePair(int parameter)
        {
            if (CanGoToPagePair(parameter))
            {
                PagePairIndex = parameter;
            }
            if (_goToPagePairCommand != null)
            {
                ((DelegateCommand<int>)_goToPagePairCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Requires the target's right item 2p to exist, a change of pair, and neither leaf
        /// closing. With 5 items, pairs 0 to 2 pass; pair 3 fails because 6 &lt; 5 is false.
        /// </summary>
        private bool CanGoToPagePair(int parameter)
        {
            return parameter >= 0 && parameter * 2 < Items.Count && parameter != PagePairIndex
                   && (_rightTurningPage == null || _rightTurningPage.IsClosing == false)
                   && (_leftTurningPage == null || _leftTurningPage.IsClosing == false);
        }

        /// <summary>
        /// Lets bound controls check can-execute again after the index or a leaf changes; commands
        /// not yet created are skipped.
        /// </summary>
        private void UpdatePageTurnCommands()
        {
            if (_incrementPagePairIndexCommand != null)
            {
                ((DelegateCommand)_incrementPagePairIndexCommand).RaiseCanExecuteChanged();
            }
            if (_decrementPagePairIndexCommand != null)
            {
                ((DelegateCommand)_decrementPagePairIndexCommand).RaiseCanExecuteChanged();
            }
            if (_goToLastPageCommand != null)
            {
                ((DelegateCommand)_goToLastPageCommand).RaiseCanExecuteChanged();
            }
            if (_goToFirstPageCommand != null)
            {
                ((DelegateCommand)_goToFirstPageCommand).RaiseCanExecuteChanged();
            }
            if (_goToPagePairCommand != null)
            {
                ((DelegateCommand<int>)_goToPagePairCommand).RaiseCanExecuteChanged();
            }
        }

        public int PagePairIndex
        {
            get { return (int)GetValue(PagePairIndexProperty); }
            set { this.SetValue(PagePairIndexProperty, value); }
        }
        private static void OnPagePairIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Book)d).OnPagePairIndexChanged(e);
        }
        /// <summary>
        /// Handles every set of PagePairIndex in turn: commits from finished animations, clamping,
        /// repeats, the start of a turn, and restoring while an animation runs.
        /// </summary>
        private void OnPagePairIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            // A PageClosed handler already chose this value, so it is only recorded.
            if (_changingPagePairIndexInternal)
            {
                _previousCorrectPagePairIndex = PagePairIndex;
                UpdatePageTurnCommands();
                return;
            }
            // Setting 0 runs this callback again, and that nested run does the real work.
            if (PagePairIndex < 0)
            {
                PagePairIndex = 0;
                return;
            }
            // Upper clamp: 5 items allow at most 5 / 2 = 2, and 6 items allow 3, a pair with only
            // a left page.
            if (PagePairIndex > Items.Count / 2)
            {
                PagePairIndex = Items.Count / 2;
                return;
            }
            // Catches the nested call made by a clamp or a restore that lands back on the accepted
            // value, and any set that does not change it.
            if (PagePairIndex == _previousCorrectPagePairIndex)
            {
                return;
            }
            // A leaf counts as busy while it is turning or closing.
            if ((RightTurningLeaf == null || !(RightTurningLeaf.IsTurningPage || RightTurningLeaf.IsClosing))
                && (LeftTurningLeaf == null || !(LeftTurningLeaf.IsTurningPage || LeftTurningLeaf.IsClosing)))
            {
                // We can only move page if we are not already moving a page.
                if (PagePairIndex > _previousCorrectPagePairIndex)
                {
                    // Any leaf prepared for a nearby pair is dropped so the leaf is rebuilt for
                    // the actual target, which may be several pairs away.
                    if (_rightTurningPage != null)
                    {
                        NullifyRightPage();
                    }
                    // Can build nothing when the target has no left item; then no turn starts, but
                    // the index is still recorded below.
                    PrepareRightTurningPage(PagePairIndex);
                    if (_rightTurningPage != null)
                    {
                        _rightTurningPage.TurnPage();
                    }
                }
                else
                {
                    if (_leftTurningPage != null)
                    {
                        NullifyLeftPage();
                    }
                    // PrepareLeftTurningPage builds nothing only when the target is below 0, which
                    // the clamp above rules out.
                    PrepareLeftTurningPage(PagePairIndex);
                    if (_leftTurningPage != null)
                    {
                        _leftTurningPage.TurnPage();
                    }
                }
            }
            else
            {
                // Restore old value.
                if (_restoringPagePairIndex == false)
                {
                    // An animation is running, so the requested index is rejected by setting the
                    // old value back; the flag keeps that nested set from trying to restore again.
                    _restoringPagePairIndex = true;
                    PagePairIndex = (int)e.OldValue;
                    _restoringPagePairIndex = false;
                    return;
                }
            }
            // Recorded as soon as a turn starts, so PagePairIndex shows the target while the leaf
            // is still animating.
            _previousCorrectPagePairIndex = PagePairIndex;
            UpdatePageTurnCommands();
        }

        /// <summary>
        /// Left item index of a pair: pair 1 gives 1, pair 3 gives 5, and pair 0 gives −1, meaning
        /// no left page.
        /// </summary>
        private static int GetLeftPageIndex(int pagePairIndex)
        {
            return pagePairIndex * 2 - 1;
        }

        /// <summary>
        /// Pair that shows an item index on either side, by integer division: items 1 and 2 both
        /// give 1, item 0 gives 0, and item 5 gives 3.
        /// </summary>
        private static int GetPagePairIndex(int leftIndex)
        {
            return (leftIndex + 1) / 2;
        }

        /// <summary>
        /// Page numbers count from 1, so item 4 becomes page 5. Even items are right-hand pages and
        /// odd items are left-hand pages, and each takes the matching host style.
        /// </summary>
        private BookPage BuildPage(int itemIndex)
        {
            BookSide side = BookSide.Left;
            if (itemIndex % 2 == 0)
            {
                side = BookSide.Right;
            }
            BookPage newPage = new BookPage(side);
            object page = Items[itemIndex];
            newPage.Content = page;
            newPage.ContentTemplate = this.ItemTemplate;
            newPage.Style = this.ItemContainerStyle;
            newPage.PageNumber = itemIndex + 1;
            newPage.PageNumberTemplate = this.PageNumberTemplate;
            if (itemIndex % 2 == 0)
            {
                newPage.PageNumberHostStyle = RightPageNumberHostStyle;
            }
            else
            {
                newPage.PageNumberHostStyle = LeftPageNumberHostStyle;
            }
            return newPage;
        }

        /// <summary>
        /// Builds the leaf for a forward turn to pagePairIndex. For p = 2: leftIndex = 1; the front
        /// is item 2 (the right page on show); the back is item 3; item 4 goes beneath as the new
        /// RightPage.
        /// </summary>
        private void PrepareRightTurningPage(int pagePairIndex)
        {
            int leftIndex = GetLeftPageIndex(pagePairIndex - 1);
            // Keeps a leaf that already exists; nothing is built unless the target's left item
            // leftIndex + 2 exists.
            if (RightTurningLeaf == null
                && leftIndex + 2 < Items.Count)
            {
                // Prepare turning page.
                NullifyLeftPage();
                // The left leaf was dropped just above, so only one side holds a leaf. The right
                // page on show becomes this leaf's front before RightPage is replaced.
                BookPage top = RightPage;
                if (leftIndex + 3 >= Items.Count)
                {
                    RightPage = null;
                }
                else
                {
                    RightPage = BuildPage(leftIndex + 3);
                }

                BookLeaf turningPage = new BookLeaf()
                {
                    Width = _pageWidth,
                    Height = _pageHeight
                };
                // A shadow is shown only when a page lies beneath, that is, when leftIndex + 3 <
                // Items.Count; with 2 items and p = 1, −1 < −1 is false.
                turningPage.DisplayShadow = leftIndex < Items.Count - 3;
                turningPage.SetSize(_pageWidth, _pageHeight);
                turningPage.FixedEdge = PageFixedEdge.Left;

                if (leftIndex + 1 >= Items.Count)
                {
                    turningPage.TopContent = null;
                }
                else
                {
                    turningPage.TopContent = top;
                }
                if (leftIndex + 2 >= Items.Count)
                {
                    turningPage.BottomContent = null;
                }
                else
                {
                    turningPage.BottomContent = BuildPage(leftIndex + 2);
                }
                // The leaf raises PageClosed when its turn completes; the handler is removed again
                // in both RightPage_PageClosed and NullifyRightPage.
                turningPage.PageClosed += RightPage_PageClosed;
                RightTurningLeaf = turningPage;
            }
        }

        /// <summary>
        /// Commits a finished forward turn: it works out the new pair, moves the leaf's back page
        /// to the left, and prepares the next forward leaf.
        /// </summary>
        void RightPage_PageClosed(object sender, RoutedEventArgs e)
        {
            if (RightTurningLeaf != null)
            {
                RightTurningLeaf.PageClosed -= RightPage_PageClosed;
                BookPage lastOldRightPage = RightTurningLeaf.BottomContent;
                _changingPagePairIndexInternal = true;
                // The leaf's back page gives the pair that was reached: page number 4 is item 3,
                // and (3 + 1) / 2 = 2.
                PagePairIndex = GetPagePairIndex(lastOldRightPage.PageNumber - 1);
                _changingPagePairIndexInternal = false;
                // The front page has turned out of view, so its content is released before the
                // leaf is dropped.
                RightTurningLeaf.TopContent.Content = null;
                RightTurningLeaf.TopContent = null;
                RightTurningLeaf.BottomContent = null;
                RightTurningLeaf = null;
                // Making sure that the left page is nullified.
                if (LeftPage != null)
                {
                    // The old left page is now covered, so its content is released before it is
                    // replaced.
                    LeftPage.Content = null;
                }
                LeftPage = lastOldRightPage;
            }
            // Prepares the next leaf at once, so the following forward turn is ready; this does
            // nothing past the end.
            PrepareRightTurningPage(PagePairIndex + 1);
            UpdatePageTurnCommands();
        }

        /// <summary>
        /// Cancels a right leaf that was prepared but not finished, and puts back the right page
        /// that was on show as the leaf's front.
        /// </summary>
        private void NullifyRightPage()
        {
            if (RightTurningLeaf != null)
            {
                RightTurningLeaf.PageClosed -= RightPage_PageClosed;
                BookPage oldTopRightPage = RightTurningLeaf.TopContent;
                RightTurningLeaf.TopContent = null;
                // The back page was built only for this leaf, so its content is released.
                RightTurningLeaf.BottomContent.Content = null;
                RightTurningLeaf.BottomContent = null;
                RightTurningLeaf = null;
                // Making sure that the right page is nullified.
                if (RightPage != null)
                {
                    // RightPage holds the target's page built beneath the leaf; it is released and
                    // replaced by the page that was on show before.
                    RightPage.Content = null;
                }
                RightPage = oldTopRightPage;
            }
        }

        /// <summary>
        /// Builds the leaf for a backward turn to pagePairIndex. For p = 1: leftIndex = 3; the
        /// front is item 3 (the left page on show); the back is item 2; item 1 goes beneath as the
        /// new LeftPage.
        /// </summary>
        private void PrepareLeftTurningPage(int pagePairIndex)
        {
            int leftIndex = GetLeftPageIndex(pagePairIndex + 1);
            if (LeftTurningLeaf == null
                && leftIndex - 1 >= 0)
            {
                // Prepare turning page.
                NullifyRightPage();
                BookPage bottom = LeftPage;
                // On a turn back to pair 0, leftIndex − 2 is −1, so no left page lies beneath.
                if (leftIndex - 2 < 0)
                {
                    LeftPage = null;
                }
                else
                {
                    LeftPage = BuildPage(leftIndex - 2);
                }
                BookLeaf turningPage = new BookLeaf()
                {
                    Width = _pageWidth,
                    Height = _pageHeight
                };
                // Only pair 0 has nothing beneath on the left, so only that leaf has no shadow.
                turningPage.DisplayShadow = pagePairIndex != 0;
                turningPage.SetSize(_pageWidth, _pageHeight);
                turningPage.FixedEdge = PageFixedEdge.Right;
                turningPage.TopContent = bottom;
                if (leftIndex - 1 < 0)
                {
                    turningPage.BottomContent = null;
                }
                else
                {
                    turningPage.BottomContent = BuildPage(leftIndex - 1);
                }
                turningPage.PageClosed += LeftPage_PageClosed;
                LeftTurningLeaf = turningPage;
            }
        }

        /// <summary>
        /// Commits a finished backward turn, the mirror of RightPage_PageClosed: the back page
        /// becomes the right page and the previous leaf is prepared.
        /// </summary>
        private void LeftPage_PageClosed(object sender, RoutedEventArgs e)
        {
            if (LeftTurningLeaf != null)
            {
                LeftTurningLeaf.PageClosed -= LeftPage_PageClosed;
                BookPage lastOldLeftPage = LeftTurningLeaf.BottomContent;
                _changingPagePairIndexInternal = true;
                // The back page is a right page with item index 2p, so page number − 2 = 2p − 1:
                // page 5 gives (3 + 1) / 2 = 2.
                PagePairIndex = GetPagePairIndex(lastOldLeftPage.PageNumber - 2);
                _changingPagePairIndexInternal = false;
                LeftTurningLeaf.TopContent.Content = null;
                LeftTurningLeaf.TopContent = null;
                LeftTurningLeaf.BottomContent = null;
                LeftTurningLeaf = null;
                // Making sure that the right page is nullified.
                if (RightPage != null)
                {
                    RightPage.Content = null;
                }
                RightPage = lastOldLeftPage;
            }
            // With pair 0 reached, PrepareLeftTurningPage(−1) fails its guard, so no left leaf is
            // ready.
            PrepareLeftTurningPage(PagePairIndex - 1);
            UpdatePageTurnCommands();
        }

        /// <summary>
        /// Cancels a prepared left leaf and puts back the left page that was on show, the mirror of
        /// NullifyRightPage.
        /// </summary>
        private void NullifyLeftPage()
        {
            if (LeftTurningLeaf != null)
            {
                LeftTurningLeaf.PageClosed -= LeftPage_PageClosed;
                BookPage oldTopLeftPage = LeftTurningLeaf.TopContent;
                LeftTurningLeaf.TopContent = null;
                LeftTurningLeaf.BottomContent.Content = null;
                LeftTurningLeaf.BottomContent = null;
                LeftTurningLeaf = null;
                // Making sure that the left page is nullified.
                if (LeftPage != null)
                {
                    LeftPage.Content = null;
                }
                LeftPage = oldTopLeftPage;
            }
        }

        /// <summary>
        /// While no leaf is moving, a leaf is kept ready on the half of the book under the pointer:
        /// the right half prepares the next pair and the left half the previous one.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            Point mousePoint = e.GetPosition(this);
            if ((RightTurningLeaf == null || !(RightTurningLeaf.IsTurningPage || RightTurningLeaf.IsClosing))
                && (LeftTurningLeaf == null || !(LeftTurningLeaf.IsTurningPage || LeftTurningLeaf.IsClosing)))
            {
                // Compares against one page width, which is the spine; preparing either side
                // cancels a prepared leaf on the other.
                if (mousePoint.X > _pageWidth)
                {
                    PrepareRightTurningPage(PagePairIndex + 1);
                }
                else
                {
                    PrepareLeftTurningPage(PagePairIndex - 1);
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Takes keyboard focus, so the arrow, Home and End keys reach OnKeyDown after a click.
            this.Focus();
        }

        /// <summary>
        /// Read-only outside the class; its setter raises PropertyChanged so the template can bind
        /// the leaf that is on show.
        /// </summary>
        public BookLeaf RightTurningLeaf
        {
            get
            {
                return _rightTurningPage;
            }
            private set
            {
                _rightTurningPage = value;
                this.OnPropertyChanged("RightTurningLeaf");
            }
        }

        public BookLeaf LeftTurningLeaf
        {
            get
            {
                return _leftTurningPage;
            }
            private set
            {
                _leftTurningPage = value;
                this.OnPropertyChanged("LeftTurningLeaf");
            }
        }

        public DataTemplate PageNumberTemplate
        {
            get { return (DataTemplate)GetValue(PageNumberTemplateProperty); }
            set { SetValue(PageNumberTemplateProperty, value); }
        }
        private static void OnPageNumberTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Book)d).OnPageNumberTemplateChanged();
        }
        /// <summary>
        /// Brings the pages and leaves on show up to date; pages built later get the template from
        /// BuildPage.
        /// </summary>
        private void OnPageNumberTemplateChanged()
        {
            if (LeftPage != null)
            {
                LeftPage.PageNumberTemplate = PageNumberTemplate;
            }
            if (RightPage != null)
            {
                RightPage.PageNumberTemplate = PageNumberTemplate;
            }
            if (LeftTurningLeaf != null)
            {
                LeftTurningLeaf.PageNumberTemplate = PageNumberTemplate;
            }
            if (RightTurningLeaf != null)
            {
                RightTurningLeaf.PageNumberTemplate = PageNumberTemplate;
            }
        }

        public Style LeftPageNumberHostStyle
        {
            get { return (Style)GetValue(LeftPageNumberHostStyleProperty); }
            set { SetValue(LeftPageNumberHostStyleProperty, value); }
        }
        private static void OnLeftPageNumberHostStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Book)d).OnLeftPageNumberHostStyleChanged();
        }
        /// <summary>
        /// Left-hand pages on show are the fixed left page, the left leaf's front and the right
        /// leaf's back, so each one takes the new style.
        /// </summary>
        private void OnLeftPageNumberHostStyleChanged()
        {
            if (LeftPage != null)
            {
                LeftPage.PageNumberHostStyle = LeftPageNumberHostStyle;
            }
            if (LeftTurningLeaf != null && LeftTurningLeaf.TopContent != null)
            {
                LeftTurningLeaf.TopContent.PageNumberHostStyle = LeftPageNumberHostStyle;
            }
            if (RightTurningLeaf != null && RightTurningLeaf.BottomContent != null)
            {
                RightTurningLeaf.BottomContent.PageNumberHostStyle = LeftPageNumberHostStyle;
            }
        }

        public Style RightPageNumberHostStyle
        {
            get { return (Style)GetValue(RightPageNumberHostStyleProperty); }
            set { SetValue(RightPageNumberHostStyleProperty, value); }
        }
        private static void OnRightPageNumberHostStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Book)d).OnRightPageNumberHostStyleChanged();
        }
        /// <summary>
        /// Right-hand pages on show are the fixed right page, the left leaf's back and the right
        /// leaf's front.
        /// </summary>
        private void OnRightPageNumberHostStyleChanged()
        {
            if (RightPage != null)
            {
                RightPage.PageNumberHostStyle = RightPageNumberHostStyle;
            }
            if (LeftTurningLeaf != null && LeftTurningLeaf.BottomContent != null)
            {
                LeftTurningLeaf.BottomContent.PageNumberHostStyle = RightPageNumberHostStyle;
            }
            if (RightTurningLeaf != null && RightTurningLeaf.TopContent != null)
            {
                RightTurningLeaf.TopContent.PageNumberHostStyle = RightPageNumberHostStyle;
            }
        }

        /// <summary>
        /// Set only by the navigation methods; each set raises PropertyChanged so bound template
        /// parts show the new page.
        /// </summary>
        public BookPage LeftPage
        {
            get
            {
                return _leftPage;
            }
            private set
            {
                _leftPage = value;
                this.OnPropertyChanged("LeftPage");
            }
        }
        public BookPage RightPage
        {
            get
            {
                return _rightPage;
            }
            private set
            {
                _rightPage = value;
                this.OnPropertyChanged("RightPage");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local before the null check, so it does not change between the
        /// check and the call.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
