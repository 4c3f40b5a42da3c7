/*
 * Turns a stream of connection state strings into at most one notification cue per change,
 * remembering whether a connection was made and whether recovery is under way. Repeating the
 * current state gives no cue, and unknown states are recorded but stay silent.
 */
namespace BrariVio.Desktop;

public sealed class NotificationTransitions
{
    private bool _wasConnected;
    private bool _recovering;
    private string _state = "Disconnected";

    public NotificationCue Observe(string state, bool normalNetwork = false)
    {
        // The initial state is "Disconnected", so a first Disconnected report gives no cue.
        if (state == _state)
            return NotificationCue.None;

        var previous = _state;
        _state = state;

        if (state == "Connected")
        {
            _wasConnected = true;
            _recovering = false;
            return NotificationCue.Connected;
        }

        if (state == "Recovering")
        {
            // Only the first Recovering after a real connection is announced; e.g. Connected,
            // Recovering, Connecting, Recovering gives one cue, since Connecting leaves the flags
            // unchanged.
            var announce = _wasConnected && !_recovering;
            _recovering = true;
            return announce ? NotificationCue.Recovering : NotificationCue.None;
        }

        if (state == "Error")
        {
            // A settling state during recovery that ends in an error stays silent.
            if (_recovering && (previous == "Connecting" || previous == "Verifying"))
                return NotificationCue.None;

            _recovering = false;
            _wasConnected = false;
            return NotificationCue.Error;
        }

        if (state == "Disconnected")
        {
            if (_recovering && normalNetwork)
            {
                _recovering = false;
                _wasConnected = false;
                return NotificationCue.NormalNetwork;
            }

            // Disconnected is announced only if a connection was made since the last reset.
            var wasConnected = _wasConnected;
            _wasConnected = false;
            _recovering = false;
            return wasConnected ? NotificationCue.Disconnected : NotificationCue.None;
        }

        return NotificationCue.None;
    }
}
