/*
 * Tells a scoreboard view whether anything it draws has changed since it last drew: the session,
 * its version, the paused state, the reset key's name or the loaded language.
 */
using NumbersGuy.Localization;

namespace NumbersGuy.Scoreboard
{
    /// Remembers the state a view last drew.
    internal sealed class RedrawGate
    {
        private bool _valid;
        private ScoreSession _session;
        private int _version;
        private bool _paused;
        private string _resetKey;
        private string _language;

        /// The next Changed answers true whatever it is given.
        public void Invalidate()
        {
            _valid = false;
        }

        /// True, and the state remembered, when it differs from the last state answered true for.
        public bool Changed(ScoreSession session, bool paused, string resetKey)
        {
            if (_valid && session == _session && session.Version == _version && paused == _paused &&
                resetKey == _resetKey && LangText.GameCode == _language) return false;
            _valid = true;
            _session = session;
            _version = session.Version;
            _paused = paused;
            _resetKey = resetKey;
            _language = LangText.GameCode;
            return true;
        }
    }
}
