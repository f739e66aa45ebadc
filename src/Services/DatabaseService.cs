/*
 * Persists games to a SQLite file named mtg_life_counter.db in the application's base directory.
 * The constructor builds the connection string and creates the tables. CreateGameSession returns a
 * new game Id, which keys the round results and life changes recorded later. Those changes can be
 * read back per round or per game, or exported as CSV. Each method opens its own connection and
 * disposes it on return, so the connection string is the only shared state. Times are stored as
 * DateTime.Now in round-trip "o" text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using MTGLifeCounter.Models;

namespace MTGLifeCounter.Services
{
    public class DatabaseService
    {
        /// <summary>
        /// Set once in the constructor; every method builds a fresh SqliteConnection from it.
        /// </summary>
        private readonly string _connectionString;

        public DatabaseService()
        {
            // 獲取程式執行檔目錄
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mtg_life_counter.db");
            _connectionString = $"Data Source={dbPath}";

            // Runs on every construction, so the tables exist before any other method is called.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // IF NOT EXISTS leaves existing tables and rows untouched on later runs. The
            // LifeChangeRecords column order matters because the readers below fetch SELECT *
            // columns by ordinals 0 to 7.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS GameSessions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StartTime TEXT NOT NULL,
                    EndTime TEXT,
                    Player1Name TEXT NOT NULL,
                    Player2Name TEXT NOT NULL,
                    Winner TEXT
                );

                CREATE TABLE IF NOT EXISTS RoundResults (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    GameId INTEGER NOT NULL,
                    RoundNumber INTEGER NOT NULL,
                    Winner TEXT,
                    IsDraw INTEGER NOT NULL,
                    EndTime TEXT NOT NULL,
                    FOREIGN KEY (GameId) REFERENCES GameSessions(Id)
                );

                CREATE TABLE IF NOT EXISTS LifeChangeRecords (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    GameId INTEGER NOT NULL,
                    RoundNumber INTEGER NOT NULL,
                    PlayerName TEXT NOT NULL,
                    PreviousLife INTEGER NOT NULL,
                    NewLife INTEGER NOT NULL,
                    ChangeAmount INTEGER NOT NULL,
                    Timestamp TEXT NOT NULL,
                    FOREIGN KEY (GameId) REFERENCES GameSessions(Id)
                );
            ";
            command.ExecuteNonQuery();
        }

        public int CreateGameSession(string player1Name, string player2Name)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Both statements run in one command on one connection. The INSERT returns no rows, so
            // ExecuteScalar yields last_insert_rowid(), the AUTOINCREMENT Id of the new session.
            command.CommandText = @"
                INSERT INTO GameSessions (StartTime, Player1Name, Player2Name)
                VALUES ($startTime, $player1, $player2);
                SELECT last_insert_rowid();
            ";
            command.Parameters.AddWithValue("$startTime", DateTime.Now.ToString("o"));
            command.Parameters.AddWithValue("$player1", player1Name);
            command.Parameters.AddWithValue("$player2", player2Name);

            // last_insert_rowid() comes back as a 64-bit integer; Convert.ToInt32 narrows it to
            // the int Id the other methods take.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Stamps EndTime with the current time and sets Winner; an Id that matches no row updates
        /// nothing and raises no error.
        /// </summary>
        public void EndGameSession(int gameId, string? winner)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                UPDATE GameSessions 
                SET EndTime = $endTime, Winner = $winner
                WHERE Id = $gameId;
            ";
            command.Parameters.AddWithValue("$endTime", DateTime.Now.ToString("o"));
            // A null winner is stored as SQL NULL through DBNull.Value.
            command.Parameters.AddWithValue("$winner", winner ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$gameId", gameId);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Appends one row per call, storing the values as given, so ChangeAmount is not checked
        /// against NewLife minus PreviousLife.
        /// </summary>
        public void RecordLifeChange(int gameId, int roundNumber, string playerName, 
            int previousLife, int newLife, int changeAmount)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO LifeChangeRecords 
                (GameId, RoundNumber, PlayerName, PreviousLife, NewLife, ChangeAmount, Timestamp)
                VALUES ($gameId, $round, $player, $prev, $new, $change, $time);
            ";
            command.Parameters.AddWithValue("$gameId", gameId);
            command.Parameters.AddWithValue("$round", roundNumber);
            command.Parameters.AddWithValue("$player", playerName);
            command.Parameters.AddWithValue("$prev", previousLife);
            command.Parameters.AddWithValue("$new", newLife);
            command.Parameters.AddWithValue("$change", changeAmount);
            command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Appends a row on every call; calling twice for the same game and round stores two rows.
        /// </summary>
        public void RecordRoundResult(int gameId, int roundNumber, string? winner, bool isDraw)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO RoundResults (GameId, RoundNumber, Winner, IsDraw, EndTime)
                VALUES ($gameId, $round, $winner, $draw, $time);
            ";
            command.Parameters.AddWithValue("$gameId", gameId);
            command.Parameters.AddWithValue("$round", roundNumber);
            // As in EndGameSession, a null winner becomes NULL; IsDraw goes in as 1 or 0 because
            // the column is INTEGER.
            command.Parameters.AddWithValue("$winner", winner ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$draw", isDraw ? 1 : 0);
            command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns one round's changes for one game in Timestamp order, or an empty list when no
        /// rows match.
        /// </summary>
        public List<LifeChangeRecord> GetRoundHistory(int gameId, int roundNumber)
        {
            var history = new List<LifeChangeRecord>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // ORDER BY compares the stored "o" strings as text, so rows come oldest first when
            // they share one UTC offset.
            command.CommandText = @"
                SELECT * FROM LifeChangeRecords
                WHERE GameId = $gameId AND RoundNumber = $round
                ORDER BY Timestamp;
            ";
            command.Parameters.AddWithValue("$gameId", gameId);
            command.Parameters.AddWithValue("$round", roundNumber);

            // The reader and connection are disposed when the method returns, after the list is
            // filled.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Ordinals 0 to 7 follow the LifeChangeRecords column order from
                // InitializeDatabase; DateTime.Parse turns the "o" text back into a DateTime.
                history.Add(new LifeChangeRecord
                {
                    Id = reader.GetInt32(0),
                    GameId = reader.GetInt32(1),
                    RoundNumber = reader.GetInt32(2),
                    PlayerName = reader.GetString(3),
                    PreviousLife = reader.GetInt32(4),
                    NewLife = reader.GetInt32(5),
                    ChangeAmount = reader.GetInt32(6),
                    Timestamp = DateTime.Parse(reader.GetString(7))
                });
            }

            return history;
        }

        /// <summary>
        /// Same mapping as GetRoundHistory without the round filter, so rows from all rounds are
        /// interleaved by Timestamp.
        /// </summary>
        public List<LifeChangeRecord> GetAllGameHistory(int gameId)
        {
            var history = new List<LifeChangeRecord>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT * FROM LifeChangeRecords
                WHERE GameId = $gameId
                ORDER BY Timestamp;
            ";
            command.Parameters.AddWithValue("$gameId", gameId);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                history.Add(new LifeChangeRecord
                {
                    Id = reader.GetInt32(0),
                    GameId = reader.GetInt32(1),
                    RoundNumber = reader.GetInt32(2),
                    PlayerName = reader.GetString(3),
                    PreviousLife = reader.GetInt32(4),
                    NewLife = reader.GetInt32(5),
                    ChangeAmount = reader.GetInt32(6),
                    Timestamp = DateTime.Parse(reader.GetString(7))
                });
            }

            return history;
        }

        /// <summary>
        /// Writes every life change of the game as CSV in the order GetAllGameHistory returns;
        /// StreamWriter overwrites any existing file at filePath.
        /// </summary>
        public void ExportHistoryToCsv(int gameId, string filePath)
        {
            var history = GetAllGameHistory(gameId);
            
            using var writer = new StreamWriter(filePath);
            writer.WriteLine("Round,Player,Previous Life,New Life,Change,Timestamp");
            
            foreach (var record in history)
            {
                // A name holding a comma, quote or line break is quoted, with its quotes doubled.
                string playerName = record.PlayerName.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                    ? $"\"{record.PlayerName.Replace("\"", "\"\"")}\"" : record.PlayerName;
                // Change uses "+#;-#;0", so 3 prints "+3", -5 prints "-5" and 0 prints "0". The
                // timestamp is written as yyyy-MM-dd HH:mm:ss, without fraction or offset.
                writer.WriteLine($"{record.RoundNumber},{playerName}," +
                               $"{record.PreviousLife},{record.NewLife},{record.ChangeAmount:+#;-#;0}," +
                               $"{record.Timestamp:yyyy-MM-dd HH:mm:ss}");
            }
        }
    }
}
