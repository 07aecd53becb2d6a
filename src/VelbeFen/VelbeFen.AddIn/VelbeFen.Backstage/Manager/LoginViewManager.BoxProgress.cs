/*
 * Forwards each reported integer as the percentage of a ProgressChangedEventArgs to subscribers,
 * with no user state.
 */
using System.ComponentModel;
using Box.FileSharing;
using Box.Backstage.Utils;

namespace Box.Backstage.Managers
{
    /// <summary>
    ///     Reports integer progress values through a ProgressChanged event.
    /// </summary>
    public class BoxProgress : IBoxProgress<int>
    {
        public event ProgressChangedEventHandler ProgressChangedHandler;

        public void Report(int value)
        {
            // The local copy keeps an unsubscribe on another thread from nulling the delegate
            // between the check and the call.
            var handler = ProgressChangedHandler;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(value, null));
        }
    }
}
