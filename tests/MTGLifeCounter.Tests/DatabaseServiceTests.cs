/*
 * Tests DatabaseService against its SQLite file. Each test creates new game sessions, records life
 * changes or round results through the service, and then reads them back. Some reads go through
 * the service's own queries and some use plain SQL on mtg_life_counter.db. Every test writes to
 * that same file and none of them deletes rows, so each check is limited to the game ids that test
 * just created.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MTGLifeCounter.Services;
using Xunit;

namespace MTGLifeCounter.Tests
{
    public class DatabaseServiceTests
    {
        // Created as MainViewModel does, so its file lies beside the test assembly.
        private readonly DatabaseService _databaseService = new();

        [Fact]
        public void LifeChangesReadBackByRoundAndByGame()
        {
            // The two clock readings bracket all four writes, so the stored timestamp can be
            // checked to fall between them by the same local clock.
            DateTime before = DateTime.Now;
            int gameId = _databaseService.CreateGameSession("Bob", "Alice");
            // A second game with a round 1 row shows that the round query filters by game as well
            // as by round.
            int otherGameId = _databaseService.CreateGameSession("Bob", "Alice");
            _databaseService.RecordLifeChange(gameId, 1, "Bob", 20, 17, -3);
            _databaseService.RecordLifeChange(gameId, 1, "Alice", 20, 25, 5);
            _databaseService.RecordLifeChange(otherGameId, 1, "Bob", 20, 19, -1);
            // This round 2 row for the same game must not appear in the round 1 result.
            _databaseService.RecordLifeChange(gameId, 2, "Bob", 20, 18, -2);
            DateTime after = DateTime.Now;

            var round = _databaseService.GetRoundHistory(gameId, 1);

            // Rows come back in insertion order, Bob then Alice, and the next assert checks that
            // their Ids rise in that order.
            Assert.Equal(new[] { "Bob", "Alice" }, round.Select(r => r.PlayerName));
            var first = round[0];
            Assert.True(first.Id > 0 && first.Id < round[1].Id);
            Assert.Equal((gameId, 1, 20, 17, -3), (first.GameId, first.RoundNumber, first.PreviousLife, first.NewLife, first.ChangeAmount));
            Assert.InRange(first.Timestamp, before, after);

            var game = _databaseService.GetAllGameHistory(gameId);

            // The whole-game query spans both rounds in insertion order, and the -1 change from
            // otherGameId must be absent.
            Assert.Equal(new[] { (1, -3), (1, 5), (2, -2) }, game.Select(r => (r.RoundNumber, r.ChangeAmount)));
            Assert.All(game, r => Assert.Equal(gameId, r.GameId));
        }

        [Fact]
        public void RoundResultsAndGameEndAreStored()
        {
            int wonGameId = _databaseService.CreateGameSession("Bob", "Alice");
            int tiedGameId = _databaseService.CreateGameSession("Bob", "Alice");

            _databaseService.RecordRoundResult(wonGameId, 1, "Alice", false);
            // A draw is recorded with no winner.
            _databaseService.RecordRoundResult(wonGameId, 2, null, true);
            _databaseService.EndGameSession(wonGameId, "Alice");
            _databaseService.EndGameSession(tiedGameId, null);

            // Opens the same file the service writes, found by path, to check rows directly.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(AppContext.BaseDirectory, "mtg_life_counter.db")}");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT RoundNumber, Winner, IsDraw, EndTime FROM RoundResults
                WHERE GameId = $gameId ORDER BY RoundNumber;
            ";
            command.Parameters.AddWithValue("$gameId", wonGameId);
            using (var reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                // SQLite returns integers as Int64, so the round number and IsDraw are compared as
                // longs, and false is stored as 0.
                Assert.Equal((1L, "Alice", 0L), (reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2)));
                Assert.False(reader.IsDBNull(3));
                Assert.True(reader.Read());
                Assert.Equal(2L, reader.GetInt64(0));
                Assert.True(reader.IsDBNull(1));
                Assert.Equal(1L, reader.GetInt64(2));
                Assert.False(reader.Read());
            }

            // Reuses the command, whose $gameId parameter is still bound to wonGameId.
            command.CommandText = "SELECT EndTime, Winner FROM GameSessions WHERE Id = $gameId;";
            using (var reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.False(reader.IsDBNull(0));
                Assert.Equal("Alice", reader.GetString(1));
            }

            // Rebinds the parameter to the tied game. Ending a session with a null winner still
            // sets EndTime but leaves Winner NULL.
            command.Parameters["$gameId"].Value = tiedGameId;
            using (var reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.False(reader.IsDBNull(0));
                Assert.True(reader.IsDBNull(1));
            }
        }

        [Fact]
        public void ExportWritesSignedChangesAndOverwrites()
        {
            int gameId = _databaseService.CreateGameSession("Bob", "Alice");
            _databaseService.RecordLifeChange(gameId, 1, "Bob", 20, 25, 5);
            _databaseService.RecordLifeChange(gameId, 1, "Alice", 20, 17, -3);
            // A zero change is expected in the CSV as plain 0, with no sign, unlike +5.
            _databaseService.RecordLifeChange(gameId, 2, "Bob", 20, 20, 0);
            string path = Path.GetTempFileName();
            // Ten old lines mean a result of exactly four lines shows the file was overwritten
            // rather than appended to, which would give 14.
            File.WriteAllText(path, string.Join(Environment.NewLine, Enumerable.Repeat("old", 10)));

            try
            {
                _databaseService.ExportHistoryToCsv(gameId, path);

                var lines = File.ReadAllLines(path);
                Assert.Equal(4, lines.Length);
                Assert.Equal("Round,Player,Previous Life,New Life,Change,Timestamp", lines[0]);
                // Positive changes carry a leading plus, and timestamps are written as date and
                // time down to seconds.
                Assert.Matches(@"^1,Bob,20,25,\+5,\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", lines[1]);
                Assert.Matches(@"^1,Alice,20,17,-3,\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", lines[2]);
                Assert.Matches(@"^2,Bob,20,20,0,\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", lines[3]);
            }
            finally
            {
                // Deleting in finally removes the temp file even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
