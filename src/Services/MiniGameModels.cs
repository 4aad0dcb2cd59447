/*
 * Plain property-only classes describing a two-player match: players and their slots, moving
 * particles, shots, running scores and combos, the start and end of a game, and error codes. They
 * hold no logic; their defaults keep strings non-null and give a new start record a 60-second
 * duration.
 */
namespace GalmeLin.APP.Services
{
    public class MgPlayerInfo
    {
        public int UserId { get; set; }
        public string Username { get; set; } = "";
        public int Slot { get; set; }
    }

    public class MgParticleInfo
    {
        public string Id { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
        public double Radius { get; set; }
        /// <summary>
        /// Particles built without a kind default to "normal".
        /// </summary>
        public string Kind { get; set; } = "normal";
        public long SpawnTimeMs { get; set; }
    }

    public class MgShotInfo
    {
        public int PlayerSlot { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
    }

    public class MgScoreUpdate
    {
        public int P1Score { get; set; }
        public int P2Score { get; set; }
        public int P1Combo { get; set; }
        public int P2Combo { get; set; }
    }

    public class MgGameStartInfo
    {
        public string RoomId { get; set; } = "";
        public MgPlayerInfo Player1 { get; set; } = new();
        public MgPlayerInfo Player2 { get; set; } = new();
        public int DurationSeconds { get; set; } = 60;
        public long StartTimeMs { get; set; }
    }

    public class MgGameOverInfo
    {
        public int P1Score { get; set; }
        public int P2Score { get; set; }
        /// <summary>
        /// Nullable, so a result can carry no winner id.
        /// </summary>
        public int? WinnerUserId { get; set; }
        public int P1MaxCombo { get; set; }
        public int P2MaxCombo { get; set; }
        /// <summary>
        /// Defaults to "time" unless another reason is set.
        /// </summary>
        public string Reason { get; set; } = "time";
    }

    public class MgErrorInfo
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
    }
}
