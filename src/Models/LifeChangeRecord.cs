/*
 * Plain data holders with no validation or change notification. LifeChangeRecord, GameSession and
 * RoundResult have one property per column of the LifeChangeRecords, GameSessions and RoundResults
 * tables. LifeHistoryEntry formats one history line for display.
 */
using System;

namespace MTGLifeCounter.Models
{
    public class LifeChangeRecord
    {
        public int Id { get; set; }
        public int GameId { get; set; }
        public int RoundNumber { get; set; }
        public string PlayerName { get; set; } = string.Empty;
        public int PreviousLife { get; set; }
        public int NewLife { get; set; }
        public int ChangeAmount { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class GameSession
    {
        public int Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Player1Name { get; set; } = string.Empty;
        public string Player2Name { get; set; } = string.Empty;
        public string? Winner { get; set; }
    }

    public class RoundResult
    {
        public int Id { get; set; }
        public int GameId { get; set; }
        public int RoundNumber { get; set; }
        public string? Winner { get; set; }
        public bool IsDraw { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class LifeHistoryEntry
    {
        public string PlayerName { get; set; } = string.Empty;
        public int ChangeAmount { get; set; }
        public int PreviousLife { get; set; }
        public int NewLife { get; set; }
        public bool IsEvent { get; set; }
        public string EventText { get; set; } = string.Empty;
        /// <summary>
        /// Events show EventText as is. Otherwise the "+#;-#;0" format signs the change, so -3 from
        /// 20 to 17 gives "Player 1: -3 (20 → 17)", 2 prints "+2" and 0 prints "0".
        /// </summary>
        public string DisplayText => IsEvent ? EventText : 
            $"{PlayerName}: {ChangeAmount:+#;-#;0} ({PreviousLife} → {NewLife})";
    }
}
