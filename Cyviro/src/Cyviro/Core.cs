namespace Cyviro.Core
{
    /// <summary>
    /// A gearbox the player can shift by hand.
    /// </summary>
    public interface IManualGears
    {
        /// <summary>Whether the player shifts, rather than the automatic choice.</summary>
        bool Manual { get; set; }

        /// <summary>Engine revs as a share of the most, 0 to 1.</summary>
        float Revs { get; }

        /// <summary>The gear engaged, counted from 1.</summary>
        int Gear { get; }

        int Gears { get; }
        bool Shifting { get; }
        void ShiftUp();
    }

    public enum MatchPhase
    {
        Lobby,
        Countdown,
        Playing
    }

    public enum GameMode
    {
        /// <summary>Free driving: the countdown builds no launch charge.</summary>
        Training,
        Race
    }

    public sealed class MatchRules
    {
        public GameMode Mode = GameMode.Training;
    }

    /// <summary>
    /// The match an arena is running: where it stands and under which rules.
    /// </summary>
    public sealed class MatchSession
    {
        public MatchPhase Phase = MatchPhase.Playing;
        public MatchRules Rules = new MatchRules();
    }
}
