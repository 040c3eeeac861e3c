/*
 * Carries the state before and after one transition, so StateChanged handlers can compare the two
 * snapshots.
 */
namespace IxraRia.Application.ApplicationState
{
    public class AppStateChangedEventArgs : EventArgs
    {
        public AppStateChangedEventArgs(AppState oldState, AppState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public AppState OldState { get; }
        public AppState NewState { get; }
    }
}
