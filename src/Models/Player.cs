/*
 * Holds one player's bindable state: name, life total, rounds won and avatar image path. Each
 * setter raises PropertyChanged through OnPropertyChanged. A new player starts at 20 life, 0
 * rounds won and the default avatar pack URI.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MTGLifeCounter.Models
{
    public class Player : INotifyPropertyChanged
    {
        private string _name;
        private int _currentLife;
        private int _roundsWon;
        private string _avatarPath;

        public Player(string name)
        {
            _name = name;
            _currentLife = 20;
            _roundsWon = 0;
            _avatarPath = "pack://application:,,,/Avatars/default.png";
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public int CurrentLife
        {
            get => _currentLife;
            // There is no clamping or equality check, so life may drop below zero, and assigning
            // the current value still notifies listeners.
            set
            {
                _currentLife = value;
                OnPropertyChanged(nameof(CurrentLife));
            }
        }

        public int RoundsWon
        {
            get => _roundsWon;
            set
            {
                _roundsWon = value;
                OnPropertyChanged(nameof(RoundsWon));
            }
        }

        public string AvatarPath
        {
            get => _avatarPath;
            set
            {
                _avatarPath = value;
                OnPropertyChanged(nameof(AvatarPath));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Setters pass nameof explicitly; called from inside a property with no argument,
        /// CallerMemberName supplies that property's name instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
