/*
 * A text box that edits a time of day as hh:mm for the properties panel. The Up and Down arrow
 * keys step the hour or the minute, whichever the caret stands in, wrapping within the day. Enter
 * accepts a valid time (SelectedTime then returns it) and raises TimeAccepted; Escape raises
 * TimeCanceled.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace WindowsPhotoGalery
{
    public class TimeSpinnerBox : TextBox
    {
        private static readonly string[] TimeFormats = { @"h\:mm", @"hh\:mm" };
        private TimeSpan selectedTime;

        public event EventHandler TimeAccepted;
        public event EventHandler TimeCanceled;

        public TimeSpan SelectedTime
        {
            get { return selectedTime; }
            set
            {
                selectedTime = value;
                Text = value.ToString(@"hh\:mm");
            }
        }

        public void BeginEdit()
        {
            Focus();
            SelectAll();
        }

        private bool TryGetTime(out TimeSpan time)
        {
            return TimeSpan.TryParseExact(Text.Trim(), TimeFormats, CultureInfo.InvariantCulture, out time)
                && time < TimeSpan.FromDays(1);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                TimeSpan time;
                if (!TryGetTime(out time))
                    time = selectedTime;

                // The caret before or at the colon stands in the hour.
                int colon = Text.IndexOf(':');
                int step = colon < 0 || CaretIndex <= colon ? 60 : 1;
                if (e.Key == Key.Down)
                    step = -step;

                int minutes = ((int)time.TotalMinutes + step + 24 * 60) % (24 * 60);
                int caret = CaretIndex;
                Text = TimeSpan.FromMinutes(minutes).ToString(@"hh\:mm");
                CaretIndex = Math.Min(caret, Text.Length);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                TimeSpan time;
                if (TryGetTime(out time))
                {
                    SelectedTime = time;
                    if (TimeAccepted != null)
                        TimeAccepted(this, EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (TimeCanceled != null)
                    TimeCanceled(this, EventArgs.Empty);
                e.Handled = true;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
