/*
 * Searches the visual tree through VisualTreeHelper, either upward through parents or downward
 * depth-first through children. The upward searches (FindAncestor by recursion, FindContaining
 * with a loop) return the first element of type T and test the starting element itself first. The
 * downward searches differ on the start: GetDescendant tests it, while GetChild and GetChildren
 * test only what lies below it. Every search returns null or an empty list when nothing matches.
 * The type test is an as cast, so subclasses of T also match.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    internal static class VisualTreeUtils
    {
        #region public static T FindAncestor<T>(DependencyObject from) where T : class

        /// <summary>
        /// Recursively finds and returns the first ancestor of a
        /// specified type from a starting visual item.
        /// 
        /// </summary>
        /// <typeparam name="T">The type of visual ancestor to engage in a
        ///  match.</typeparam>
        ///  
        ///  <param name="from">The visual start point to look from.</param>
        ///  
        /// <returns>The first visual ancestor to be a match;
        /// otherwise, <c>null</c></returns>
        public static T FindAncestor<T>(DependencyObject from) where T : class
        {
            // Check from, should one be given
            if (from == null)
            {
                // A null start, or stepping past the root where GetParent yields null, ends the
                // search with no match.
                return null;
            }

            // Evaluate for a match
            var toReturn = from as T;

            if (toReturn != null)
            {
                return toReturn;
            }

            // If we got here, no match, so now recursively walk the tree
            return FindAncestor<T>(VisualTreeHelper.GetParent(from));
        }
        #endregion

        #region internal static T GetDescendant<T>(DependencyObject from) where T : class
        /// <summary>
        /// Recursively finds and returns the first descendant of a
        /// specified type from a starting visual item.
        /// </summary>
        /// <typeparam name="T">The type of visual descendant to engage in
        /// a match.</typeparam>
        /// <param name="from">The visual start point to look from.</param>
        /// <returns>
        /// The first visual descendant to be a match; 
        /// Otherwise, <c>null</c>.
        /// </returns>
        internal static T GetDescendant<T>(this DependencyObject from) where T : class
        {
            // Check from, should one be given
            if (from == null)
            {
                return null;
            }

            // Evaluate for a match
            var toReturn = from as T;

            // Return the match, if one was found
            if (toReturn != null)
            {
                // The start is tested before its children, so calling this on an element of type T
                // returns that element.
                return toReturn;
            }

            //  If we got here, no match, so recursively walk the children
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(from); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(from, i);
                toReturn = GetDescendant<T>(child);

                // Did we find a match?
                if (toReturn != null)
                {
                    return toReturn;
                }
            }

            // Otherwise, return nothing
            return null;
        }
        #endregion

        #region public static T GetChild<T>(DependencyObject startingFrom) where T : class
        /// <summary>
        /// Recursively finds and returns the first child of a
        /// specified type from a starting visual item.
        /// </summary>
        /// <typeparam name="T">The type of visual child to engage in
        /// a match.</typeparam>
        /// <param name="startingFrom">The visual start point to
        /// look from.</param>
        /// <returns>
        /// The first visual child to be a match;
        /// Otherwise, <c>null</c>.
        /// </returns>
        public static T GetChild<T>(DependencyObject startingFrom) where T : class
        {
            // Unlike GetDescendant, this never returns the starting element, even when it is a T.
            var childrenCount = VisualTreeHelper.GetChildrenCount(startingFrom);

            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(startingFrom, i);

                var match = child as T;
                // Each child is tested before its own subtree, so a matching child wins over
                // deeper matches inside it and over anything in later siblings.
                if (match != null)
                {
                    return match;
                }


                match = GetChild<T>(child);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
        #endregion

        #region public static IList<T> GetChildren<T>(DependencyObject startingFrom) where T : class
        /// <summary>
        /// Recursively finds and returns the children of a
        /// specified type from a starting visual item.
        /// </summary>
        /// <typeparam name="T">The type of visual child to engage in
        /// a match.</typeparam>
        /// <param name="startingFrom">The visual start point to
        /// look from.</param>
        /// <returns>
        /// The visual children found to be a match;
        /// an empty list if there are none.
        /// </returns>
        public static IList<T> GetChildren<T>(DependencyObject startingFrom) where T : class
        {
            IList<T> matches = new List<T>();
            int childrenCount = VisualTreeHelper.GetChildrenCount(startingFrom);

            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(startingFrom, i);

                T match = child as T;
                // A matching child is added and its subtree is not visited; the siblings after it
                // are still searched.
                if (match != null)
                {
                    matches.Add(match);
                    continue;
                }

                IList<T> childMatches = new List<T>();
                // Matches from a non-matching child's subtree are appended in order, so the result
                // follows tree order.
                childMatches = GetChildren<T>(child);

                foreach (T m in childMatches)
                {
                    matches.Add(m);
                }
            }

            return matches;
        }
        #endregion

        /// <summary>
        /// Recursively looks "up" the visual tree from the specified starting point,
        /// trying to find and return a preceeding element of the specified type. This method
        /// will return the initial element if it matches the type I.e. FindContaining&lt;FormContentPresenter&gt;(formContentPresenter)
        /// will return formContentPresenter.
        /// </summary>
        /// <typeparam name="T">The type of visual ancestor to engage in a match.</typeparam>
        /// <param name="startingFrom">The visual start point to look from.</param>
        /// <returns>
        /// The first visual ancestor to be a match;
        /// Otherwise, <c>null</c>.
        /// </returns>
        public static T FindContaining<T>(DependencyObject startingFrom) where T : class
        {
            // Gives the same result as FindAncestor but uses a loop instead of recursion, so deep
            // trees add no stack frames.
            var child = startingFrom;

            while (child != null)
            {
                var result = child as T;
                if (result != null)
                {
                    return result;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            // Reached once GetParent returns null above the root.
            return null;
        }
    }
}
