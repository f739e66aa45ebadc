/*
 * Runs a two-player life counter for a best-of-five match. Commands bound from the window change
 * each Player's life and round wins, run a countdown timer, and open dialogs for names, avatars
 * and CSV export. Each life change and round result is written through DatabaseService under the
 * current game id and round. Each life change is also inserted at the front of LifeHistory, so the
 * newest entry is listed first. The constructor ends by opening a database session, so an id
 * exists before any command can run. A DispatcherTimer ticks once a second and counts
 * _remainingTime down to zero.
 */
using MTGLifeCounter.Commands;
using MTGLifeCounter.Models;
using MTGLifeCounter.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace MTGLifeCounter.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// Every session, record and export call in this class goes through this one instance.
        /// </summary>
        private readonly DatabaseService _databaseService;
        private int _timerMinutes = 50;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Time left on the countdown, which RemainingTimeDisplay formats.
        /// </summary>
        private TimeSpan _remainingTime;
        /// <summary>
        /// Seconds the last reset started from, which is TimerMinutes times 60, so 50 gives 3000.
        /// </summary>
        private int _totalSeconds;
        /// <summary>
        /// Id of the open database session. It is set to 0 once a won game has ended the session,
        /// so NewGame does not end it a second time.
        /// </summary>
        private int _currentGameId;
        /// <summary>
        /// Round number passed to database records; every method that sets it also sets RoundNumber
        /// to the same value.
        /// </summary>
        private int _currentRound;
        /// <summary>
        /// Lets one command toggle between start and pause.
        /// </summary>
        private bool _isTimerRunning;
        private int _roundNumber = 1;
        #endregion

        #region Properties
        /// <summary>
        /// Both players are set only in the constructor, and these properties raise no change
        /// notice.
        /// </summary>
        public Player Player1 { get; set; }
        public Player Player2 { get; set; }

        /// <summary>
        /// Setting this does not touch a countdown already in progress; the new length is only read
        /// when ResetTimer runs.
        /// </summary>
        public int TimerMinutes
        {
            get => _timerMinutes;
            set
            {
                _timerMinutes = value;
                OnPropertyChanged(nameof(TimerMinutes));
            }
        }

        /// <summary>
        /// Shows whole minutes, hours included, and seconds, so the default 50 minutes shows "50:00".
        /// </summary>
        public string RemainingTimeDisplay => $"{(int)_remainingTime.TotalMinutes:D2}:{_remainingTime.Seconds:D2}";

        /// <summary>
        /// Display copy of the round; the value sent to the database is kept in _currentRound.
        /// </summary>
        public int RoundNumber
        {
            get => _roundNumber;
            set
            {
                _roundNumber = value;
                OnPropertyChanged(nameof(RoundNumber));
            }
        }

        /// <summary>
        /// Holds both life changes and event lines marked with IsEvent, and every insert goes to
        /// index 0.
        /// </summary>
        public ObservableCollection<LifeHistoryEntry> LifeHistory { get; } = new();
        #endregion

        #region Commands
        /// <summary>
        /// The life commands take a string parameter of the form "player|amount", such as "1|5" for
        /// five life on Player1.
        /// </summary>
        public ICommand AddLifeCommand { get; }
        public ICommand RemoveLifeCommand { get; }
        /// <summary>
        /// The name and avatar commands ignore their parameter and are each tied to one fixed
        /// player.
        /// </summary>
        public ICommand ChangePlayer1NameCommand { get; }
        public ICommand ChangePlayer2NameCommand { get; }
        public ICommand ChangePlayer1AvatarCommand { get; }
        public ICommand ChangePlayer2AvatarCommand { get; }
        public ICommand NewGameCommand { get; }
        public ICommand NewRoundCommand { get; }
        public ICommand ResetGameCommand { get; }
        public ICommand ResetRoundCommand { get; }
        public ICommand StartPauseTimerCommand { get; }
        public ICommand ResetTimerCommand { get; }
        public ICommand ExportHistoryCommand { get; }
        /// <summary>
        /// Takes "1" for Player1; any other string picks Player2.
        /// </summary>
        public ICommand RoundWonCommand { get; }
        public ICommand RoundDrawCommand { get; }
        public ICommand ClearHistoryCommand { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// The players are created before StartNewGame, because that call stores their names with
        /// the new session.
        /// </summary>
        public MainViewModel()
        {
            _databaseService = new DatabaseService();
            Player1 = new Player("Player 1");
            Player2 = new Player("Player 2");

            // DispatcherTimer raises Tick on the UI thread, so Timer_Tick can update bound
            // properties and show message boxes directly.
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;

            // The start value is 50 * 60 = 3000 seconds. No change notice is raised here, because
            // MainWindow assigns the DataContext only after construction.
            _totalSeconds = TimerMinutes * 60;
            _remainingTime = TimeSpan.FromSeconds(_totalSeconds);

            // Initialize commands
            AddLifeCommand = new RelayCommand(AddLife);
            RemoveLifeCommand = new RelayCommand(RemoveLife);
            ChangePlayer1NameCommand = new RelayCommand(_ => ChangePlayerName(Player1));
            ChangePlayer2NameCommand = new RelayCommand(_ => ChangePlayerName(Player2));
            ChangePlayer1AvatarCommand = new RelayCommand(_ => ChangePlayerAvatar(Player1));
            ChangePlayer2AvatarCommand = new RelayCommand(_ => ChangePlayerAvatar(Player2));
            NewGameCommand = new RelayCommand(_ => NewGame());
            NewRoundCommand = new RelayCommand(_ => NewRound());
            ResetGameCommand = new RelayCommand(_ => ResetGame());
            ResetRoundCommand = new RelayCommand(_ => ResetRound());
            StartPauseTimerCommand = new RelayCommand(_ => StartPauseTimer());
            ResetTimerCommand = new RelayCommand(_ => ResetTimer());
            ExportHistoryCommand = new RelayCommand(_ => ExportHistory());
            RoundWonCommand = new RelayCommand(RoundWon);
            RoundDrawCommand = new RelayCommand(_ => RoundDraw());
            ClearHistoryCommand = new RelayCommand(_ => ClearHistory());

            // Start a new game session
            StartNewGame();
        }
        #endregion

        #region Game Methods
        /// <summary>
        /// Opens a database session with the current names and restarts round counting at 1. Player
        /// life and round wins are left as they are.
        /// </summary>
        private void StartNewGame()
        {
            _currentGameId = _databaseService.CreateGameSession(Player1.Name, Player2.Name);
            _currentRound = 1;
            RoundNumber = 1;
        }

        /// <summary>
        /// Parses "player|amount" and adds the amount. For "2|3", Player2 goes from 20 to 23, the
        /// database stores 20, 23 and +3, and the same change goes to the top of LifeHistory. A
        /// parameter that is not a string, or that lacks exactly one '|', does nothing.
        /// </summary>
        private void AddLife(object? parameter)
        {
            if (parameter is not string param) return;

            var parts = param.Split('|');
            if (parts.Length != 2) return;

            // Any first part other than "1" selects Player2.
            Player player = parts[0] == "1" ? Player1 : Player2;
            int amount = int.Parse(parts[1]);

            int oldLife = player.CurrentLife;
            player.CurrentLife += amount;

            // Save to database
            _databaseService.RecordLifeChange(_currentGameId, _currentRound, player.Name, oldLife, player.CurrentLife, amount);

            // Add to history display
            LifeHistory.Insert(0, new LifeHistoryEntry
            {
                PlayerName = player.Name,
                ChangeAmount = amount,
                PreviousLife = oldLife,
                NewLife = player.CurrentLife
            });
        }

        /// <summary>
        /// Mirrors AddLife but subtracts the amount. "1|4" takes Player1 from 20 to 16 and records
        /// -4 in both the database and history. Life has no lower bound here, so it can go below
        /// zero.
        /// </summary>
        private void RemoveLife(object? parameter)
        {
            if (parameter is not string param) return;

            var parts = param.Split('|');
            if (parts.Length != 2) return;

            Player player = parts[0] == "1" ? Player1 : Player2;
            int amount = int.Parse(parts[1]);

            int oldLife = player.CurrentLife;
            player.CurrentLife -= amount;

            // Save to database
            _databaseService.RecordLifeChange(_currentGameId, _currentRound, player.Name, oldLife, player.CurrentLife, -amount);

            // Add to history display
            LifeHistory.Insert(0, new LifeHistoryEntry
            {
                PlayerName = player.Name,
                ChangeAmount = -amount,
                PreviousLife = oldLife,
                NewLife = player.CurrentLife
            });
        }

        /// <summary>
        /// Builds a small modal input dialog in code. The name changes only when OK is pressed with
        /// text that is not blank.
        /// </summary>
        private void ChangePlayerName(Player player)
        {
            // Create a custom input dialog
            var dialog = new Window
            {
                Title = "Change Player Name",
                Width = 350,
                Height = 180,
                MinWidth = 300,
                MinHeight = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Height
            };

            var panel = new StackPanel { Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center };
            var label = new Label { Content = "Enter new name:", FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
            var textBox = new TextBox 
            { 
                Text = player.Name, 
                FontSize = 16, 
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 0, 15),
                VerticalContentAlignment = VerticalAlignment.Center,
                Height = 35
            };

            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault makes Enter press OK, and IsCancel on the other button makes Escape press
            // Cancel.
            var okButton = new Button { Content = "OK", Width = 80, Height = 35, Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
            var cancelButton = new Button { Content = "Cancel", Width = 80, Height = 35, IsCancel = true };

            okButton.Click += (s, e) =>
            {
                // Blank or whitespace-only text keeps the dialog open and the old name in place. A
                // name that is accepted is stored untrimmed.
                if (!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    // Later RecordLifeChange and RecordRoundResult calls pass this new name.
                    player.Name = textBox.Text;
                    dialog.Close();
                }
            };
            cancelButton.Click += (s, e) => dialog.Close();

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            panel.Children.Add(label);
            panel.Children.Add(textBox);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            // Focus and selection are set once the dialog is loaded, as a hidden window takes no
            // focus, so typing replaces the whole current name.
            dialog.Loaded += (s, e) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };

            // ShowDialog blocks until the dialog closes, so the method returns only after the name
            // has been set or left unchanged.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Stores only the path of the chosen file; the image itself is not read or checked here.
        /// </summary>
        private void ChangePlayerAvatar(Player player)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
                Title = "Select Avatar Image"
            };

            // ShowDialog returns bool?, so comparing it with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                player.AvatarPath = dialog.FileName;
            }
        }

        /// <summary>
        /// After a won game askFirst is false: the ended session must not stay in use.
        /// </summary>
        private void NewGame(bool askFirst = true)
        {
            // When askFirst is false, the prompt is skipped and the result is taken as Yes.
            var result = !askFirst ? MessageBoxResult.Yes : MessageBox.Show("Start a new game? This will reset all scores and start from Round 1.",
                "New Game", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Ends the old session, resets life to 20 and round wins to 0, resets the timer, and
            // clears history before adding the start event so that event becomes the only entry.
            // It then opens a new session with the current names.
            if (result == MessageBoxResult.Yes)
            {
                // End current game
                if (_currentGameId > 0)
                {
                    // The winner is whoever has more round wins. On a tie, such as 1 to 1, null is
                    // passed to mean no winner.
                    string? winner = Player1.RoundsWon > Player2.RoundsWon ? Player1.Name :
                                     Player2.RoundsWon > Player1.RoundsWon ? Player2.Name : null;
                    _databaseService.EndGameSession(_currentGameId, winner);
                }

                // Reset players
                Player1.CurrentLife = 20;
                Player2.CurrentLife = 20;
                Player1.RoundsWon = 0;
                Player2.RoundsWon = 0;
                RoundNumber = 1;
                _currentRound = 1;

                // Reset timer
                ResetTimer();

                // Clear display history
                ClearHistory();

                // Add initial game event
                AddEventToHistory("🎮 New Game Started");

                // Start new database session
                StartNewGame();
            }
        }

        /// <summary>
        /// Runs without confirmation after a round win or a draw. It resets life and the timer but
        /// keeps round wins and the game session, so round 2 becomes round 3.
        /// </summary>
        private void NewRound()
        {
            // Reset players to 20 life
            Player1.CurrentLife = 20;
            Player2.CurrentLife = 20;

            // Increment round
            _currentRound++;
            // Keeps the display and the database records on the same round.
            RoundNumber = _currentRound;

            // Reset timer
            ResetTimer();

            // Add round event to history
            AddEventToHistory($"--- Round {_currentRound} ---");
        }

        /// <summary>
        /// Unlike NewGame, keeps the current database session and does not clear history. Later
        /// records therefore continue under the same game id, with rounds counted again from 1.
        /// </summary>
        private void ResetGame()
        {
            var result = MessageBox.Show("Reset the entire game? This will clear all scores and return to Round 1.",
                "Reset Game", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                Player1.CurrentLife = 20;
                Player2.CurrentLife = 20;
                Player1.RoundsWon = 0;
                Player2.RoundsWon = 0;
                RoundNumber = 1;
                _currentRound = 1;

                // Reset timer
                ResetTimer();

                AddEventToHistory("🔄 Game Reset");
            }
        }

        /// <summary>
        /// Resets only life and the timer; the round number, wins, session and history all stay.
        /// </summary>
        private void ResetRound()
        {
            var result = MessageBox.Show("Reset this round? This will set both players' life to 20.",
                "Reset Round", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                Player1.CurrentLife = 20;
                Player2.CurrentLife = 20;

                // Reset timer
                ResetTimer();

                AddEventToHistory("🔄 Round Reset");
            }
        }

        /// <summary>
        /// Counts a round win, records it, and then either ends the game at three wins or moves to
        /// the next round. For example, if Player1 has 2 wins and wins again, RoundsWon becomes 3,
        /// the session ends with Player1's name, and a fresh game starts without a prompt.
        /// </summary>
        private void RoundWon(object? parameter)
        {
            if (parameter is not string winner) return;

            Player winningPlayer = winner == "1" ? Player1 : Player2;
            winningPlayer.RoundsWon++;

            // Save result to database
            _databaseService.RecordRoundResult(_currentGameId, _currentRound, winningPlayer.Name, false);

            // Check if game is won (best of 5, player needs 3 wins)
            if (winningPlayer.RoundsWon >= 3)
            {
                _databaseService.EndGameSession(_currentGameId, winningPlayer.Name);
                // Already ended, so NewGame does not end it again.
                _currentGameId = 0;
                AddEventToHistory($"🏆 {winningPlayer.Name} wins the game!");

                // NewGame clears LifeHistory, so the win event added just above is gone once the
                // new game starts.
                MessageBox.Show($"{winningPlayer.Name} wins the game! (Best of 5)", "Game Over",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // Start new game
                NewGame(askFirst: false);
            }
            else
            {
                // Below three wins, the match simply continues with the next round through
                // NewRound.
                AddEventToHistory($"🏆 {winningPlayer.Name} won Round {_currentRound}");

                MessageBox.Show($"{winningPlayer.Name} wins Round {_currentRound}!",
                    "Round Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                // Start new round
                NewRound();
            }
        }

        /// <summary>
        /// A draw gives neither player a win, so a game can run past five rounds. The round is
        /// recorded with a null winner and the draw flag set.
        /// </summary>
        private void RoundDraw()
        {
            // Save draw to database
            _databaseService.RecordRoundResult(_currentGameId, _currentRound, null, true);

            AddEventToHistory($"🤝 Round {_currentRound} Draw");

            MessageBox.Show($"Round {_currentRound} is a draw!", "Round Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Start new round
            NewRound();
        }

        /// <summary>
        /// Toggles on _isTimerRunning. Starting with no time left lets a single tick run, which
        /// stops the timer and shows the time's-up message.
        /// </summary>
        private void StartPauseTimer()
        {
            if (_isTimerRunning)
            {
                _timer.Stop();
                _isTimerRunning = false;
            }
            else
            {
                _timer.Start();
                _isTimerRunning = true;
            }
        }

        /// <summary>
        /// Stops the timer and refills it from TimerMinutes, so a changed TimerMinutes takes effect
        /// here; 30 gives 1800 seconds, shown as "30:00".
        /// </summary>
        private void ResetTimer()
        {
            _timer.Stop();
            _isTimerRunning = false;
            _totalSeconds = TimerMinutes * 60;
            _remainingTime = TimeSpan.FromSeconds(_totalSeconds);
            OnPropertyChanged(nameof(RemainingTimeDisplay));
        }

        /// <summary>
        /// Counts down one second per tick. The tick after the display reaches 00:00 stops the
        /// timer and shows the message, so the message appears about a second after zero is shown.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (_remainingTime.TotalSeconds > 0)
            {
                _remainingTime = _remainingTime.Subtract(TimeSpan.FromSeconds(1));
                OnPropertyChanged(nameof(RemainingTimeDisplay));
            }
            else
            {
                _timer.Stop();
                _isTimerRunning = false;
                MessageBox.Show("Time's up!", "Timer", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The suggested file name holds the game id and the current local time. Export errors are
        /// caught and shown in a message box rather than passed on.
        /// </summary>
        private void ExportHistory()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"MTG_Game_{_currentGameId}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "Export Game History"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    _databaseService.ExportHistoryToCsv(_currentGameId, dialog.FileName);
                    MessageBox.Show("History exported successfully!", "Export Complete",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error exporting history: {ex.Message}", "Export Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Clears only the on-screen list; no database call is made.
        /// </summary>
        private void ClearHistory()
        {
            LifeHistory.Clear();
        }

        /// <summary>
        /// Event lines carry only text and IsEvent, and this method writes nothing to the database.
        /// </summary>
        private void AddEventToHistory(string eventText)
        {
            LifeHistory.Insert(0, new LifeHistoryEntry
            {
                IsEvent = true,
                EventText = eventText
            });
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, while the other callers in this
        /// class pass the name explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
