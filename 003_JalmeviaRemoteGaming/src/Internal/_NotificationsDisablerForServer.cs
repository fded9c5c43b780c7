using System;

namespace Jalmevia.RemoteGaming.Internal
{
    /// <summary>
    /// Pauses a participant's notifications until Dispose. Meant for a using block; as a struct,
    /// copies each hold their own state, so only a copy still holding the participant restores it.
    /// </summary>
    internal struct _NotificationsDisablerForServer : IDisposable
    {
        #region -  constructor  -

        // ----------  constructor  ----------

        public _NotificationsDisablerForServer(RemoteGameParticipant participant)
        {
            _participant = participant;
            // Saves the prior flag so nesting works: an inner disabler sees false and leaves
            // re-enabling to the outer one.
            _oldIsActive = participant._areNotificationsEnabled;
            participant._areNotificationsEnabled = false;
        }

        #endregion

        #region -  private variables & properties  -

        // ----------  variables  ----------

        private RemoteGameParticipant _participant;
        private bool _oldIsActive;

        #endregion

        #region -  public methods  -

        public void Dispose()
        {
            var myParticipant = _participant;

            // If called more than once, or it was used as struct instead of local variable, does nothing.
            if (myParticipant == null) return;

            // Cleared before restoring so a second Dispose on this copy returns early.
            _participant = null;

            // If notifications were enabled previously on that participant
            if(_oldIsActive)
            {
                // Reenable
                myParticipant._areNotificationsEnabled = true;

                // And apply pending changes if the room has started.
                var room = myParticipant.Room;
                if(room != null)
                if (room._started)
                    room.ApplyChangesImmediately();
            }
        }

        #endregion
    }
}
