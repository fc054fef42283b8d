/*
 * Registers an attached State property so that any WPF element can carry a StatusState, read and
 * written through the static accessor pair below.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme
{
    public static class StatusProps
    {
        /// <summary>
        /// An element whose State was never set reads back StatusState.Idle, the metadata default.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State",
                typeof(StatusState), typeof(StatusProps),
                new FrameworkPropertyMetadata(StatusState.Idle));

        public static void SetState(DependencyObject element, StatusState value)
            => element.SetValue(StateProperty, value);

        public static StatusState GetState(DependencyObject element)
            => (StatusState)element.GetValue(StateProperty);
    }
}
