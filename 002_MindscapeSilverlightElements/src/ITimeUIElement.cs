/*
 * Declares an internal contract that maps a screen point to a date and time, with TimeEnd choosing
 * the start or end side.
 */
using System;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    interface ITimeUIElement
    {
        DateTime GetDateTime(Point point, TimeEnd timeEnd);
    }
}
